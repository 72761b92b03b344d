using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// A drop-down list with a search box, opened under a button. Typing filters the entries by
    /// name; clicking one (or Enter) picks it and closes the list. The pickers of products and
    /// materials derive from it.
    /// </summary>
    public abstract class PickerPopup : ContentControl
    {
        private readonly Popup _popup;
        private readonly TextBox _search = new TextBox { Margin = new Thickness(6) };
        private readonly ListBox _list = new ListBox { MaxHeight = 320, BorderThickness = new Thickness(0) };
        private IList _items = new List<object>();

        protected PickerPopup()
        {
            var layout = new DockPanel { Width = 260 };
            DockPanel.SetDock(_search, Dock.Top);
            layout.Children.Add(_search);
            layout.Children.Add(_list);
            _popup = new Popup
            {
                StaysOpen = false,
                Placement = PlacementMode.Bottom,
                AllowsTransparency = false,
                Child = new Border { Child = layout, Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) }
            };
            Content = _popup;
            _list.DisplayMemberPath = "Name";
            _search.TextChanged += (s, e) => Filter();
            _list.MouseLeftButtonUp += (s, e) => Pick();
            _list.KeyDown += (s, e) => { if (e.Key == Key.Enter) Pick(); };
            _search.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { if (_list.SelectedItem == null && _list.Items.Count > 0) _list.SelectedIndex = 0; Pick(); }
                if (e.Key == Key.Down && _list.Items.Count > 0) { _list.SelectedIndex = 0; _list.Focus(); }
            };
        }

        /// <summary>Opens the list under the target, with an empty search.</summary>
        public void Open(UIElement target)
        {
            _popup.PlacementTarget = target ?? this;
            _search.Text = string.Empty;
            Filter();
            _popup.IsOpen = true;
            _search.Focus();
        }

        protected void SetItems(IEnumerable items)
        {
            _items = items?.Cast<object>().ToList() ?? new List<object>();
            Filter();
        }

        protected abstract string NameOf(object item);

        protected abstract void OnPicked(object item);

        private void Filter()
        {
            string text = _search.Text?.Trim() ?? string.Empty;
            _list.ItemsSource = _items.Cast<object>()
                .Where(i => text.Length == 0 || (NameOf(i) ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        private void Pick()
        {
            var item = _list.SelectedItem;
            if (item == null) return;
            _popup.IsOpen = false;
            OnPicked(item);
        }
    }
}
