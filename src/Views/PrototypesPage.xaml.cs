/*
 * Shows a searchable, zebra-striped list of prototype records from a local database, with per-row
 * actions to edit, delete and generate a Word document for a chosen client. InitAsync opens the
 * prototypes and clients repositories, binds Items, subscribes to sync completion and loads the
 * first page of rows. ReloadAsync is the single refresh path, used by navigation, search typing,
 * deletion and finished syncs. It removes duplicate rows before handing them to ListAnimator.Sync.
 * Row backgrounds are set on container changes, on row load and when the pointer leaves, so
 * alternate rows keep their tone.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using WinUIMedia = Microsoft.UI.Xaml.Media;

namespace alteNor.Views;

public sealed partial class PrototypesPage : Page
{
    private PrototypesRepository? _repo;
    private ClientsRepository? _clientsRepo;

    /// <summary>
    /// Bound collection for the list; ReloadAsync updates it through ListAnimator.Sync instead of
    /// replacing it.
    /// </summary>
    public ObservableCollection<Prototype> Items { get; } = new();

    private static AppStrings S => AppStrings.Instance;

    private static readonly WinUIMedia.SolidColorBrush RowAlternateBrush = new(Color.FromArgb(255, 247, 249, 252));
    private static readonly WinUIMedia.SolidColorBrush RowDefaultBrush = new(Color.FromArgb(255, 255, 255, 255));
    private static readonly WinUIMedia.SolidColorBrush RowHoverBrush = new(Color.FromArgb(255, 234, 241, 251)); // #EAF1FB

    public PrototypesPage()
    {
        InitializeComponent();
        ApplyLanguage();
        PrototypesList.ContainerContentChanging += PrototypesList_ContainerContentChanging;
        Loaded += async (_, _) => await InitAsync();
        // Unsubscribing on Unload keeps the static coordinator event from calling back into a page
        // that is gone.
        Unloaded += (_, _) => SamplesSyncCoordinator.OnSyncCompleted -= PrototypesSyncCoordinator_OnSyncCompleted;
    }

    /// <summary>
    /// Sekme degisimlerinde yeniden uretilen hucre elemanlari icin bitisik list item paternidir.
    /// Nihai arka plan rengi ItemTemplate icindeki RowRoot Loaded event'inde uygulanir.
    /// </summary>
    private void PrototypesList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped; they get a background again when reused for a new item.
        if (args.InRecycleQueue)
        {
            return;
        }

        if (args.ItemContainer?.ContentTemplateRoot is Microsoft.UI.Xaml.Controls.Border row)
        {
            // Odd indexes get the alternate brush, so index 0 is default, index 1 alternate, index
            // 2 default.
            row.Background = args.ItemIndex % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
        }
    }

    private void RowRoot_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Border row) ApplyZebra(row);
    }

    private void RowRoot_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Hover overrides the stripe; PointerExited restores it through ApplyZebra.
        if (sender is Microsoft.UI.Xaml.Controls.Border row) row.Background = RowHoverBrush;
    }

    private void RowRoot_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Border row) ApplyZebra(row);
    }

    private void ApplyZebra(Microsoft.UI.Xaml.Controls.Border row)
    {
        // Geri alma / yeniden hizalama index'ini degistirirken de dogru satirin tonu korunsun diye
        // her bind'de kendi container'indan hesaplaniyor.
        int index = PrototypesList.IndexFromContainer(FindAncestor<Microsoft.UI.Xaml.Controls.ListViewItem>(row));
        // If no ancestor container is found or the index is negative, the row falls back to the
        // default brush.
        row.Background = index >= 0 && index % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
    }

    /// <summary>
    /// Walks up the visual tree from the parent of start and returns the first element of type T,
    /// or null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject? current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(start);
        while (current != null)
        {
            if (current is T match) return match;
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void ApplyLanguage()
    {
        SearchBox.PlaceholderText = S.SearchSamples;
        NewSampleButton.SetValue(ToolTipService.ToolTipProperty, S.NewSample);
        Info.Title = S.Info;
        EmptyStateTitle.Text = S.NoSamplesYet;
        EmptyStateHint.Text = S.TapToCreateSample;
        HdrTitle.Text = S.Title;
        HdrUpdated.Text = S.Updated;
        HdrActions.Text = S.Operations;
    }

    private void GenerateBtn_Loaded(object sender, RoutedEventArgs e)
    {
        // Row buttons live in the item template, so their labels are set from AppStrings as each
        // button loads.
        if (sender is Button b && b.Content is TextBlock t) t.Text = S.Generate;
    }

    private void EditBtn_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Content is TextBlock t) t.Text = S.Edit;
    }

    private void DeleteBtn_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Content is TextBlock t) t.Text = S.Delete;
    }

    private async Task InitAsync()
    {
        var dbPath = UserDatabase.GetPath();
        _repo = new PrototypesRepository(dbPath);
        await _repo.InitializeAsync();
        _clientsRepo = new ClientsRepository(dbPath);
        await _clientsRepo.InitializeAsync();

        // Binding happens only after both repositories are ready, and before the first reload
        // fills Items.
        PrototypesList.ItemsSource = Items;

        // Sync tamamlandiginda listeyi sessizce tazele.
        SamplesSyncCoordinator.OnSyncCompleted -= PrototypesSyncCoordinator_OnSyncCompleted;
        // Removing first keeps repeated Loaded events from adding a second handler.
        SamplesSyncCoordinator.OnSyncCompleted += PrototypesSyncCoordinator_OnSyncCompleted;
        await ReloadAsync();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
    }

    private void PrototypesSyncCoordinator_OnSyncCompleted()
    {
        // The reload is queued on the page's dispatcher; if there is no queue, nothing runs.
        DispatcherQueue?.TryEnqueue(async () => await ReloadAsync());
    }

    private async Task ReloadAsync()
    {
        // Until InitAsync has created the repository, reloads return without touching the list.
        if (_repo == null) return;
        var term = SearchBox.Text?.Trim();
        var rows = await _repo.SearchAsync(term);

        var deduped = new Dictionary<string, Prototype>();
        foreach (var p in rows)
        {
            // Rows share a key by Uid, or by Id as text when Uid is blank.
            var key = string.IsNullOrWhiteSpace(p.Uid) ? p.Id.ToString() : p.Uid;
            if (deduped.ContainsKey(key))
            {
                // A duplicate replaces the kept row only when it has a RemoteId and the kept one
                // has none; e.g. Uid "a" with RemoteId null then RemoteId 7 keeps the second, but
                // 7 then null keeps the first.
                if (!p.RemoteId.HasValue || deduped[key].RemoteId.HasValue)
                    continue;
            }
            deduped[key] = p;
        }
        var finalList = deduped.Values.ToList();

        // Items are matched by Id, and HasSameListState decides whether a matched item changed.
        ListAnimator.Sync(Items, finalList,
            (a, b) => a.Id == b.Id,
            HasSameListState);

        // The empty state shows whenever the filtered list has no rows, including when a search
        // matches nothing.
        EmptyState.Visibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => await ReloadAsync();

    private static bool HasSameListState(Prototype a, Prototype b)
    {
        // Deletion time is compared only when both have one; the earlier HasValue check makes the
        // null-forgiving access hold.
        return a.UpdatedAt == b.UpdatedAt && a.SyncStatus == b.SyncStatus
               && a.RemoteId == b.RemoteId && a.DeletedAt.HasValue == b.DeletedAt.HasValue
               && (!a.DeletedAt.HasValue || a.DeletedAt.Value == b.DeletedAt!.Value);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Passes 0 instead of an existing Id to the edit page.
        Frame.Navigate(typeof(PrototypeEditPage), 0);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not Prototype p) return;
        Frame.Navigate(typeof(PrototypeEditPage), p.Id);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_repo == null) return;
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not Prototype p) return;

        var dialog = new ContentDialog
        {
            Title = S.DeleteSampleTitle,
            Content = string.Format(S.SampleWillBeDeleted, p.Title),
            PrimaryButtonText = S.Delete,
            CloseButtonText = S.Cancel,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Close is the default button, so only an explicit press of Delete goes on.
        var res = await dialog.ShowAsync();
        if (res != ContentDialogResult.Primary) return;

        await _repo.DeleteAsync(p.Id);
        // After the local delete, a sync is requested and the list is reloaded so the row
        // disappears.
        SamplesSyncCoordinator.RequestSyncNow(_repo);
        await ReloadAsync();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (_repo == null || _clientsRepo == null) return;
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not Prototype p) return;

        // The full record is read again by Id rather than using the bound row object.
        var item = await _repo.GetByIdAsync(p.Id);
        if (item == null) return;

        var client = await PrototypeGenerationFlow.PickClientAsync(_clientsRepo, XamlRoot);
        if (client == null) return;

        var fullClient = await _clientsRepo.GetByIdAsync(client.Id);
        if (fullClient == null) return;

        // A missing body is merged as an empty RTF string, and a missing title falls back to the
        // localized default name.
        var merged = PrototypeGenerationFlow.BuildRtfForClient(item.BodyRtf ?? "", fullClient);
        await PrototypeGenerationFlow.SaveAsWordAsync(merged, item.Title ?? S.PrototypeDefaultName, fullClient, XamlRoot);
    }
}
