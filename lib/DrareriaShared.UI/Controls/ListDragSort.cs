using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// Reorders the rows of a list by dragging a grip in the row. The grip's mouse handlers call
    /// GripDown/GripMove/GripUp; the list's drag handlers call DragOver/DragLeave and, on drop,
    /// TryDrop, which gives the row's old index and the index it moves to.
    /// </summary>
    public static class ListDragSort
    {
        private const string Format = "DrareriaShared.UI.ListDragSort.Index";
        private static FrameworkElement _grip;
        private static Point _start;

        public static void GripDown(object sender, MouseButtonEventArgs e)
        {
            _grip = sender as FrameworkElement;
            _start = e.GetPosition(null);
        }

        public static void GripUp(object sender, MouseButtonEventArgs e)
        {
            _grip = null;
        }

        public static void GripMove(object sender, MouseEventArgs e)
        {
            if (_grip == null || !ReferenceEquals(sender, _grip) || e.LeftButton != MouseButtonState.Pressed) return;
            Vector moved = e.GetPosition(null) - _start;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var list = FindAncestor<ItemsControl>(_grip);
            int index = list == null ? -1 : list.Items.IndexOf(_grip.DataContext);
            var grip = _grip;
            _grip = null;
            if (index < 0) return;
            DragDrop.DoDragDrop(grip, new DataObject(Format, index), DragDropEffects.Move);
        }

        public static void DragOver(ItemsControl list, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(Format) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        public static void DragLeave(ItemsControl list, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>True when a row was dropped at another place; the indexes suit ObservableCollection.Move.</summary>
        public static bool TryDrop(ItemsControl list, DragEventArgs e, out int oldIndex, out int newIndex)
        {
            oldIndex = -1;
            newIndex = -1;
            if (list == null || !e.Data.GetDataPresent(Format)) return false;
            oldIndex = (int)e.Data.GetData(Format);
            int count = list.Items.Count;
            int insertion = count;
            for (int i = 0; i < count; i++)
            {
                if (!(list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement row)) continue;
                if (e.GetPosition(row).Y < row.ActualHeight / 2) { insertion = i; break; }
            }
            newIndex = ResolveTarget(oldIndex, insertion);
            e.Handled = true;
            return oldIndex >= 0 && oldIndex < count && newIndex >= 0 && newIndex < count && newIndex != oldIndex;
        }

        /// <summary>The index a row at <paramref name="from"/> ends up at when put in the slot before row <paramref name="insertionIndex"/>.</summary>
        public static int ResolveTarget(int from, int insertionIndex)
        {
            return insertionIndex > from ? insertionIndex - 1 : insertionIndex;
        }

        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T)) d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as T;
        }
    }
}
