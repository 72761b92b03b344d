/*
 * Backs the home page with a version string, a banner list and commands that navigate regions or
 * open windows and dialogs. The constructor wires every command to a private handler and reads the
 * version once. Prism calls OnNavigatedTo, which starts the banner load only the first time. Most
 * navigation handlers target the primary region by view name, and the About handler also fills the
 * secondary region. Handlers that open external windows, the converter or the browser catch
 * exceptions, so a failure there does not reach the UI.
 */
using LordaFen.Views;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using Keys = Prism.Regions.NavigationParameters;
using ChildPage = BrareRia.Views.ChildPage;
using ChildPageViewModel = BrareRia.ViewModels.ChildPageViewModel;

namespace BrareRia.ViewModels
{
    /// <summary>
    /// IsNavigationTarget always returns true, so Prism reuses one instance and the _isLoaded flag
    /// persists across navigations.
    /// </summary>
    internal sealed class IndexViewModel : BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        private readonly IBannerService _bannerService;
        /// <summary>
        /// Set on the first OnNavigatedTo so banners are fetched once per instance, not on every
        /// return to the page.
        /// </summary>
        private bool _isLoaded;

        private string _appVersion;
        public string AppVersion
        {
            get { return _appVersion; }
            private set { SetProperty(ref _appVersion, value); }
        }

        private List<DrareriaShared.UI.Models.BannerItem> _banners;
        public List<DrareriaShared.UI.Models.BannerItem> Banners
        {
            get { return _banners; }
            private set { SetProperty(ref _banners, value); }
        }

        /// <summary>
        /// Called without await from OnNavigatedTo, so it runs in the background and swallows every
        /// exception itself. A null service result becomes an empty list. A thrown exception leaves
        /// Banners at its previous value, which is null before any load has succeeded.
        /// </summary>
        private async Task LoadBannersAsync()
        {
            try
            {
                Banners = await _bannerService.GetBannersAsync() ?? new List<DrareriaShared.UI.Models.BannerItem>();
            }
            catch
            {
                // 横幅加载失败不影响其他功能
            }
        }

        public DelegateCommand InstallCdrPluginCommand { get; }
        public DelegateCommand NavigateToCdrToolsCommand { get; }
        public DelegateCommand NavigateToSettingsCommand { get; }
        public DelegateCommand NavigateToAboutCommand { get; }
        public DelegateCommand OpenReleaseNotesCommand { get; }
        public DelegateCommand OpenWebsiteCommand { get; }
        public DelegateCommand FeatureClickCommand { get; }
        public DelegateCommand OpenCdrConvertCommand { get; }
        public DelegateCommand OpenCanvasBoardCommand { get; }

        public IndexViewModel(IRegionManager regionManager, IBannerService bannerService)
        {
            _regionManager = regionManager;
            _bannerService = bannerService;
            InstallCdrPluginCommand = new DelegateCommand(InstallCdrPlugin);
            NavigateToCdrToolsCommand = new DelegateCommand(GoToDashboard);
            NavigateToSettingsCommand = new DelegateCommand(NavigateToSettings);
            NavigateToAboutCommand = new DelegateCommand(NavigateToAbout);
            OpenReleaseNotesCommand = new DelegateCommand(ShowCanvasBoard);
            OpenWebsiteCommand = new DelegateCommand(OpenWebsite);
            FeatureClickCommand = new DelegateCommand(FeatureClick);
            OpenCdrConvertCommand = new DelegateCommand(OpenCdrConvert);
            OpenCanvasBoardCommand = new DelegateCommand(OpenCanvasBoard);
            LoadAppVersion();
        }

        private void LoadAppVersion()
        {
            try
            {
                var info = AppVersionProvider.GetLocalVersionInfo();
                // Formats as major.minor.patch; for example, parts 2, 3 and 1 give "2.3.1". A null
                // info gives an empty string.
                AppVersion = info != null ? $"{info.VersionMajor}.{info.VersionMinor}.{info.VersionPatch}" : string.Empty;
            }
            catch
            {
                AppVersion = string.Empty;
            }
        }

        private void GoToDashboard()
        {
            _regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(nameof(BrareRia.Views.Dashboard));
        }

        private void InstallCdrPlugin()
        {
            // The key is the name of ChildPageViewModel.PageKey, so the receiving view model can
            // read "plugin_install" from the navigation parameters.
            var navParams = new Keys { { nameof(ChildPageViewModel.PageKey), "plugin_install" } };
            _regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(nameof(BrareRia.Views.Dashboard), navParams);
        }

        private void OpenCdrConvert()
        {
            try
            {
                CdrConverter.Handle();
            }
            catch (Exception ex)
            {
                SilverUtil.Logging.LocalLogger.Warn("IndexViewModel", "OpenCdrConvert failed: " + ex.Message);
            }
        }

        private void OpenCanvasBoard()
        {
            try
            {
                CanvasBoardWindow.ShowOrActivate(null);
            }
            catch (Exception ex)
            {
                SilverUtil.Logging.LocalLogger.Warn("IndexViewModel", "OpenCanvasBoard failed: " + ex.Message);
            }
        }

        private void OpenWebsite()
        {
            try
            {
                // UseShellExecute hands the configured address to the shell's default handler
                // instead of starting it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = SilverUtil.Configuration.DrareriaEnvironment.ApiBaseUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }

        private void NavigateToSettings()
        {
            _regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(nameof(BrareRia.Views.Settings));
        }

        private void NavigateToAbout()
        {
            _regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(nameof(BrareRia.Views.Settings));
            // The callback runs when navigation completes and writes the success flag and any
            // exception message to the console.
            _regionManager.Regions[NavigationState.SecondaryRegionKey].RequestNavigate(nameof(ChildPage), result =>
            {
                Console.WriteLine("导航到子页面，导航结果：" + result.Success + "，异常信息：" + result.Exception?.Message);
            });
        }

        private void FeatureClick()
        {
            var result = MessageDialog.ShowMessage(
                "请选择要执行的操作", "请选择操作", MessageKind.Info, DialogAction.OKCancel,
                "退出", "跳小红书", null);
            // Only a true result from the dialog navigates to the Dashboard. Any other result does
            // nothing.
            if (result)
            {
                _regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(nameof(BrareRia.Views.Dashboard));
            }
        }

        private void ShowCanvasBoard()
        {
            try
            {
                string title = SilverUtil.Configuration.DrareriaEnvironment.Combine("画布透明选框");
                (double areaX, double areaY) = GetCenterPosition(1000, 700);

                // A fresh Guid in "N" format (32 hex digits, no hyphens) is generated on every
                // call, and the window uses the same 1000×700 size that is centred below.
                var win = new BrowserWindow(
                    Guid.NewGuid().ToString("N"), title, IntPtr.Zero,
                    areaX, areaY, 1000, 700,
                    "blur", true, false, true, "Slight", true);

                win.Show();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Centres a w×h box over the main window and clamps it to non-negative coordinates. For
        /// example, a main window at (200,100) sized 1400×900 with a 1000×700 box gives (400,200).
        /// A main window at left 0 that is 800 wide gives 0+(800−1000)/2 = −100, which is clamped
        /// to 0. With no main window, the result falls back to (100,100).
        /// </summary>
        private static (double X, double Y) GetCenterPosition(double w, double h)
        {
            var main = Application.Current?.MainWindow;
            if (main == null) return (100, 100);
            double left = main.Left + (main.ActualWidth - w) / 2;
            double top = main.Top + (main.ActualHeight - h) / 2;
            return (Math.Max(0, left), Math.Max(0, top));
        }


        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (_isLoaded) return;
            _isLoaded = true;
            // The returned task is not awaited, so navigation completes before the banners arrive.
            // Banners then raises a change notification when the load finishes.
            LoadBannersAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

    }
}
