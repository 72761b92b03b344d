/*
 * Loads the user's stores from the service and exposes them, the selected store, a load state and
 * a status message for binding. The constructor starts the first load. Setting CurrentStoreInfo to
 * a store the server does not mark as current starts a switch: listeners get SwitchingStore, the
 * server is told the new store, the list is reloaded and CurrentStoreChanged is raised. Creating a
 * store opens a dialog and appends its result to the list without reloading.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels;

/// <summary>
/// 매장 목록/선택 ViewModel.
/// </summary>
internal sealed class StoreListViewModel : BindableBase
{
    private readonly DrareriaShared.UI.Services.ISelroNexService selroNexService;
    private readonly Func<string, bool> hasPermission;

    private ObservableCollection<DrareriaShared.UI.Models.StoreInfo> stores;
    private DrareriaShared.UI.Models.StoreInfo currentStoreInfo;
    private LoadState state;
    private string statusMessage;

    public StoreListViewModel(DrareriaShared.UI.Services.ISelroNexService selroNexService, Func<string, bool> hasPermission = null)
    {
        this.selroNexService = selroNexService;
        // With no delegate given, every permission check returns false.
        this.hasPermission = hasPermission ?? (_ => false);

        CreateStoreCommand = new DelegateCommand(OnCreateStore);
        ReloadCommand = new DelegateCommand(OnReload);

        // 초기 1회 매장 목록을 불러온다.
        _ = LoadStoresAsync();
    }

    #region 권한

    /// <summary>
    /// The delegate is evaluated on each read, and no change notification is raised for this
    /// property.
    /// </summary>
    public bool CanViewFinancial => hasPermission(WellKnown.FuncCodes.FinancialView);

    #endregion

    #region 데이터 바인딩

    public ObservableCollection<DrareriaShared.UI.Models.StoreInfo> Stores
    {
        get => stores;
        set => SetProperty(ref stores, value);
    }

    /// <summary>
    /// 현재 선택 매장. 다른 매장으로 바뀌면 서버에 현재 매장을 저장하고 목록을 다시 불러온다.
    /// </summary>
    public DrareriaShared.UI.Models.StoreInfo CurrentStoreInfo
    {
        get => currentStoreInfo;
        set
        {
            // The old id is captured before SetProperty overwrites the field.
            var previous = currentStoreInfo?.StoreId;
            // A switch starts only for a real change to a non-null store that is not already
            // current and has a different id. When LoadStoresAsync assigns the store marked
            // IsCurrent, this check stops a reload from starting another switch.
            if (SetProperty(ref currentStoreInfo, value) && value != null && !value.IsCurrent
                && previous != value.StoreId)
            {
                // The switch runs without being awaited, so the setter returns before it finishes.
                SwitchStoreAsync(value);
            }
        }
    }

    public LoadState State
    {
        get => state;
        set
        {
            SetProperty(ref state, value);
            // IsEmpty depends on State, so it is notified whenever State is set.
            RaisePropertyChanged(nameof(IsEmpty));
        }
    }

    public bool HasStores => Stores != null && Stores.Count > 0;
    /// <summary>
    /// True only after a successful load that returned no stores. It stays false while loading or
    /// after an error.
    /// </summary>
    public bool IsEmpty => State == LoadState.Ready && !HasStores;

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public DelegateCommand CreateStoreCommand { get; }
    public DelegateCommand ReloadCommand { get; }

    #endregion

    #region View 연결 이벤트

    /// <summary>현재 매장이 바뀐 직후.</summary>
    public event Action<string> CurrentStoreChanged;

    /// <summary>매장 전환 직전.</summary>
    public event Action SwitchingStore;

    #endregion

    public async Task LoadStoresAsync()
    {
        State = LoadState.Loading;
        try
        {
            var loaded = await selroNexService.GetMyStoresAsync();
            // A null result counts as an error, and Stores keeps its previous contents.
            if (loaded == null)
            {
                State = LoadState.Error;
                return;
            }

            Stores = new ObservableCollection<DrareriaShared.UI.Models.StoreInfo>(loaded);
            // If no store is marked current, this clears the selection to null.
            CurrentStoreInfo = loaded.FirstOrDefault(x => x.IsCurrent);

            RaisePropertyChanged(nameof(HasStores));
            State = LoadState.Ready;
        }
        catch
        {
            // Any exception becomes the Error state without a message.
            State = LoadState.Error;
        }
    }

    internal Task AddStore(DrareriaShared.UI.Models.StoreInfo store)
    {
        // Stores is still null if the first load has not finished or has failed.
        Stores ??= new ObservableCollection<DrareriaShared.UI.Models.StoreInfo>();
        Stores.Add(store);
        StatusMessage = "'" + store.StoreName + "' 매장이 추가되었습니다.";
        RaisePropertyChanged(nameof(HasStores));
        RaisePropertyChanged(nameof(IsEmpty));
        return Task.FromResult<object>(null);
    }

    /// <summary>
    /// 서버에 현재 매장을 저장한 뒤 매장 목록을 다시 불러오고 변경을 알린다.
    /// </summary>
    internal async void SwitchStoreAsync(DrareriaShared.UI.Models.StoreInfo store)
    {
        if (store == null || store.IsCurrent)
        {
            return;
        }

        SwitchingStore?.Invoke();
        await Task.Delay(600);

        try
        {
            await selroNexService.SetCurrentStoreAsync(store.StoreId);
        }
        catch
        {
            // After a failed server call there is no reload and no CurrentStoreChanged, and
            // CurrentStoreInfo keeps the new selection.
            State = LoadState.Error;
            return;
        }

        // The names are read from the passed-in instance before the reload replaces Stores with
        // new objects.
        var previousStoreName = store.StoreName;
        var previousPlanName = store.PlanName;

        await LoadStoresAsync();

        StatusMessage = string.IsNullOrEmpty(previousPlanName)
            ? "'" + previousStoreName + "' — 계약정보를 준비하는 중입니다."
            : "'" + previousStoreName + "'(" + previousPlanName + ")";

        // This is raised even if the reload failed, because LoadStoresAsync handles its own
        // exceptions.
        CurrentStoreChanged?.Invoke(store.StoreId);
    }

    private async Task CreateStoreAsync()
    {
        StatusMessage = string.Empty;
        var dialog = new CreateStoreDialog(selroNexService);
        var owner = Application.Current.MainWindow;
        try
        {
            var created = await dialog.ShowDialogAsync(owner);
            // A null result means nothing is added.
            if (created != null)
            {
                await AddStore(created);
            }
        }
        catch
        {
            // This catches failures from both the dialog and AddStore.
            StatusMessage = "매장을 추가하지 못했습니다.";
        }
    }

    private async void OnCreateStore()
    {
        // DelegateCommand takes a plain action, so this wrapper is async void. CreateStoreAsync
        // catches its own exceptions.
        await CreateStoreAsync();
    }

    /// <summary>강제 재조회.</summary>
    private async void OnReload()
    {
        // Reloading replaces Stores with a new collection, so stores added locally are kept only
        // if the server returns them.
        await LoadStoresAsync();
    }
}
