using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Controls
{
    /// <summary>
    /// One check box per permission tier of the catalogue, grouped. Codes in
    /// <see cref="ReadOnlyCodes"/>, and owner-only tiers for anyone but the owner, cannot be changed.
    /// </summary>
    public class PermissionChecklist : UserControl
    {
        private readonly StackPanel _panel = new StackPanel();
        private PermissionCatalog _catalog;
        private Dictionary<string, bool> _values = new Dictionary<string, bool>();
        private HashSet<string> _readOnlyCodes = new HashSet<string>();
        private bool _isOwner;

        public PermissionChecklist()
        {
            Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>Raised with the code and its new state when the user ticks or clears a box.</summary>
        public event Action<string, bool> ValueChanged;

        public PermissionCatalog Catalog
        {
            get => _catalog;
            set { _catalog = value; Rebuild(); }
        }

        public Dictionary<string, bool> Values
        {
            get => _values;
            set { _values = value ?? new Dictionary<string, bool>(); Rebuild(); }
        }

        public HashSet<string> ReadOnlyCodes
        {
            get => _readOnlyCodes;
            set { _readOnlyCodes = value ?? new HashSet<string>(); Rebuild(); }
        }

        public bool IsOwner
        {
            get => _isOwner;
            set { _isOwner = value; Rebuild(); }
        }

        public void SetValues(Dictionary<string, bool> values)
        {
            Values = values == null ? null : new Dictionary<string, bool>(values);
        }

        private void Rebuild()
        {
            _panel.Children.Clear();
            if (_catalog?.Groups == null) return;
            foreach (var group in _catalog.Groups)
            {
                _panel.Children.Add(new TextBlock { Text = group.Label ?? group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
                if (group.Tiers == null) continue;
                foreach (var tier in group.Tiers)
                {
                    string code = tier.Code;
                    var box = new CheckBox
                    {
                        Content = tier.Label ?? code,
                        IsChecked = code != null && _values.TryGetValue(code, out bool on) && on,
                        IsEnabled = !_readOnlyCodes.Contains(code ?? string.Empty) && (_isOwner || !tier.IsOwnerOnly),
                        Margin = new Thickness(12, 2, 0, 2)
                    };
                    box.Click += (s, e) =>
                    {
                        bool value = box.IsChecked == true;
                        _values[code] = value;
                        ValueChanged?.Invoke(code, value);
                    };
                    _panel.Children.Add(box);
                }
            }
        }
    }
}
