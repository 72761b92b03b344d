/*
 * Opens a browser from a request and closes one by window id.
 */
using LordaFen.Bridge;

namespace LordaFen.Services;

public interface IBrowserService
{
    WebPageOpenResult OpenBrowser(WebPageOpenRequest request);

    bool CloseBrowser(string browserWindowId);
}
