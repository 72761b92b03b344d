using BrareRia.SelroNex.ViewModels;
using BrareRia.SelroNex.Views;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The store window's part of the composition: the store page of the menu (MainViewModel.MenuBars[2])
    /// and the navigation actions into it. Still open for the store module: navigateToOrderDetail.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        private SelroNexWindowViewModel store;

        partial void ComposeSelroNexWindow()
        {
            store = new SelroNexWindowViewModel(selroNex, session, loginRequests);
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226049049), () => new SelroNexMainView { DataContext = store });
            navigateToSelroNex = () => ShowStorePage(null);
            navigateToSelroNexStores = () => ShowStorePage("stores");
            navigateToSelroNexOrders = () => ShowStorePage("orderlist");
            openSelroNexInvitations = () =>
            {
                ShowStorePage(null);
                if (store.IsReady)
                {
                    store.OpenInvitationsCommand.Execute();
                    return;
                }

                mainViewModel.DeferUntilSelroNexReady(() => store.OpenInvitationsCommand.Execute());
            };
        }

        /// <summary>
        /// Brings the shell to the store page; a page key opens that page of the module, now or, while
        /// the module is still loading, as its pending route.
        /// </summary>
        private void ShowStorePage(string pageKey)
        {
            WakeUpWindow();
            SelroNexWindowViewModel.SetPendingRoute(pageKey);
            mainViewModel.NavigateCommand.Execute(mainViewModel.MenuBars[2]);
            if (pageKey != null && store.IsReady)
            {
                store.NavigateTo(pageKey);
            }
        }
    }
}
