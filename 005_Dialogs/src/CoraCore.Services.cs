/*
 * Implements IDrareriaNavigation by forwarding each call to a delegate supplied at construction.
 * Each of the nine delegates is stored once, and every interface method only invokes its own
 * delegate. A null delegate turns that navigation call into a no-op instead of an exception, so
 * callers may leave actions they don't support unset.
 */
using System;
using LordaFen.Services;

internal sealed class NavigationActions : IDrareriaNavigation
{
    private readonly Action _navigateToSelroNex;
    private readonly Action _navigateToSelroNexStores;
    private readonly Action _navigateToSelroNexOrders;
    private readonly Action _openSelroNexInvitations;
    private readonly Action<string> _navigateToOrderDetail;
    private readonly Action _wakeUpWindow;
    private readonly Action _openCanvasBoard;
    private readonly Action _openCdrConvert;
    private readonly Action _openThumbnailRepair;

    /// <summary>
    /// Eight of the nine parameters share the type Action, so the compiler cannot catch two swapped
    /// arguments; argument position alone decides which method fires which delegate.
    /// </summary>
    public NavigationActions(
        Action navigateToSelroNex,
        Action navigateToSelroNexStores,
        Action navigateToSelroNexOrders,
        Action openSelroNexInvitations,
        Action<string> navigateToOrderDetail,
        Action wakeUpWindow,
        Action openCanvasBoard,
        Action openCdrConvert,
        Action openThumbnailRepair)
    {
        _navigateToSelroNex = navigateToSelroNex;
        _navigateToSelroNexStores = navigateToSelroNexStores;
        _navigateToSelroNexOrders = navigateToSelroNexOrders;
        _openSelroNexInvitations = openSelroNexInvitations;
        _navigateToOrderDetail = navigateToOrderDetail;
        _wakeUpWindow = wakeUpWindow;
        _openCanvasBoard = openCanvasBoard;
        _openCdrConvert = openCdrConvert;
        _openThumbnailRepair = openThumbnailRepair;
    }

    public void NavigateToSelroNex()
    {
        _navigateToSelroNex?.Invoke();
    }

    public void NavigateToSelroNexStores()
    {
        _navigateToSelroNexStores?.Invoke();
    }

    public void NavigateToSelroNexOrders()
    {
        _navigateToSelroNexOrders?.Invoke();
    }

    public void OpenSelroNexInvitations()
    {
        _openSelroNexInvitations?.Invoke();
    }

    public void NavigateToOrderDetail(string orderId)
    {
        // The order ID is passed on unchanged, null included, with no checks here.
        _navigateToOrderDetail?.Invoke(orderId);
    }

    public void WakeUpWindow()
    {
        _wakeUpWindow?.Invoke();
    }

    public void OpenCanvasBoard()
    {
        _openCanvasBoard?.Invoke();
    }

    public void OpenCdrConvert()
    {
        _openCdrConvert?.Invoke();
    }

    public void OpenThumbnailRepair()
    {
        _openThumbnailRepair?.Invoke();
    }
}
