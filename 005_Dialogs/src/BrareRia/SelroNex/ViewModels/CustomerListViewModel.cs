/*
 * Loads customers from the service into a bindable collection, tracking progress through State,
 * and exposes commands to search, view details, create a customer and toggle favourites. The
 * constructor starts a load at once. Search, the favourites-only toggle and a confirmed create
 * dialog all re-run LoadCustomersAsync, which reads SearchText and ShowFavoritesOnly at the moment
 * it is called. Detail requests go out to handlers registered through AddSelectionHandler and
 * carry only the customer id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Views;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 客户列表 ViewModel
    /// 数据源：ISelroNexService 接口
    /// </summary>
    internal sealed class CustomerListViewModel : BindableBase
    {
        private readonly ISelroNexService _selroNexService;
        /// <summary>
        /// Permission predicate keyed by a string. It backs CanCreateCustomer and PassesFilter.
        /// </summary>
        private readonly Func<string, bool> _canCreate;
        private ObservableCollection<CustomerInfo> _customers;
        private string _searchText;
        private bool _showFavoritesOnly;
        private LoadState _state;
        private readonly ICommand _searchCommand;
        private readonly ICommand _viewDetailCommand;
        private readonly DelegateCommand _newCustomerCommand;
        private readonly DelegateCommand<CustomerInfo> _toggleFavoriteCommand;
        private readonly DelegateCommand _toggleFavoritesOnlyCommand;

        /// <summary>查看客户详情回调（参数为 CustomerId）</summary>
        private event Action<string> CustomerSelected;

        #region ctor

        public CustomerListViewModel(
            ISelroNexService selroNexService,
            Func<string, bool> canCreate = null)
        {
            _selroNexService = selroNexService;
            // A null predicate becomes one that always answers false, so every non-empty key is
            // refused.
            _canCreate = canCreate ?? (bt => false);

            _searchCommand = new DelegateCommand(Reload);
            _viewDetailCommand = new DelegateCommand<CustomerInfo>(ViewDetail);
            _newCustomerCommand = new DelegateCommand(CreateCustomer);
            _toggleFavoriteCommand = new DelegateCommand<CustomerInfo>(ToggleFavorite);
            _toggleFavoritesOnlyCommand = new DelegateCommand(ToggleFavoritesOnly);

            // The load is not awaited. State is already Loading before the constructor returns,
            // because it is set before the first await.
            _ = LoadCustomersAsync();
        }

        #endregion

        #region Properties

        /// <summary>「新建客户」按钮可见性</summary>
        public bool CanCreateCustomer => _canCreate(ResourceStrings.fqv(-1226152654));

        /// <summary>
        /// A null or empty key passes without asking the predicate. For example, "" gives true,
        /// while "x" with the default predicate gives false.
        /// </summary>
        public bool PassesFilter(string bt) => string.IsNullOrEmpty(bt) || _canCreate(bt);

        public ObservableCollection<CustomerInfo> Customers
        {
            get => _customers;
            set => SetProperty(ref _customers, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        public bool ShowFavoritesOnly
        {
            get => _showFavoritesOnly;
            set
            {
                // SetProperty returns true only when the value actually changes, so the label
                // notification fires only on a real flip.
                if (SetProperty(ref _showFavoritesOnly, value))
                {
                    RaisePropertyChanged(nameof(FavoritesFilterLabel));
                }
            }
        }

        public string FavoritesFilterLabel => ShowFavoritesOnly ? "ClientsOnly" : "AllClients";

        public LoadState State
        {
            get => _state;
            set
            {
                if (SetProperty(ref _state, value))
                {
                    // IsEmpty is derived from State, so its change must be raised here.
                    RaisePropertyChanged(nameof(IsEmpty));
                }
            }
        }

        public bool IsEmpty => State == LoadState.Empty;

        public ICommand SearchCommand => _searchCommand;

        public ICommand ViewDetailCommand => _viewDetailCommand;

        public DelegateCommand NewCustomerCommand => _newCustomerCommand;

        public DelegateCommand<CustomerInfo> ToggleFavoriteCommand => _toggleFavoriteCommand;

        public DelegateCommand ToggleFavoritesOnlyCommand => _toggleFavoritesOnlyCommand;

        #endregion

        #region 查看详情回调

        /// <summary>注册查看详情回调</summary>
        public void AddSelectionHandler(Action<string> @as) => CustomerSelected += @as;

        /// <summary>移除回调</summary>
        public void RemoveSelectionHandler(Action<string> @as) => CustomerSelected -= @as;

        #endregion

        #region Data loading

        /// <summary>
        /// 按搜索文本加载客户 → State 切换
        /// </summary>
        public async System.Threading.Tasks.Task LoadCustomersAsync()
        {
            State = LoadState.Loading;

            try
            {
                // SearchText is passed as it stands and may be null before the user types
                // anything.
                var list = await _selroNexService.GetCustomersAsync(SearchText);

                if (ShowFavoritesOnly)
                {
                    // The favourites filter is applied on the client, after the fetch.
                    list = list.Where(c => c.IsFavorite).ToList();
                }

                // The whole collection is replaced, so bindings see a single Customers change.
                Customers = new ObservableCollection<CustomerInfo>(list);
                // For example, 0 items gives Empty and 3 items gives Loaded.
                State = Customers.Count > 0 ? LoadState.Loaded : LoadState.Empty;
            }
            catch
            {
                // Any exception ends in Error. Customers keeps whatever it held before.
                State = LoadState.Error;
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// A null item still invokes the handlers, with a null id.
        /// </summary>
        private void ViewDetail(CustomerInfo at) =>
            CustomerSelected?.Invoke(at?.CustomerId);

        private async void ToggleFavorite(CustomerInfo at)
        {
            if (at == null || string.IsNullOrEmpty(at.CustomerId)) return;

            // The flag is flipped before the service call, so the UI updates at once.
            at.IsFavorite = !at.IsFavorite;
            try
            {
                await _selroNexService.SetCustomerFavoriteAsync(at.CustomerId, at.IsFavorite);
            }
            catch
            {
                // If the service throws, the flag returns to its value from before the toggle.
                at.IsFavorite = !at.IsFavorite;
            }
        }

        private async void CreateCustomer()
        {
            var owner = System.Windows.Application.Current.MainWindow;
            // A null customerId opens the dialog for a new customer. It is owned by the main
            // window.
            var dialog = new CustomerEditDialog(_selroNexService, customerId: null)
            {
                Owner = owner,
            };

            // ShowDialog blocks until the dialog closes. The list reloads only on a true result;
            // cancel leaves it as it is.
            if (dialog.ShowDialog() == true)
            {
                await LoadCustomersAsync();
            }
        }

        private async void Reload() => await LoadCustomersAsync();

        private void ToggleFavoritesOnly()
        {
            // The flag is flipped before loading, so the load reads the new value.
            ShowFavoritesOnly = !ShowFavoritesOnly;
            _ = LoadCustomersAsync();
        }
        #endregion
    }
}
