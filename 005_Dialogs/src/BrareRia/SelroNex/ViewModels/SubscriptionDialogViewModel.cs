/*
 * Loads subscription plans from the service into an observable list of PlanSummary items, moves
 * State through Loading to Loaded, Empty or Error, and calls the completion handlers after every
 * attempt. The constructor starts the first load without awaiting it, and ReloadCommand starts
 * another, so a handler added after construction may miss the first completion.
 * OpenSubscriptionPageAsync gets a token from a backend request made through the host bridge,
 * falls back to the bridge session's AccessToken, and opens the renewal page with that token in
 * the URL.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Mvvm;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 广告管 续费方案弹窗 ViewModel。
    /// 状态：Loading / Loaded / Empty / Error。
    /// </summary>
    internal sealed class SubscriptionDialogViewModel : BindableBase
    {
        private readonly ISelroNexService _selroNexSvc;
        /// <summary>
        /// Cleared and refilled in place, so the single instance exposed through Columns stays
        /// bound for the dialog's lifetime.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<PlanSummary> _columns;
        private readonly DelegateCommand _reloadCommand;
        /// <summary>
        /// Multicast delegate that AddLoadCompleted and RemoveLoadCompleted combine and remove; a
        /// handler added twice is invoked twice.
        /// </summary>
        private EventHandler _loadCompleted;

        private LoadState _state;
        private string _currentPlanName;

        public SubscriptionDialogViewModel(ISelroNexService selroNexSvc)
        {
            _selroNexSvc = selroNexSvc;
            _columns = new System.Collections.ObjectModel.ObservableCollection<PlanSummary>();
            _reloadCommand = new DelegateCommand(OnReloadClicked);

            // The task is discarded, but LoadPlansAsync catches its own exceptions inside the try,
            // so a failed first load ends in State Error.
            _ = LoadPlansAsync();
        }

        public System.Collections.ObjectModel.ObservableCollection<PlanSummary> Columns => _columns;
        public DelegateCommand ReloadCommand => _reloadCommand;

        public void AddLoadCompleted(EventHandler handler)
        {
            _loadCompleted += handler;
        }

        public void RemoveLoadCompleted(EventHandler handler)
        {
            _loadCompleted -= handler;
        }

        public LoadState State
        {
            get => _state;
            private set => SetProperty(ref _state, value);
        }

        public string CurrentPlanName
        {
            get => _currentPlanName;
            private set => SetProperty(ref _currentPlanName, value);
        }

        /// <summary>
        /// Read fresh on every access and never raises PropertyChanged; false when there is no
        /// current window, no user, or IsOwner is null.
        /// </summary>
        public bool IsOwner => SelroNexWindowViewModel.GetCurrent()?.CurrentUser?.IsOwner ?? false;

        public async Task LoadPlansAsync()
        {
            // Set before the try so a reload also shows Loading while the request runs.
            State = LoadState.Loading;
            try
            {
                var result = await _selroNexSvc.GetSubscriptionPlansAsync();
                // Cleared only after the service call returns, so on reload the old plans stay
                // visible until new data arrives, and they remain if the call throws.
                _columns.Clear();
                if (result?.Plans != null)
                {
                    foreach (var plan in result.Plans)
                        _columns.Add(new PlanSummary(plan));
                }

                // Example: plans A (not current) and B (current) give B; if none is current, A;
                // with no plans, null, so CurrentPlanName becomes an empty string.
                var current = _columns.FirstOrDefault(c => c.IsCurrent) ?? _columns.FirstOrDefault();
                CurrentPlanName = current?.Name ?? string.Empty;
                // Empty covers a null result, null Plans and an empty plan list alike.
                State = _columns.Count > 0 ? LoadState.Loaded : LoadState.Empty;
            }
            catch
            {
                // Any exception, including one thrown while building a PlanSummary, lands here,
                // and the list may then be partly filled.
                State = LoadState.Error;
            }
            finally
            {
                // Handlers get no outcome in the arguments; they must read State to tell success
                // from failure.
                _loadCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 点击"续费方案"：
        /// 1. 先通过主框架 SDK 请求后端读取当前登录 token
        /// 2. 如果读取失败或为空，回退使用 SDK session 的 AccessToken
        /// 3. 用 WebPageOpener 弹出续费页面
        /// </summary>
        public async Task OpenSubscriptionPageAsync()
        {
            // Only a FailoverSelroNexService can report backup mode; any other implementation
            // skips this check.
            if ((_selroNexSvc as FailoverSelroNexService)?.GetUsingBackup() ?? false)
            {
                MessageBox.Show("当前处于离线调试模式：请先启动真实的 BrareRia：ShopMessage，或将 dub 数据源设为 SelroNex。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var token = await GetCurrentTokenAsync();
            // Records where the token came from before the fallback, for the log line only.
            var tokenFromSdk = !string.IsNullOrEmpty(token);
            if (string.IsNullOrEmpty(token))
            {
                // Used when the backend request returned null or an empty string.
                token = LordaFen.AttachBridge.Services?.Session?.AccessToken;
            }

            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("无法获取登录信息：主框架 SDK 与广告管 ViewModel 均没有可用的 Token。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var baseUrl = SilverUtil.Configuration.DrareriaEnvironment.Combine("server-selronex");
            // Escaping keeps reserved characters in the token from breaking the query, for example
            // "a+b" becomes "a%2Bb".
            var url = baseUrl + "/web-pay-renew.html?token=" + Uri.EscapeDataString(token);

            // GetLeftPart(UriPartial.Path) drops the query string, so the log gets the page
            // address and the token's length but not the token.
            SilverUtil.Logging.LocalLogger.Write("SelroNex", String.Format("续费页面打开参数: origin={0}, tokenSource={1}, tokenLength={2}", new System.Uri(url).GetLeftPart(System.UriPartial.Path), tokenFromSdk ? "SDK" : String.Intern("ViewModel"), token.Length), SilverUtil.Logging.LogLevel.Info);

            var result = LordaFen.Services.WebPageOpener.Open(new LordaFen.Bridge.WebPageOpenRequest
            {
                Url = url,
                Title = "续费方案",
                Width = 1100,
                Height = 800,
                Topmost = true
            });
            // A null result and Success false show the same warning.
            if (result == null || !result.Success)
            {
                MessageBox.Show("打开续费页面失败。请查看本地日志。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ──────── private helpers ────────

        /// <summary>
        /// 通过主框架 SDK 的 http.request 透传走广告管后端 /selronex-settings/get，
        /// 返回当前登录用户的 token。
        /// </summary>
        private static async Task<string> GetCurrentTokenAsync()
        {
            // Every failure path returns null so the caller falls back to the session token.
            try
            {
                var http = LordaFen.AttachBridge.Services?.Http;
                if (http == null)
                {
                    return null;
                }

                var body = new JObject { ["idRev"] = "selroNex", ["yearDays"] = 180 }.ToString();

                var response = await http.SendHttpRequestAsync(
                    new LordaFen.Bridge.HttpProxyRequest
                    {
                        Method = "POST",
                        Url = "http://localhost:80/api/selronex-settings/get",
                        Body = body
                    },
                    30000);

                // A null response, an unsuccessful response or a blank body all count as no token.
                if (response == null || !response.Success || string.IsNullOrWhiteSpace(response.Body))
                {
                    return null;
                }

                // This returns selroNexUrl, or else token, from the response's appData.
                return ParsePlanName(response.Body);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged before returning null.
                SilverUtil.Logging.LocalLogger.Warn("SelroNex", "通过主框架 SDK 读取当前用户 Token 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 解析后端返回的 JSON，提取 selroNexUrl 或 token 字段。
        /// </summary>
        internal static string ParsePlanName(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                // JObject.Parse throws on invalid JSON and on a root that is not an object, such
                // as an array; both end in the catch with null.
                var root = JObject.Parse(responseJson);
                var appData = root["appData"] as JObject;
                // token is read only when selroNexUrl is missing or null. If appData is missing or
                // is not an object, the result is null.
                var token = (string)appData?["selroNexUrl"];
                if (token == null)
                    token = (string)appData?["token"];
                // An empty string is returned unchanged; the caller treats it like null.
                return token;
            }
            catch
            {
                // 后端可能返回非 JSON 格式，直接忽略
                return null;
            }
        }

        /// <summary>
        /// Starts a fresh load without awaiting it; the completion handlers fire again when it
        /// ends.
        /// </summary>
        private void OnReloadClicked()
        {
            _ = LoadPlansAsync();
        }
    }
}
