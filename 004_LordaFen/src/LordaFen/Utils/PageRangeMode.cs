/*
 * Page range modes: all pages, current page or custom.
 */
namespace LordaFen.Utils;

public enum PageRangeMode
{
    AllPages,
    CurrentPage,
    Custom
}
