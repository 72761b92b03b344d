/*
 * Navigation commands: SelroNex pages, stores, orders and invitations, an order detail by number,
 * window wake-up and three tool windows.
 */
namespace LordaFen.Services;

public interface IDrareriaNavigation
{
    void NavigateToSelroNex();

    void NavigateToSelroNexStores();

    void NavigateToSelroNexOrders();

    void OpenSelroNexInvitations();

    void NavigateToOrderDetail(string orderNo);

    void WakeUpWindow();

    void OpenCanvasBoard();

    void OpenCdrConvert();

    void OpenThumbnailRepair();
}
