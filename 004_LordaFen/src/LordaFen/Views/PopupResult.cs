/*
 * Popup choice: view detail or dismiss.
 */
namespace LordaFen.Views;

public enum PopupResult
{
    ViewDetail,
    Dismiss
}
