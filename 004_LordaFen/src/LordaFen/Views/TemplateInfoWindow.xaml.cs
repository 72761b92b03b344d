using System.Windows;

namespace LordaFen.Views
{
    /// <summary>
    /// A prompt template's cover, effect picture and description; its DataContext is the template
    /// browser.
    /// </summary>
    public partial class TemplateInfoWindow : Window
    {
        public TemplateInfoWindow()
        {
            InitializeComponent();
        }
    }
}
