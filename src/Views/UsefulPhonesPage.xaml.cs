/*
 * Shows a filterable list of useful phone entries read from a local repository. The constructor
 * starts InitAsync, which opens the repository, stores it in _repo and loads the list;
 * ReloadLocalAsync does nothing until _repo is set. The list reloads on navigation, on every
 * search text change, and on the sync coordinator's completion event while the page is navigated
 * to. Each reload merges the search results into one bound ObservableCollection and toggles
 * between the list and the empty state. Rows alternate background by index, switch to a hover
 * brush on pointer enter and return to their stripe on exit.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;

namespace alteNor.Views;

/// <summary>
/// Χρήσιμα Τηλέφωνα — one table, one filter box. Read from the local
/// repository, then reloaded whenever the sync coordinator completes.
/// </summary>
public sealed partial class UsefulPhonesPage : Page
{
    private static AppStrings S => AppStrings.Instance;

    /// <summary>
    /// These static brushes are shared by every row on every instance of the page.
    /// </summary>
    private static readonly SolidColorBrush RowAlternateBrush =
        new(Windows.UI.Color.FromArgb(0xFF, 0xF7, 0xF9, 0xFC));
    private static readonly SolidColorBrush RowDefaultBrush =
        new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush RowHoverBrush =
        new(Windows.UI.Color.FromArgb(0xFF, 0xEA, 0xF1, 0xFB));

    /// <summary>
    /// This stays null until the repository has finished initializing, and reloads return early
    /// before then.
    /// </summary>
    private UsefulPhonesRepository? _repo;

    public UsefulPhonesPage()
    {
        this.InitializeComponent();
        SearchBox.PlaceholderText = S.SearchPhones;
        PhonesList.ContainerContentChanging += PhonesList_ContainerContentChanging;
        // The task is discarded, so the constructor returns before the repository is ready.
        _ = InitAsync();
    }

    /// <summary>Default-state zebra striping. Hover/exit swap the
    /// Background in the handlers below.</summary>
    private void PhonesList_ContainerContentChanging(
        ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers are skipped; they are striped again when reused for a new index.
        if (args.InRecycleQueue) return;
        // Odd indexes get the alternate brush, so index 3 gives 3 % 2 == 1 and the alternate
        // colour, while index 0 gets the default.
        if (args.ItemContainer?.ContentTemplateRoot is Border b)
            b.Background = (args.ItemIndex % 2 == 1) ? RowAlternateBrush : RowDefaultBrush;
    }

    // ---- Hover input (still needs per-event wiring) -----------------------

    private void RowRoot_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border b) ApplyZebra(b);
    }

    private void RowRoot_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border b) b.Background = RowHoverBrush;
    }

    private void RowRoot_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border b) ApplyZebra(b);
    }

    /// <summary>Re-derives the zebra colour from the row's current index.</summary>
    private void ApplyZebra(Border row)
    {
        // When no ListViewItem ancestor maps to an index, the index is negative and the row falls
        // back to the default brush.
        int index = PhonesList.IndexFromContainer(FindAncestor<ListViewItem>(row));
        row.Background = (index >= 0 && index % 2 == 1)
            ? RowAlternateBrush : RowDefaultBrush;
    }

    /// <summary>
    /// The walk starts at the parent, so start itself is never returned, and it yields the nearest
    /// matching ancestor or null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        var walk = VisualTreeHelper.GetParent(start);
        while (walk is not null)
        {
            if (walk is T hit) return hit;
            walk = VisualTreeHelper.GetParent(walk);
        }
        return null;
    }

    private async Task InitAsync()
    {
        var usersDir = UserDatabase.GetPath();
        var repo = new UsefulPhonesRepository(usersDir);
        // Assigning _repo only after InitializeAsync completes means no reload ever queries a
        // repository that is not ready.
        await repo.InitializeAsync();
        _repo = repo;
        await ReloadLocalAsync();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The event is static, so it is unsubscribed in OnNavigatedFrom to keep the page from
        // staying referenced after it is left.
        UsefulPhonesSyncCoordinator.OnSyncCompleted += UsefulPhonesSyncCoordinator_OnSyncCompleted;
        // If this runs before InitAsync finishes, it returns early and InitAsync's own reload
        // fills the list.
        await ReloadLocalAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        UsefulPhonesSyncCoordinator.OnSyncCompleted -= UsefulPhonesSyncCoordinator_OnSyncCompleted;
    }

    private void UsefulPhonesSyncCoordinator_OnSyncCompleted()
    {
        // The reload is queued on the page's DispatcherQueue so the UI is touched on its thread
        // whichever thread raises the event; nothing runs if DispatcherQueue is null.
        DispatcherQueue?.TryEnqueue(async () => await ReloadLocalAsync());
    }

    private async Task ReloadLocalAsync()
    {
        if (_repo is null) return;
        var phones = await _repo.SearchAsync(SearchBox?.Text);
        // The existing collection is reused so Sync can apply differences instead of rebinding the
        // whole list.
        var bound = PhonesList.ItemsSource as ObservableCollection<UsefulPhone>;
        if (bound is null)
        {
            bound = new ObservableCollection<UsefulPhone>();
            PhonesList.ItemsSource = bound;
        }

        // Entries are matched by Id and treated as unchanged when UpdatedAt is equal.
        ListAnimator.Sync(bound, phones, (a, b) => a.Id == b.Id, (a, b) => a.UpdatedAt == b.UpdatedAt);

        // An empty result, including one caused by the filter, shows the empty state in place of
        // the list.
        bool any = bound.Count > 0;
        PhonesList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change queries again using the box's current text.
        await ReloadLocalAsync();
    }
}
