using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Windows.UI;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;

namespace alteNor.Views
{
    /// <summary>
    /// Onglet "Clients" du sidebar.
    ///
    /// Affiche la liste des clients existants en mode tableau (style DocumentsPage),
    /// avec un bouton flottant + en bas à droite pour ajouter un nouveau client.
    /// Le clic sur "Ouvrir" ouvre la page de détail (ClientDetailsPage).
    /// </summary>
    public sealed partial class ClientsPage : Page
    {
        /// <summary>
        /// This is declared non-nullable but stays null until InitAsync finishes; ReloadLocalAsync
        /// checks for that.
        /// </summary>
        private ClientsRepository _repo;

        // ── Brushes atténués pour l'alternance de lignes et le survol ────────
        private static readonly SolidColorBrush RowAlternateBrush =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 247, 249, 252)); // #F7F9FC
        private static readonly SolidColorBrush RowDefaultBrush =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)); // #FFFFFF
        private static readonly SolidColorBrush RowHoverBrush =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 234, 241, 251)); // #EAF1FB

        private static AppStrings S => AppStrings.Instance;

        public ClientsPage()
        {
            InitializeComponent();
            ApplyLanguage();
            // Alternance par container : s'applique à chaque container recyclé,
            // ce qui évite de dépendre des events sur un Border de template.
            ClientsList.ContainerContentChanging += ClientsList_ContainerContentChanging;
            _ = InitAsync();
        }

        private void ClientsList_ContainerContentChanging(
            Microsoft.UI.Xaml.Controls.ListViewBase sender,
            Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            // Recycled containers are left alone; they are striped again when they receive a new
            // index.
            if (args.InRecycleQueue) return;
            if (args.ItemContainer?.ContentTemplateRoot is Border b)
                b.Background = args.ItemIndex % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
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
            if (sender is Border b) ApplyZebra(b);
        }

        /// <summary>Applique la couleur zebra (impair = alternée, pair = blanc)
        /// en fonction de l'index du container dans le ListView.</summary>
        private void ApplyZebra(Border row)
        {
            var container = FindAncestor<ListViewItem>(row);
            // A row not yet inside a ListViewItem, or a list not yet created, gets the default
            // brush.
            if (container is null || ClientsList is null)
            {
                row.Background = RowDefaultBrush;
                return;
            }
            int index;
            // Any exception from IndexFromContainer is treated like "no index" and gives the
            // default brush.
            try { index = ClientsList.IndexFromContainer(container); }
            catch { row.Background = RowDefaultBrush; return; }
            // Index -1 means the container is not in this list; it is painted as an even row.
            row.Background = (index >= 0 && index % 2 == 1) ? RowAlternateBrush : RowDefaultBrush;
        }

        private static T FindAncestor<T>(Microsoft.UI.Xaml.DependencyObject start)
            where T : Microsoft.UI.Xaml.DependencyObject
        {
            var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(start);
            while (parent != null)
            {
                if (parent is T t) return t;
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
            return default;
        }

        private void ApplyLanguage()
        {
            // x:Uid ne fonctionne pas avec un DynamicResource wrapper → on traduit en code.
            ToolTipService.SetToolTip(AddClientButton, S.NewClient);
            SearchBox.PlaceholderText = S.SearchClientsPlaceholder;
            Info.Title = S.Info;
            EmptyStateTitle.Text = S.NoClientsYet;
            EmptyStateHint.Text = S.TapToCreateClient;
            HdrName.Text = S.LastName;
            HdrPhone.Text = S.PhoneNumber;
            HdrEmail.Text = S.Email;
            HdrCity.Text = S.City;
            HdrVat.Text = S.VATNumber;
            HdrActions.Text = S.Operations;
        }

        // ─── Init : ouvrir le repository (lit la base mais ne sync pas) ──────
        private async Task InitAsync()
        {
            var dbPath = UserDatabase.GetPath();
            var repo = new ClientsRepository(dbPath);
            await repo.InitializeAsync();
            // The repository is published only after InitializeAsync, so earlier reloads return
            // early.
            _repo = repo;
            await ReloadLocalAsync();
        }

        protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // S'abonne au coordinator central pour rafraîchir l'affichage quand
            // un sync complet termine.
            ClientsSyncCoordinator.OnSyncCompleted += ClientsSyncCoordinator_OnSyncCompleted;
            // This page only listens and reloads; it never requests a sync itself. If InitAsync
            // has not finished, the reload is a no-op.
            await ReloadLocalAsync();
        }

        protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // The static event would otherwise keep this page alive and reloading after navigation
            // away.
            ClientsSyncCoordinator.OnSyncCompleted -= ClientsSyncCoordinator_OnSyncCompleted;
        }

        /// <summary>Callback déclenché par <see cref="ClientsSyncCoordinator.RaiseSyncCompleted"/>.
        /// Rappel : on est sur le thread du coordinator → il faut marshaler
        /// sur le Dispatcher de la Page avant de toucher l'UI.</summary>
        private void ClientsSyncCoordinator_OnSyncCompleted()
        {
            // If DispatcherQueue is null, the reload is skipped.
            DispatcherQueue?.TryEnqueue(async () => await ReloadLocalAsync());
        }

        /// <summary>Recharge la liste DEPUIS SQLite uniquement.</summary>
        private async Task ReloadLocalAsync()
        {
            if (_repo is null) return;
            var query = SearchBox?.Text;
            // The query is null if SearchBox is not yet available; that null is passed to the
            // repository as is.
            var clients = await _repo.SearchAsync(query);
            // Animation liste : les nouveaux clients entrent
            // avec un fade+slide, ceux qui ont disparu sortent proprement, les
            // existants sans changement de metadata sont preserves.
            var current = ClientsList.ItemsSource as ObservableCollection<Client>;
            if (current is null)
            {
                current = new ObservableCollection<Client>();
                ClientsList.ItemsSource = current;
            }
            // HasSameListState inclut SyncStatus + RemoteId + DeletedAt :
            // quand ces champs changent,
            // le clé change → ListAnimator remplace l'item rendant l'icône
            // de sync (pending dot / green check) mise à jour.
            ListAnimator.Sync(current, clients, (a, b) => a.Id == b.Id, HasSameListState);
            EmptyState.Visibility = clients.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // La recherche se fait contre le cache local uniquement.
            await ReloadLocalAsync();
        }

        // (Sync centralisée par ClientsSyncCoordinator — aucune logique sync dans cette Page.)

        /// <summary>True si les champs susceptibles de changer après un sync
        /// (UpdatedAt, SyncStatus, RemoteId, DeletedAt) sont identiques. Utilisé par
        /// ListAnimator pour décider de réutiliser l'item ou le remplacer.</summary>
        private static bool HasSameListState(Client a, Client b)
        {
            // DeletedAt matches only when both values are null or both are set and equal. For
            // example, null vs set gives false, and two different dates give false. If a.DeletedAt
            // is null, the previous line has already forced b.DeletedAt to be null too.
            return a.UpdatedAt == b.UpdatedAt
                && a.SyncStatus == b.SyncStatus
                && a.RemoteId == b.RemoteId
                && ((a.DeletedAt is null) == (b.DeletedAt is null))
                && (a.DeletedAt is null || a.DeletedAt == b.DeletedAt);
        }

        // ─── Bouton "+" : navigation synchrone vers AddClientPage ────────────
        private void AddClient_Click(object sender, RoutedEventArgs e)
        {
            // 0 opens AddClientPage in create mode; Edit_Click passes the client's Id.
            Frame.Navigate(typeof(AddClientPage), 0);
        }

        // ─── Commandes par ligne ─────────────────────────────────────────────
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not Client client) return;
            Frame.Navigate(typeof(ClientDetailsPage), client.Id);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not Client client) return;
            Frame.Navigate(typeof(AddClientPage), client.Id);
        }

        /// <summary>Traduit le contenu du bouton "Ouvrir" selon la langue active quand il devient visible.</summary>
        private void OpenBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // A direct TextBlock label is used if present; otherwise only the first TextBlock
            // inside a StackPanel is changed.
            if (b.Content is TextBlock tb) { tb.Text = S.Open; return; }
            if (b.Content is StackPanel sp)
                foreach (var child in sp.Children)
                    if (child is TextBlock t) { t.Text = S.Open; break; }
        }

        /// <summary>Traduit le contenu du bouton "Modifier" selon la langue active quand il devient visible.</summary>
        private void EditBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            if (b.Content is TextBlock tb) { tb.Text = S.Edit; return; }
            if (b.Content is StackPanel sp)
                foreach (var child in sp.Children)
                    if (child is TextBlock t) { t.Text = S.Edit; break; }
        }
    }
}
