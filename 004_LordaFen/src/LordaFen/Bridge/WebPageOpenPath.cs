/*
 * Three ways to open a web page: internal browser, system browser, or none.
 */
namespace LordaFen.Bridge;

public enum WebPageOpenPath
{
    InternalBrowser,
    SystemBrowser,
    None
}
