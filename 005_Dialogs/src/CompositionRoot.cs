using System;
using System.Windows;
using BrareRia.ViewModels;
using BrareRia.Views;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Services;
using LordaFen.Services;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The one place that creates the program's services and view models and joins them. The parts of
    /// the host features (CompositionRoot.Host.cs), the store module (CompositionRoot.SelroNex.cs, and
    /// its window in CompositionRoot.SelroNexWindow.cs), the home page (CompositionRoot.Home.cs) and the plug-in (CompositionRoot.Toolbox.cs: the toolbox
    /// services, the toolbox and the local push listener) fill their fields in the partial methods below; a part
    /// still out of the build leaves its fields null.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        private readonly ChangeNotifier loginRequests = new ChangeNotifier();
        private readonly IRegionManager regionManager = new RegionManager();
        private UserSessionService session;
        private AuthSessionManager authSession;
        private DrareriaHttpClient http;
        private QrLoginService qrLogin;
        private BannerService banners;
        private SessionProvider sessionProvider;
        private MainViewModel mainViewModel;
        private MainView mainView;

        // The services handed to the plug-in, set by the host features' and the store module's parts.
        private ICdrService cdr;
        private IBrowserService browser;
        private IModuleService module;
        private ISelroNexService selroNex;
        private ISelroNexFileUploadService upload;
        private IDrareriaStateStore state;
        private IDrareriaSelroNexQueries selroNexQueries;
        private ICdrVersionConverter convert;
        private ICdrLicenseGate licenseGate;
        private ICdrTarget cdrTarget;

        // Set by the store window's part: open its window on a page, its invitations, an order.
        private Action navigateToSelroNex;
        private Action navigateToSelroNexStores;
        private Action navigateToSelroNexOrders;
        private Action openSelroNexInvitations;
        private Action<string> navigateToOrderDetail;

        // Set by the host features' part.
        private Action openThumbnailRepair;

        // Set by the home page's part: its buttons for the canvas board, CDR conversion and about.
        private Action openCanvasBoard;
        private Action openCdrConvert;
        private Action showAboutPage;

        public void Start(Application app)
        {
            session = new UserSessionService(loginRequests);
            authSession = new AuthSessionManager(session);
            http = new DrareriaHttpClient(session, authSession);
            qrLogin = new QrLoginService(new Messages(), session);
            sessionProvider = new SessionProvider(session);
            session.SessionChanged += (sender, e) => sessionProvider.BroadcastSessionState();

            ComposeHost();
            ComposeSelroNex();
            banners = new BannerService(http);
            ComposeHome();
            ComposeToolbox();

            RegisterPages();
            mainViewModel = new MainViewModel(regionManager, session, loginRequests, qrLogin);
            authSession.RefreshInBackground();
            mainView = new MainView { DataContext = mainViewModel };
            app.MainWindow = mainView;
            mainView.Show();
            mainViewModel.NavigateCommand.Execute(mainViewModel.MenuBars[0]);
            StartToolbox(app);
            StartPushListener();
        }

        partial void ComposeHost();

        partial void ComposeSelroNex();

        partial void ComposeHome();

        partial void ComposeToolbox();

        partial void StartToolbox(Application app);

        partial void StartPushListener();

        /// <summary>
        /// The menu's pages in the order of MainViewModel.MenuBars (home, CDR tools, store, settings;
        /// the home page's part and the store window's part register theirs), and the user page of the
        /// user card. The pages navigated to by type name (Dashboard,
        /// Settings, ChildPage) need no entry.
        /// </summary>
        private void RegisterPages()
        {
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226127799), () => new Dashboard());
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226067094), () => new Settings());
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226060657), () => new UserProfileView());
        }

        /// <summary>
        /// Shows the shell again, from the tray or minimised, and brings it to the front.
        /// </summary>
        private void WakeUpWindow()
        {
            mainView.Show();
            if (mainView.WindowState == WindowState.Minimized)
            {
                mainView.WindowState = WindowState.Normal;
            }

            mainView.Activate();
        }
    }
}
