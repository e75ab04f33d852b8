/*
 * Shows law-code articles grouped by code name into tabs, loading them from a repository opened on
 * the user database. The constructor starts InitAsync, which sets _repo. Until then
 * ReloadLocalAsync does nothing. After that, every navigation arrival, search edit or sync
 * completion rebuilds _groups, then the tabs, then the list, in that order. _selectedCodeName
 * carries the chosen tab across these rebuilds. Rows alternate background by index, and pointer
 * hover temporarily overrides that stripe.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using alteNor.Data;
using alteNor.Models;
using alteNor.Localization;
using System.Collections.ObjectModel;

namespace alteNor.Views;

/// <summary>
/// Holds one tab's code name together with the articles in that code that match the current search
/// text.
/// </summary>
public class CodeGroup
{
    public string CodeName { get; set; } = string.Empty;
    public List<LawCodeArticle> Articles { get; set; } = [];
}

public sealed partial class LawCodesPage : Page
{
    private static alteNor.Localization.AppStrings S => alteNor.Localization.AppStrings.Instance;
    private LawCodesRepository? _repo;
    /// <summary>
    /// Keeps the chosen tab across reloads so the same code stays selected after rebuilding; null
    /// only when there are no tabs.
    /// </summary>
    private string? _selectedCodeName;
    /// <summary>
    /// Replaced wholesale on each reload, with one entry per distinct code name even when the
    /// search leaves its Articles empty.
    /// </summary>
    private List<CodeGroup> _groups = new();
    /// <summary>
    /// Odd-index rows get the alternate brush and even-index rows the default one; hover uses its
    /// own brush until the pointer leaves.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowAlternateBrush = new(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xF7, 0xF9, 0xFC));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowDefaultBrush = new(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowHoverBrush = new(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xEA, 0xF1, 0xFB));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TabSelectedBackgroundBrush = new(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xD1, 0xEC, 0xFF));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TabTransparentBrush = new(Microsoft.UI.ColorHelper.FromArgb(0x00, 0x00, 0x00, 0x00));

    public LawCodesPage()
    {
        InitializeComponent();
        ApplyLanguage();
        // Wired here so recycled row containers are recoloured for whatever index they are
        // reassigned to.
        LawCodesList.ContainerContentChanging += LawCodesList_ContainerContentChanging;
        // The task is discarded because a constructor cannot await; the list fills once the
        // repository is ready.
        _ = InitAsync();
    }

    private void ApplyLanguage()
    {
        SearchBox.PlaceholderText = S.SearchLawCodes;
        HdrArticleNumber.Text = S.Article;
        HdrTitle.Text = S.Title;
        HdrStatus.Text = S.Status;
        HdrActions.Text = S.Operations;
        EmptyStateTitle.Text = S.NoLawCodesFound;
    }

    private async Task InitAsync()
    {
        var dbPath = Helpers.UserDatabase.GetPath();
        var repo = new LawCodesRepository(dbPath);
        await repo.InitializeAsync();
        // _repo is assigned only after InitializeAsync completes, so reloads triggered earlier,
        // such as from OnNavigatedTo, return early instead of querying an uninitialised
        // repository.
        _repo = repo;
        await ReloadLocalAsync();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Subscribed on arrival and removed in OnNavigatedFrom, so a page that has been left stops
        // reloading on sync.
        Helpers.LawCodesSyncCoordinator.OnSyncCompleted += LawCodesSyncCoordinator_OnSyncCompleted;
        await ReloadLocalAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        Helpers.LawCodesSyncCoordinator.OnSyncCompleted -= LawCodesSyncCoordinator_OnSyncCompleted;
    }

    private void LawCodesSyncCoordinator_OnSyncCompleted()
    {
        // The reload is queued on the page's dispatcher because it updates controls; the
        // null-conditional skips it when the page has no dispatcher.
        DispatcherQueue?.TryEnqueue(async () =>
        {
            await ReloadLocalAsync();
        });
    }

    private async Task ReloadLocalAsync()
    {
        if (_repo == null) return;
        // Prefers the stored name and falls back to the tab control's selected Tag.
        var previousSelection = _selectedCodeName ?? CodeTabs.SelectedItem?.Tag as string;

        // Tabs come from the unfiltered query (null text), so every code keeps its tab even when
        // the search matches none of its articles. For example, with codes A and B and a search
        // matching only A, both tabs appear, and B's list is empty and shows the empty state.
        var allForBaseList = await _repo.SearchAsync(null);
        var baseCodes = allForBaseList
            .Select(x => x.CodeName)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        if (!baseCodes.Any(x => x.Contains("Πολιτικής", StringComparison.OrdinalIgnoreCase)))
        {
            // Ensure the explicit target tab is always visible for the ingested CPC content.
            baseCodes.Add("Κώδικας Πολιτικής Δικονομίας");
        }

        var filtered = await _repo.SearchAsync(SearchBox?.Text);
        var items = filtered;

        // Articles are matched to groups by exact code name, so the added tab gets articles only
        // if search results carry exactly that name.
        _groups = baseCodes
            .Select(c => new CodeGroup
            {
                CodeName = c,
                Articles = items.Where(x => x.CodeName == c).ToList()
            })
            .ToList();

        // Tabs must be rebuilt first because RebuildTabs sets _selectedCodeName, which
        // ApplySelectedGroupToList reads.
        RebuildTabs(previousSelection);
        ApplySelectedGroupToList();
    }

    private void RebuildTabs(string? preferredCodeName)
    {
        CodeTabs.Items.Clear();
        SelectorBarItem? preferred = null;
        foreach (var g in _groups)
        {
            var it = new SelectorBarItem
            {
                Text = g.CodeName,
                Tag = g.CodeName
            };
            CodeTabs.Items.Add(it);
            // The first ordinal match wins. If the previous name is gone, the first tab is
            // selected instead, and with no groups the selection name is cleared.
            if (preferred == null && preferredCodeName != null
                && string.Equals(g.CodeName, preferredCodeName, StringComparison.Ordinal))
            {
                preferred = it;
            }
        }

        preferred ??= CodeTabs.Items.FirstOrDefault() as SelectorBarItem;
        if (preferred != null)
        {
            CodeTabs.SelectedItem = preferred;
            _selectedCodeName = preferred.Tag as string;
            ApplyTabSelectionChrome();
        }
        else
        {
            _selectedCodeName = null;
        }
    }

    private void CodeTabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // When the selection becomes null, the previous name is kept rather than lost.
        _selectedCodeName = sender.SelectedItem?.Tag as string ?? _selectedCodeName;
        ApplyTabSelectionChrome();
        ApplySelectedGroupToList();
    }

    private void ApplyTabSelectionChrome()
    {
        foreach (var barItem in CodeTabs.Items.OfType<SelectorBarItem>())
        {
            // Compared by reference because tab items are recreated on every rebuild.
            var selected = ReferenceEquals(barItem, CodeTabs.SelectedItem);
            barItem.Background = selected ? TabSelectedBackgroundBrush : TabTransparentBrush;
            barItem.BorderBrush = TabTransparentBrush;
        }
    }

    private void ApplySelectedGroupToList()
    {
        // A null or unknown name yields an empty list, so the code below never sees null.
        var items = _groups.FirstOrDefault(g => string.Equals(g.CodeName, _selectedCodeName, StringComparison.Ordinal))?.Articles
                    ?? new List<LawCodeArticle>();

        // After the first call the same collection is reused, so the ListView keeps its source and
        // only receives Clear and Add changes.
        if (LawCodesList.ItemsSource is not ObservableCollection<LawCodeArticle> collection)
        {
            collection = new ObservableCollection<LawCodeArticle>();
            LawCodesList.ItemsSource = collection;
        }

        collection.Clear();
        foreach (var article in items)
            collection.Add(article);

        EmptyState.Visibility = collection.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change re-runs both repository queries and rebuilds the tabs.
        await ReloadLocalAsync();
    }

    private void LawCodesList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Items that are not articles are ignored; an article is passed as the navigation
        // parameter to the details page.
        if (e.ClickedItem is not LawCodeArticle article) return;

        Frame.Navigate(typeof(LawCodeDetailsPage), article);
    }

    private void LawCodesList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers entering the recycle queue are skipped; they are coloured again when
        // reassigned.
        if (args.InRecycleQueue)
            return;

        if (args.ItemContainer?.ContentTemplateRoot is not Border root)
            return;

        // Index 0 uses the default brush, 1 the alternate, 2 the default again, and so on.
        root.Background = args.ItemIndex % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
    }

    private void RowRoot_Loaded(object sender, RoutedEventArgs e)
    {
        // Row colour is recomputed from the container's position, which also restores the stripe
        // after hover has overwritten it.
        if (sender is Border root)
            ApplyZebra(root);
    }

    private void RowRoot_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Border root)
            root.Background = RowHoverBrush;
    }

    private void RowRoot_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Border root)
            ApplyZebra(root);
    }

    private void ApplyZebra(Border row)
    {
        var listViewItem = FindAncestor<ListViewItem>(row);
        var index = LawCodesList.IndexFromContainer(listViewItem);
        // A negative index, meaning the container was not found in the list, falls back to the
        // default brush.
        row.Background = index >= 0 && index % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
    }

    /// <summary>
    /// Starts at the parent, so start itself is never returned; returns null once the tree root is
    /// passed with no match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject? current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(start);
        while (current != null)
        {
            if (current is T match)
                return match;

            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
