using System.Windows;
using Prism.Regions;
using Dialogs;

namespace BrareRia.Views
{
    /// <summary>
    /// The shell window: the menu of MainViewModel.MenuBars, the primary and secondary regions, the
    /// user card and the toast area.
    /// </summary>
    public sealed partial class MainView : Window
    {
        private int ownerOccupancy;

        public MainView()
        {
            InitializeComponent();
            RegionManager.SetRegionName(primaryRegion, NavigationState.PrimaryRegionKey);
            RegionManager.SetRegionName(secondaryRegion, NavigationState.SecondaryRegionKey);
        }

        /// <summary>
        /// Dims the shell while a dialog it owns is open; calls nest with RestoreOwnerOccupancy.
        /// </summary>
        public void PrepareOwnerForDialog()
        {
            ownerOccupancy++;
            ownerMask.Visibility = Visibility.Visible;
        }

        public void RestoreOwnerOccupancy()
        {
            if (ownerOccupancy > 0)
            {
                ownerOccupancy--;
            }

            if (ownerOccupancy == 0)
            {
                ownerMask.Visibility = Visibility.Collapsed;
            }
        }
    }
}
