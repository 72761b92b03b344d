using System.Windows.Controls;

namespace Dialogs
{
    /// <summary>The material editor shown in the material dialog's host; its view model closes it.</summary>
    internal sealed partial class MaterialEditDialogView : UserControl
    {
        public MaterialEditDialogView()
        {
            InitializeComponent();
        }
    }
}
