/*
 * Shows a searchable list of cases from a local database, with striped rows and a highlight on the
 * row under the pointer. The constructor sets localized labels, hooks container reuse and starts
 * repository setup without waiting for it. Navigating to the page subscribes to sync completion
 * and requests a sync, and navigating away unsubscribes. Each completion queues a reload on the
 * page's dispatcher. Reloads merge the search results into the existing collection in place
 * instead of replacing it, and the row buttons navigate using the case Id.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace alteNor.Views;

public sealed partial class CasesPage : Page
{
    // Zebra striping brushes.
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowAlternateBrush =
        new(Windows.UI.Color.FromArgb(255, 247, 249, 252));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowDefaultBrush =
        new(Windows.UI.Color.FromArgb(255, 255, 255, 255));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowHoverBrush =
        new(Windows.UI.Color.FromArgb(255, 234, 241, 251));
    /// <summary>
    /// Null until InitAsync finishes, and ReloadLocalAsync and OnNavigatedTo skip their repository
    /// work while it is null.
    /// </summary>
    private CasesRepository? _repo;

    private static AppStrings S => AppStrings.Instance;

    public CasesPage()
    {
        InitializeComponent();
        ApplyLanguage();
        CasesList.ContainerContentChanging += CasesList_ContainerContentChanging;
        // Not awaited, so the constructor returns before the repository is ready and an early
        // OnNavigatedTo may skip the sync request.
        _ = InitAsync();
    }

    private void CasesList_ContainerContentChanging(ListViewBase sender,
                                                    ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped and get their stripe again when they are reused with a
        // new index.
        if (args.InRecycleQueue) return;
        // Odd indices get the tinted brush, so index 0 is white, 1 is tinted and 2 is white.
        if (args.ItemContainer?.ContentTemplateRoot is Border root)
            root.Background = (args.ItemIndex % 2 == 1)
                ? RowAlternateBrush : RowDefaultBrush;
    }

    private void RowRoot_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border b) ApplyZebra(b);
    }

    private void RowRoot_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Border b) b.Background = RowHoverBrush;
    }

    private void RowRoot_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Restores the row's stripe rather than plain white, because the correct brush depends on
        // the row's position.
        if (sender is Border b) ApplyZebra(b);
    }

    /// <summary>
    /// Picks brush based on current ListView container index.
    /// </summary>
    private void ApplyZebra(Border row)
    {
        // A negative index fails the idx >= 0 check, so the row falls back to the default brush.
        int idx = CasesList.IndexFromContainer(FindAncestor<ListViewItem>(row));
        row.Background = (idx >= 0 && idx % 2 == 1) ? RowAlternateBrush : RowDefaultBrush;
    }

    /// <summary>
    /// Starts from the parent, so start itself is never returned, and it returns null after
    /// reaching the root without a match.
    /// </summary>
    private static T? FindAncestor<T>(Microsoft.UI.Xaml.DependencyObject start)
        where T : Microsoft.UI.Xaml.DependencyObject
    {
        var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(start);
        while (parent != null)
        {
            if (parent is T match) return match;
            parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
        }
        return default;
    }

    private void ApplyLanguage()
    {
        ToolTipService.SetToolTip(AddCaseButton, S.NewCase);
        SearchBox.PlaceholderText = S.SearchCases;
        Info.Title = S.Info;
        EmptyStateTitle.Text = S.NoCasesYet;
        EmptyStateHint.Text = S.TapToCreateCase;
        HdrTitle.Text = S.Title;
        HdrClients.Text = S.AssignedClients;
        HdrActions.Text = S.Operations;
    }

    private async Task InitAsync()
    {
        var dbPath = UserDatabase.GetPath();
        var repo = new CasesRepository(dbPath);
        await repo.InitializeAsync();
        // Assigned only after InitializeAsync completes, so the null checks elsewhere never let an
        // uninitialized repository through.
        _repo = repo;
        await ReloadLocalAsync();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Paired with the removal in OnNavigatedFrom, so the page receives sync completions only
        // while it is shown.
        CasesSyncCoordinator.OnSyncCompleted += CasesSyncCoordinator_OnSyncCompleted;
        if (_repo != null)
            CasesSyncCoordinator.RequestSyncNow(_repo);
        // Shows the local data immediately without waiting for the requested sync.
        await ReloadLocalAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        CasesSyncCoordinator.OnSyncCompleted -= CasesSyncCoordinator_OnSyncCompleted;
    }

    private void CasesSyncCoordinator_OnSyncCompleted()
    {
        // Queued on the dispatcher because ReloadLocalAsync touches controls, and nothing runs if
        // DispatcherQueue is null.
        DispatcherQueue?.TryEnqueue(async () => await ReloadLocalAsync());
    }

    private async Task ReloadLocalAsync()
    {
        if (_repo == null) return;
        var cases = await _repo.SearchAsync(SearchBox?.Text);
        // Reusing the bound collection lets ListAnimator.Sync apply changes in place, which avoids
        // resetting the whole list.
        var collection = CasesList.ItemsSource as ObservableCollection<Case>;
        if (collection == null)
        {
            collection = new ObservableCollection<Case>();
            CasesList.ItemsSource = collection;
        }
        // In-place sync: match by Id, treat equal UpdatedAt as unchanged.
        ListAnimator.Sync(collection, cases,
            (oldC, newC) => oldC.Id == newC.Id,
            (oldC, newC) => oldC.UpdatedAt == newC.UpdatedAt);
        // Based on the fetched results rather than the collection, so an empty search also shows
        // the empty state.
        EmptyState.Visibility = cases.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Filter happens locally against the repository.
        await ReloadLocalAsync();
    }

    /// <summary>
    /// Passes 0 as the parameter, whereas Edit_Click sends a case Id to the same page.
    /// </summary>
    private void AddCase_Click(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(AddCasePage),     0);

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Each row button's DataContext is its Case, and any other sender or context is ignored.
        if (sender is not FrameworkElement el || el.DataContext is not Case c) return;
        Frame.Navigate(typeof(CaseDetailsPage), c.Id);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not Case c) return;
        Frame.Navigate(typeof(AddCasePage), c.Id);
    }

    private void OpenBtn_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // The button's content is either a TextBlock or a StackPanel holding one,
        // so we locate the label and override its text directly.
        if (b.Content is TextBlock directLabel) { directLabel.Text = S.Open; return; }
        // Only the first TextBlock in the panel is relabeled.
        if (b.Content is StackPanel sp)
            foreach (var c in sp.Children)
                if (c is TextBlock tb) { tb.Text = S.Open; break; }
    }

    private void EditBtn_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // Mirrors OpenBtn_Loaded, using the Edit label instead.
        if (b.Content is TextBlock directLabel) { directLabel.Text = S.Edit; return; }
        if (b.Content is StackPanel sp)
            foreach (var c in sp.Children)
                if (c is TextBlock tb) { tb.Text = S.Edit; break; }
    }
}
