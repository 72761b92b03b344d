using BrareRia.ViewModels;
using BrareRia.Views;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The home page's part of the composition: its view model, the home page of the menu
    /// (MainViewModel.MenuBars[0]) and its buttons that the plug-in's navigation reuses.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        partial void ComposeHome()
        {
            IndexViewModel indexViewModel = new IndexViewModel(regionManager, banners);
            RegionManager.RegisterForNavigation(ResourceStrings.Get(-1226060736), () => new IndexView { DataContext = indexViewModel });
            openCanvasBoard = () => indexViewModel.OpenCanvasBoardCommand.Execute();
            openCdrConvert = () => indexViewModel.OpenCdrConvertCommand.Execute();
            showAboutPage = () => indexViewModel.NavigateToAboutCommand.Execute();
        }
    }
}
