using System.Windows;
using System.Windows.Controls;
using BrareRia.ViewModels;
using BrareRia.Views;
using Prism.Regions;

namespace BrareRia
{
    /// <summary>
    /// The home page's part of the composition: its view model, the home page of the menu
    /// (MainViewModel.MenuBars[0]), its buttons that the plug-in's navigation reuses, and the about
    /// page (the program and its version) that its About button opens beside the settings.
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
            ChildPageViewModel.RegisterPage(nameof(ChildPage), () => new TextBlock { Margin = new Thickness(16), Text = "BrareRia " + indexViewModel.AppVersion });
        }
    }
}
