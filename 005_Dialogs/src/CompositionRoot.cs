using System;
using System.Configuration;
using System.Windows;
using BrareRia.ViewModels;
using BrareRia.Views;
using Dialogs;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The one place that creates the program's services and view models and joins them. The parts of
    /// the store module (CompositionRoot.SelroNex.cs), of the host features (CompositionRoot.Host.cs)
    /// and of the toolbox services handed to the plug-in (CompositionRoot.Toolbox.cs) fill their fields
    /// in the partial methods below.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        /// <summary>appSettings key of the port of the local push listener; 0 or none leaves it off.</summary>
        internal const string PushPortSetting = "BrareRiaPushPort";

        private readonly ChangeNotifier loginRequests = new ChangeNotifier();
        private readonly IRegionManager regionManager = new RegionManager();
        private UserSessionService session;
        private AuthSessionManager authSession;
        private DrareriaHttpClient http;
        private QrLoginService qrLogin;
        private BannerService banners;
        private SessionProvider sessionProvider;
        private MainViewModel mainViewModel;
        private IndexViewModel indexViewModel;
        private MainView mainView;

        // Set by the store module's part: open its window on a page, its invitations, an order.
        private Action navigateToSelroNex;
        private Action navigateToSelroNexStores;
        private Action navigateToSelroNexOrders;
        private Action openSelroNexInvitations;
        private Action<string> navigateToOrderDetail;

        // Set by the host features' part.
        private Action openThumbnailRepair;

        public void Start(Application app)
        {
            session = new UserSessionService(loginRequests);
            authSession = new AuthSessionManager(session);
            http = new DrareriaHttpClient(session, authSession);
            qrLogin = new QrLoginService(new Messages(), session);
            sessionProvider = new SessionProvider(session);
            session.SessionChanged += (sender, e) => sessionProvider.fse();
            authSession.RefreshInBackground();

            ComposeHost();
            ComposeSelroNex();
            banners = new BannerService(http);
            indexViewModel = new IndexViewModel(regionManager, banners);
            ComposeToolbox();

            RegisterPages();
            mainViewModel = new MainViewModel(regionManager, session, loginRequests, qrLogin);
            mainView = new MainView { DataContext = mainViewModel };
            app.MainWindow = mainView;
            mainView.Show();
            mainViewModel.NavigateCommand.Execute(mainViewModel.MenuBars[0]);

            new LocalHttpServer(ReadPushPort(), sessionProvider, pid => processRegistry.FindInstance(pid)?.CdrService).Start();
        }

        partial void ComposeHost();

        partial void ComposeSelroNex();

        partial void ComposeToolbox();

        /// <summary>
        /// The menu's pages in the order of MainViewModel.MenuBars (home, CDR tools, store, settings),
        /// and the user page of the user card. The pages navigated to by type name (Dashboard,
        /// Settings, ChildPage) need no entry.
        /// </summary>
        private void RegisterPages()
        {
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226060736), () => new IndexView { DataContext = indexViewModel });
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

        private static int ReadPushPort()
        {
            int port;
            return int.TryParse(ConfigurationManager.AppSettings[PushPortSetting], out port) ? port : 0;
        }
    }
}
