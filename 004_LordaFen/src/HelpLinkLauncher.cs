/*
 * Opens the help web page, passing a URL and a window title taken from the shared string table.
 */
using LordaFen.Bridge;
using LordaFen.Services;

internal static class HelpLinkLauncher
{
    public static void OpenHelpPage()
    {
        WebPageOpener.Open(new WebPageOpenRequest
        {
            Url = StringTable.bgg(-533147018),
            Title = StringTable.bgg(-533147066)
        });
    }
}
