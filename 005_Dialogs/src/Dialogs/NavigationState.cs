/*
 * Holds two region name constants and a static, writable navigation journal field that starts as
 * null.
 */
using Prism.Regions;

namespace Dialogs
{
    internal sealed class NavigationState
    {
        public static readonly string PrimaryRegionKey = "PrimaryRegion";
        public static readonly string SecondaryRegionKey = "SecondaryRegion";
        public static IRegionNavigationJournal navigationJournal = null;
    }
}
