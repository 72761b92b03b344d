using System.Windows;

namespace BrareRia
{
    /// <summary>
    /// The program's start: the composition root creates the services and view models and shows the
    /// shell window.
    /// </summary>
    public partial class App : Application
    {
        private readonly CompositionRoot compositionRoot = new CompositionRoot();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            compositionRoot.Start(this);
        }
    }
}
