using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrareRia.SelroNex.ViewModels;
using BrareRia.SelroNex.Views;
using Dialogs;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Regions;
using SilverUtil.Configuration;

namespace BrareRia
{
    /// <summary>
    /// The store window's part of the composition: the store page of the menu (MainViewModel.MenuBars[2]),
    /// the navigation actions into it and to an order, and the new-order dialog that the store
    /// service opens (FailoverSelroNexService's design-submit override).
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        private SelroNexWindowViewModel store;

        partial void ComposeSelroNexWindow()
        {
            // The customer-record client and the store calls send the signed-in user's token, to
            // the same back end ("api/crm/..." on DrareriaApiBaseUrl).
            LocalShopClient.Default.TokenProvider = () => session.AccessToken;
            LocalShopClient.Default.BaseUrl = DrareriaEnvironment.Combine("api");
            ((FailoverSelroNexService)selroNex).SetDesignSubmitOverride(ShowNewOrderDialog);
            store = new SelroNexWindowViewModel(selroNex, session, loginRequests);
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226049049), () => new SelroNexMainView { DataContext = store });
            navigateToSelroNex = () => ShowStorePage(null);
            navigateToSelroNexStores = () => ShowStorePage("stores");
            navigateToSelroNexOrders = () => ShowStorePage("orderlist");
            navigateToOrderDetail = orderNo =>
            {
                WakeUpWindow();
                new OrderDetailDialog(selroNex, orderNo).ShowOwned(mainView);
            };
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
        /// The new-order dialog: empty, an order to edit, or the lines of a design sent from the
        /// toolbox (added to its order when it names one). Gives the saved order, or null when
        /// the dialog is cancelled.
        /// </summary>
        private async Task<OrderModel> ShowNewOrderDialog(object owner, OrderModel order, DesignSubmitData design)
        {
            var dialog = new NewOrderDialog(selroNex) { Owner = owner as Window ?? mainView };
            if (order == null && !string.IsNullOrEmpty(design?.OrderNo))
            {
                order = await selroNex.GetOrderDetailAsync(design.OrderNo);
            }

            if (order != null)
            {
                dialog.LoadOrder(order);
            }

            if (design?.Lines != null && design.Lines.Count > 0)
            {
                // The lines keep the marks of the designs they came from.
                List<string> markGuids = design.Lines.Select(line => line.MarkGuid).ToList();
                if (order != null)
                {
                    dialog.AddDesignLines(design.Lines);
                    dialog.ApplyMarkGuidsFromEnd(markGuids);
                }
                else
                {
                    dialog.LoadDesignLines(design.Lines);
                    dialog.ApplyMarkGuids(markGuids);
                }
            }

            return dialog.ShowDialog() == true ? dialog.GetCurrentOrder() : null;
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
