using System.Windows.Controls;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Controls
{
    /// <summary>The order list grid; a row's menu can also be opened from a button in the row.</summary>
    public class OrderGrid : SelroNexDataGrid
    {
        public void ShowRowMenuAt(OrderModel order, Button button)
        {
            if (order == null) return;
            SelectedItem = order;
            ShowRowMenu(order, button);
        }
    }
}
