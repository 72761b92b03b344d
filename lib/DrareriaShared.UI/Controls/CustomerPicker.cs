using System.Windows.Controls;

namespace DrareriaShared.UI.Controls
{
    /// <summary>A searchable drop-down of customers, shown by name; bind ItemsSource and SelectedItem.</summary>
    public class CustomerPicker : ComboBox
    {
        public CustomerPicker()
        {
            IsEditable = true;
            IsTextSearchEnabled = true;
            DisplayMemberPath = "Name";
        }
    }
}
