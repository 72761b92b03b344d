/*
 * Drives a device list window by loading devices from DeviceManagementService into an observable
 * collection and exposing four visibility flags derived from three private state booleans. The
 * first load starts in the constructor without being awaited. Refresh, single revoke and
 * revoke-all all use _isLoading as a shared busy guard, so an operation started while another runs
 * returns at once. Each revoke asks for confirmation in a message box, calls the service, shows a
 * toast and reloads the list. A successful revoke-all instead clears the session and raises
 * RequestClose.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using LordaFen.Common.Models;
using LordaFen.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;


namespace LordaFen.ViewModels
{
    public sealed class DeviceManagementViewModel : ViewModelBase
    {
        private readonly DeviceManagementService _service = new DeviceManagementService();
        private readonly ObservableCollection<DeviceItem> _devices = new ObservableCollection<DeviceItem>();
        private bool _isLoading;
        private bool _isEmpty;
        private bool _hasError;

        public DeviceManagementViewModel()
        {
            RefreshCommand = new RelayCommand(ExecuteRefreshCommand);
            RevokeCommand = new RelayCommand<DeviceItem>(ExecuteRevokeCommand);
            RevokeAllCommand = new RelayCommand(ExecuteRevokeAllCommand);

            // The returned task is discarded; exceptions from the service call are caught inside
            // RefreshDevicesAsync.
            _ = RefreshDevicesAsync();
        }

        /// <summary>设备列表</summary>
        public ObservableCollection<DeviceItem> Devices => _devices;

        public RelayCommand RefreshCommand { get; }
        public RelayCommand<DeviceItem> RevokeCommand { get; }
        public RelayCommand RevokeAllCommand { get; }

        /// <summary>请求关闭窗口</summary>
        public event Action RequestClose;

        // 状态视图辅助
        public bool ShowLoading => _isLoading;
        /// <summary>
        /// The flags follow a priority of loading, then error, then empty, then list, so exactly
        /// one is true at a time; for example, _hasError true while _isLoading is true shows only
        /// loading.
        /// </summary>
        public bool ShowError => _hasError && !_isLoading;
        public bool ShowEmpty => _isEmpty && !_isLoading && !_hasError;
        public bool ShowList => !_isLoading && !_hasError && !_isEmpty;

        /// <summary>
        /// The Show* properties are computed and hold no state, so bindings see a change only when
        /// this is called after the flags are updated.
        /// </summary>
        private void RaiseStateProps()
        {
            RaisePropertyChanged(nameof(ShowLoading));
            RaisePropertyChanged(nameof(ShowError));
            RaisePropertyChanged(nameof(ShowEmpty));
            RaisePropertyChanged(nameof(ShowList));
        }

        private async Task RefreshDevicesAsync()
        {
            // Re-entry guard: a refresh requested while any operation is in progress is dropped,
            // not queued.
            if (_isLoading) return;
            _isLoading = true;
            // Stale error and empty flags are cleared so they do not reappear when this load
            // finishes.
            _hasError = false;
            _isEmpty = false;
            RaiseStateProps();

            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, where the bound
                // _devices collection is modified.
                var items = await _service.GetDevicesAsync().ConfigureAwait(true);
                _devices.Clear();
                // A null result counts as a failure, which differs from an empty list; an empty
                // list sets _isEmpty instead.
                if (items == null)
                {
                    _hasError = true;
                }
                else
                {
                    foreach (var item in items)
                        _devices.Add(item);
                    _isEmpty = _devices.Count == 0;
                }
            }
            catch
            {
                // On an exception the list is emptied so that no stale devices stay behind the
                // error state.
                _devices.Clear();
                _hasError = true;
            }
            finally
            {
                _isLoading = false;
                RaiseStateProps();
            }
        }

        private async Task ExecuteRevokeCommandAsync(DeviceItem item)
        {
            // A null item or a busy view exits before any dialog is shown.
            if (item == null || _isLoading) return;

            var result = MessageBox.Show(
                $"确定要移除设备「{item.DeviceName}」吗？\n移除后该设备需要重新登录才能使用。",
                "确认移除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            // Setting the busy flag blocks the other commands and switches the view to loading
            // while the service call runs.
            _isLoading = true;
            RaiseStateProps();

            bool success;
            try { success = await _service.RevokeDeviceAsync(item.DeviceId).ConfigureAwait(true); }
            catch { success = false; }

            // The flag has to be cleared before the reload below, because RefreshDevicesAsync
            // returns at once while _isLoading is true.
            _isLoading = false;
            RaiseStateProps();

            if (success)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "设备已移除", false, 2000);
            }
            else
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "移除失败，请重试", true, 2000);
            }

            // The list reloads after both success and failure, so it reflects what the server now
            // holds.
            await RefreshDevicesAsync().ConfigureAwait(true);
        }

        private void ExecuteRefreshCommand()
        {
            _ = RefreshDevicesAsync();
        }

        private void ExecuteRevokeCommand(DeviceItem item)
        {
            _ = ExecuteRevokeCommandAsync(item);
        }

        private void ExecuteRevokeAllCommand()
        {
            _ = ExecuteRevokeAllCommandAsync();
        }

        private async Task ExecuteRevokeAllCommandAsync()
        {
            if (_isLoading) return;

            var result = MessageBox.Show(
                "确定要移除所有设备吗？\n移除后所有设备都需要重新登录。",
                "确认全部移除", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            _isLoading = true;
            RaiseStateProps();

            bool success;
            try { success = await _service.RevokeAllDevicesAsync().ConfigureAwait(true); }
            catch { success = false; }

            _isLoading = false;
            RaiseStateProps();

            // On failure the list is reloaded and the session is left as it is.
            if (!success)
            {
                ToastNotifier.ShowToast(IntPtr.Zero, "操作失败，请重试", true, 2000);
                await RefreshDevicesAsync().ConfigureAwait(true);
                return;
            }

            ToastNotifier.ShowToast(IntPtr.Zero, "所有设备已移除，即将退出登录", false, 2000);

            // The session may be null, and any error from clearing it is swallowed, so
            // RequestClose is still raised.
            try { AttachBridge.Services.Session?.ClearSession(); } catch { }
            RequestClose?.Invoke();
        }
    }
}
