/*
 * Drives a settings screen with two tabs: store cards and system cards. On construction it builds
 * its commands and collections, then starts a load. The load fetches the current user and shop
 * settings and rebuilds both card lists, filtering each card by the user's permissions. Most
 * management commands open a modal dialog owned by the main window and then reload, so the cards
 * reflect any change. When the service is a FailoverSelroNexService, the mock toggle switches it
 * between primary and backup data.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class SelroNexSettingsViewModel : BindableBase
    {
        private readonly ISelroNexService _service;

        private bool _useMockData;

        public string ActiveTab
        {
            get => _activeTab;
            // Both tab flags are derived from ActiveTab, so they are re-raised only when the value
            // actually changes.
            set { if (SetProperty(ref _activeTab, value)) { RaisePropertyChanged(nameof(IsStoreTab)); RaisePropertyChanged(nameof(IsSystemTab)); } }
        }
        /// <summary>
        /// Tabs are identified by collection names, so the screen opens on the store tab.
        /// </summary>
        private string _activeTab = nameof(StoreModules);

        public bool IsStoreTab => ActiveTab == nameof(StoreModules);
        public bool IsSystemTab => ActiveTab == nameof(SystemModules);

        /// <summary>
        /// A real change pushes the flag into the failover service and refreshes the status text.
        /// It then asks the current window view model, if there is one, to reload.
        /// </summary>
        public bool UseMockData { get => _useMockData; set { if (SetProperty(ref _useMockData, value)) { AsFailoverService().SetUsingBackup(value); RaisePropertyChanged(nameof(MockStatusText)); SelroNexWindowViewModel.GetCurrent()?.ReloadAsync(); } } }
        public string MockStatusText => UseMockData ? "Hayalet" : "Canlı";
        /// <summary>
        /// Hard-coded to false, so the mock switch is hidden even though ToggleMockCommand stays
        /// bound.
        /// </summary>
        public bool IsMockToggleVisible => false;
        public DelegateCommand ToggleMockCommand { get; }
        private void ToggleMock() => UseMockData = !UseMockData;

        public bool CanSeeSystemTab
        {
            get => _canSeeSystemTab;
            private set => SetProperty(ref _canSeeSystemTab, value);
        }
        private bool _canSeeSystemTab;
        private StaffMember _currentUser;

        public LoadState State { get => _state; private set => SetProperty(ref _state, value); }
        private LoadState _state;
        public ObservableCollection<SettingModule> StoreModules { get; }
        public ObservableCollection<SettingModule> SystemModules { get; }

        public DelegateCommand ShowStoreCommand { get; }
        public DelegateCommand ShowSystemCommand { get; }
        public DelegateCommand EditStoreInfoCommand { get; }
        public DelegateCommand ManageProductTypesCommand { get; }
        public DelegateCommand ManagePriceBooksCommand { get; }
        public DelegateCommand ManageMaterialsCommand { get; }
        public DelegateCommand ManageTagsCommand { get; }
        public DelegateCommand ManagePaymentMethodsCommand { get; }
        public DelegateCommand ManageRolesCommand { get; }
        public DelegateCommand CreateStoreCommand { get; }
        public DelegateCommand ReloadCommand { get; }

        public SelroNexSettingsViewModel(ISelroNexService service)
        {
            _service = service;
            ShowStoreCommand = new DelegateCommand(() => ActiveTab = nameof(StoreModules));
            // Without this guard, a user lacking the UserView permission could switch to the
            // system tab, even if its button were only hidden.
            ShowSystemCommand = new DelegateCommand(() => { if (CanSeeSystemTab) ActiveTab = nameof(SystemModules); });
            EditStoreInfoCommand = new DelegateCommand(EditStoreInfo);
            // These dialogs reload after they close, whatever their result, because ShowDialog's
            // return value is ignored here.
            ManageProductTypesCommand = new DelegateCommand(() => { new ProductManageDialog(_service, nameof(StoreModules)) { Owner = Application.Current.MainWindow }.ShowDialog(); _ = LoadAsync(); });
            ManagePriceBooksCommand = new DelegateCommand(() => new PriceBookManageDialog(_service) { Owner = Application.Current.MainWindow }.ShowDialog());
            ManageMaterialsCommand = new DelegateCommand(() => { new MaterialManageDialog(_service) { Owner = Application.Current.MainWindow }.ShowDialog(); _ = LoadAsync(); });
            ManageTagsCommand = new DelegateCommand(() => { new DictTableDialog(_service, DictTableViewModel.TableKind.Tag) { Owner = Application.Current.MainWindow }.ShowDialog(); _ = LoadAsync(); });
            ManagePaymentMethodsCommand = new DelegateCommand(() => { new DictTableDialog(_service, DictTableViewModel.TableKind.Method) { Owner = Application.Current.MainWindow }.ShowDialog(); _ = LoadAsync(); });
            ManageRolesCommand = new DelegateCommand(ManageRoles);
            CreateStoreCommand = new DelegateCommand(CreateStore);
            ToggleMockCommand = new DelegateCommand(ToggleMock);
            // The async lambda lets the command start a load, but the command does not wait for
            // it. Failures inside LoadAsync become LoadState.Error.
            ReloadCommand = new DelegateCommand(async () => await LoadAsync());
            // The collections must exist before LoadAsync runs, because LoadCoreAsync clears and
            // fills them. The commands are also assigned first, because the cards copy them into
            // their OpenCommand.
            StoreModules = new ObservableCollection<SettingModule>();
            SystemModules = new ObservableCollection<SettingModule>();
            // This load is fire-and-forget, so State moves from Loading to Ready or Error after
            // the constructor returns.
            _ = LoadAsync();
        }

        internal ISelroNexService GetSelroNexService() => _service;

        /// <summary>
        /// Returns null when the service is not a FailoverSelroNexService.
        /// </summary>
        private FailoverSelroNexService AsFailoverService() => _service as FailoverSelroNexService;

        #region implementation
        private void EditStoreInfo()
        {
            // For a non-failover service the dialog receives an empty string rather than a store
            // name.
            string code = AsFailoverService()?.GetPrimaryStoreName() ?? string.Empty;
            // Unlike the product, material, tag and payment commands, this one reloads only when
            // the dialog returns true.
            if (new ShopEditDialog(_service, code) { Owner = Application.Current.MainWindow }.ShowDialog() == true)
                _ = LoadAsync();
        }
        /// <summary>
        /// Owner rights default to false when no user has been loaded yet.
        /// </summary>
        private void ManageRoles() => new RoleEditorDialog(_service, _currentUser?.IsOwner ?? false) { Owner = Application.Current.MainWindow }.ShowDialog();

        private async void CreateStore()
        {
            // async void lets this run as a command handler. The reload starts only after the
            // awaited dialog finishes.
            await new CreateStoreDialog(_service) { Owner = Application.Current.MainWindow }.ShowDialogAsync(Application.Current.MainWindow);
            _ = LoadAsync();
        }

        /// <summary>
        /// A null permission needs none, but a null current user makes a module not openable. Such a
        /// module is skipped unless showWhenUnavailable is set. If shown, it is read-only and its
        /// OpenCommand is cleared.
        /// </summary>
        private void Add(ObservableCollection<SettingModule> target, SettingModule module, string permission, bool showWhenUnavailable)
        {
            // Opening needs a loaded user. A null permission then allows any such user, while a
            // named one must be held. For example, with no user, the store-info card
            // (showWhenUnavailable true) is still added as read-only, but the product-types card
            // is dropped.
            var canOpen = _currentUser != null && (permission == null || _currentUser.HasPermission(permission));
            if (!showWhenUnavailable && !canOpen) return;
            module.OpenCommand = canOpen ? module.OpenCommand : null;
            module.IsReadOnly = !canOpen;
            target.Add(module);
        }
        private async Task LoadAsync()
        {
            // State is set to Ready only after LoadCoreAsync finishes every step. Any exception
            // yields Error, and any cards already added by then stay in the lists.
            State = LoadState.Loading;
            try { await LoadCoreAsync(); State = LoadState.Ready; }
            catch { State = LoadState.Error; }
        }

        private async Task LoadCoreAsync()
        {
                _currentUser = await _service.GetCurrentUserAsync();
                // The same UserView permission gates both the system tab and the two system cards
                // added below.
                CanSeeSystemTab = _currentUser?.HasPermission(AppPermissions.UserView) == true;
                if (AsFailoverService() != null)
                {
                    // The backing field is written directly, not through UseMockData. The setter
                    // would push the value back into the service and trigger another window reload
                    // while this one is running. The change notices are therefore raised by hand.
                    _useMockData = AsFailoverService().GetUsingBackup();
                    RaisePropertyChanged(nameof(UseMockData));
                    RaisePropertyChanged(nameof(MockStatusText));
                }
                var s = await _service.GetSettingsAsync();
                // A null shop name gets a fixed default, so the title and avatar always have text.
                var shopName = s.ShopName ?? "Dükkan";
                var avatarColor = PickAvatarColor(shopName);
                // An empty or whitespace name falls back to a fixed initial. Otherwise the first
                // character after trimming is used.
                var avatarInitial = string.IsNullOrWhiteSpace(shopName) ? "D" : shopName.Trim()[0].ToString();
                // Clearing before adding keeps repeated reloads from duplicating cards.
                StoreModules.Clear();
                // The store-info card is kept even without StoreEdit, so a user without it still
                // sees the shop, read-only and without an open action.
                Add(StoreModules, new SettingModule { UseAvatar = true, AvatarUrl = s.AvatarUrl ?? string.Empty, AvatarColor = avatarColor, AvatarInitial = avatarInitial, Title = shopName, Subtitle = "Dükkan bilgileri", Description = "Dükkan hakkında bilgileri görebilirsin.", ButtonText = "Düzenle", OpenCommand = EditStoreInfoCommand, Group = nameof(StoreModules), Keywords = "dükkan bilgileri firma adı ünvan vergi telefon yetkili adres bilgileri" }, AppPermissions.StoreEdit, showWhenUnavailable: true);
                Add(StoreModules, new SettingModule { Icon = "👕", Title = "Ürün türleri", Description = "Elbise, tişört, takım, tablo gibi ürün türlerini yönetin.", ButtonText = "Aç", OpenCommand = ManageProductTypesCommand, Group = nameof(StoreModules), Keywords = "ürün türleri tür elbise tişört tablo takım ürün türü isim grup cinsiyet ek yetişkin çocuk" }, AppPermissions.StoreEdit, false);
                Add(StoreModules, new SettingModule { Icon = "₺", Title = "Fiyat defterleri", Description = "Elbise, tişört, takım ve tablo için ayrı fiyatlar oluşturun.", ButtonText = "Aç", OpenCommand = ManagePriceBooksCommand, Group = nameof(StoreModules), Keywords = "fiyat defteri fiyat liste çocuk yetişkin yetişkin ücret fiyat kataloğu ek ücret fark aşırı kadın/erkek" }, AppPermissions.StoreEdit, false);
                Add(StoreModules, new SettingModule { Icon = "🎨", Title = "Malzemeler", Description = "Kumaş ve işçilik malzemelerini yönetin.", ButtonText = "Aç", OpenCommand = ManageMaterialsCommand, Group = nameof(StoreModules), Keywords = "malzemeler kumaş kumaş bilgisi renk aşırı kadın/erkek gri siyah deneme" }, AppPermissions.StoreEdit, false);
                Add(StoreModules, new SettingModule { Icon = "🏷", Title = "Etiketler", Description = "Ürün ve siparişleri tamamlayan etiketleri yönetin.", ButtonText = "Aç", OpenCommand = ManageTagsCommand, Group = nameof(StoreModules), Keywords = "etiketler etiket ürün organik style bitmemiş kişisellik özel doğa kköyü aset wpload" }, AppPermissions.StoreEdit, false);
                Add(StoreModules, new SettingModule { Icon = "💳", Title = "Ödeme metotları", Description = "Ödeme türlerini ve yöntemlerini yönetin.", ButtonText = "Aç", OpenCommand = ManagePaymentMethodsCommand, Group = nameof(StoreModules), Keywords = "ödeme metotları ödeme yöntemi nakit banka kart iban havale eft peşinat ödeme stil doğa kköyü " }, AppPermissions.StoreEdit, false);
                Add(StoreModules, new SettingModule { Icon = "🛡", Title = "Roller ve izinler", Description = "Rolleri (Sahip, Yönetici, Kullanıcı) düzenleyin; yeni rol ekleyin.", ButtonText = "Aç", OpenCommand = ManageRolesCommand, Group = nameof(StoreModules), Keywords = "roller izinler rol yetki erişim kullanıcı yönetici sahip üretim rolü" }, AppPermissions.RoleView, false);
                // Creating another store needs no permission of this one, so any loaded user may
                // open this card.
                Add(StoreModules, new SettingModule { Icon = "🛍", Title = "Dükkan Ekle", Description = "Farklı bir dükkan adıyla yeni bir dükkan oluşturun.", ButtonText = "Yeni aç", OpenCommand = CreateStoreCommand, Group = nameof(StoreModules), Keywords = "dükkan ekle dükkan oluştur dükkan adı ek dükkan" }, null, showWhenUnavailable: true);

                SystemModules.Clear();
                // The system cards are given no OpenCommand, so even a permitted user gets a card
                // that is not marked read-only but has nothing to open.
                Add(SystemModules, new SettingModule { Icon = "👥", Title = "Kullanıcı yönetimi", Description = "Giriş bilgileri, roller, izinler ve log dosyaları.", Group = nameof(SystemModules), Keywords = "kullanıcı yönetimi giriş şifre yetki rol log kayıt sorun çözüm" }, AppPermissions.UserView, false);
                Add(SystemModules, new SettingModule { Icon = "🏪", Title = "Dükkanlar", Description = "Birden fazla DİZAYN işletmesini buradan yönetin.", Group = nameof(SystemModules), Keywords = "dükkanlar işletme çoklu dükkan doğa kköyü aşk vinç lıs" }, AppPermissions.UserView, false);
        }

        /// <summary>
        /// Maps a name to one of eight colors in a stable way, so the same shop name always gets
        /// the same avatar color.
        /// </summary>
        internal static string PickAvatarColor(string name)
        {
            string[] colors = { "#5B8DEF", "#E57373", "#81C784", "#FFB74D", "#BA68C8", "#4DB6AC", "#F06292", "#A1887F" };
            int hash = 0;
            // A null name would throw here. LoadCoreAsync always passes a non-null name.
            foreach (char c in name)
                hash = (hash * 31 + c) & int.MaxValue;
            return colors[hash % colors.Length];
        }

        #endregion
    }
}
