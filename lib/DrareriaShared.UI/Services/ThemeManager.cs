using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// The suite's theme: dark, or light in one of the <see cref="CoraPalette"/> families. The
    /// brushes of the current theme live in one dictionary merged into the application's
    /// resources, so views that use them as DynamicResource follow each change.
    /// </summary>
    public static class ThemeManager
    {
        private static ResourceDictionary _active;

        public static event EventHandler ThemeChanged;

        public static DrareriaTheme Current { get; private set; } = DrareriaTheme.Light;

        public static CoraPalette Family { get; private set; } = CoraPalette.Teal;

        /// <summary>"dark", or the light family's name in lower case ("teal", "iris", ...).</summary>
        public static string CurrentName => Current == DrareriaTheme.Dark ? "dark" : Family.ToString().ToLowerInvariant();

        public static void Apply(DrareriaTheme theme)
        {
            Current = theme;
            Install(LoadPalette(CurrentName));
        }

        /// <summary>Switches to the light theme in the given family.</summary>
        public static void SetFamily(CoraPalette family)
        {
            Family = family;
            Apply(DrareriaTheme.Light);
        }

        /// <summary>The brush under the key in the application's resources, else in the current theme, else transparent.</summary>
        public static Brush Res(string key)
        {
            if (string.IsNullOrEmpty(key)) return Brushes.Transparent;
            var brush = Application.Current?.TryFindResource(key) as Brush;
            if (brush != null) return brush;
            var dict = _active ?? LoadPalette(CurrentName);
            return dict.Contains(key) ? dict[key] as Brush ?? Brushes.Transparent : Brushes.Transparent;
        }

        /// <summary>The brushes of a theme by name: "dark" or a palette family. An unknown name throws.</summary>
        public static ResourceDictionary LoadPalette(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            bool dark = string.Equals(name, "dark", StringComparison.OrdinalIgnoreCase);
            CoraPalette family = CoraPalette.Teal;
            if (!dark && !Enum.TryParse(name, true, out family)) throw new ArgumentException("unknown palette: " + name, nameof(name));
            Color accent = dark ? Rgb(0x4C, 0xC2, 0xB0) : Accents[family];
            Color back = dark ? Rgb(0x1F, 0x22, 0x26) : Rgb(0xFA, 0xFA, 0xFA);
            Color surface = dark ? Rgb(0x2A, 0x2E, 0x33) : Rgb(0xFF, 0xFF, 0xFF);
            Color text = dark ? Rgb(0xEC, 0xEE, 0xF0) : Rgb(0x1F, 0x23, 0x28);
            Color textSecondary = dark ? Rgb(0xA8, 0xAF, 0xB7) : Rgb(0x5C, 0x64, 0x6E);
            Color hint = dark ? Rgb(0x7A, 0x82, 0x8B) : Rgb(0x9A, 0xA1, 0xA9);
            Color border = dark ? Rgb(0x44, 0x4A, 0x51) : Rgb(0xD5, 0xD9, 0xDE);
            Color hover = dark ? Rgb(0x33, 0x38, 0x3E) : Rgb(0xF0, 0xF2, 0xF4);
            var dict = new ResourceDictionary();
            void Add(string key, Color color) => dict[key] = Freeze(new SolidColorBrush(color));
            Add("App.BrushAccent", accent);
            Add("App.BrushAccentFaint", Color.FromArgb(0x33, accent.R, accent.G, accent.B));
            Add("App.BrushBackdrop", Color.FromArgb(0x99, 0, 0, 0));
            Add("App.BrushControlBg", surface);
            Add("AccentColor", accent);
            Add("PrimaryHueMidBrush", accent);
            Add("WindowBackground", back);
            Add("SvBackgroundTheme", back);
            Add("SvSurfaceTheme", surface);
            Add("InputBackground", surface);
            Add("TextPrimary", text);
            Add("TextPrimaryBrush", text);
            Add("IconPrimaryBrush", text);
            Add("SidebarActionForegroundBrush", text);
            Add("TextSecondary", textSecondary);
            Add("TextSecondaryBrush", textSecondary);
            Add("TextSecondaryBrushTheme", textSecondary);
            Add("TextHintBrushTheme", hint);
            Add("TextBadgeBrush", Colors.White);
            Add("BadgeSurfaceBrush", accent);
            Add("ButtonBorderBrush", border);
            Add("ToggleTrackOffBorderBrushTheme", border);
            Add("RowHoverBrush", hover);
            Add("ReplaceActiveSelectionBackgroundBrush", Color.FromArgb(0x33, accent.R, accent.G, accent.B));
            Add("ReplaceActiveSelectionForegroundBrush", accent);
            Add("ValidationErrorBrush", Rgb(0xD3, 0x2F, 0x2F));
            Add("Toast.InfoBackground", dark ? Rgb(0x37, 0x47, 0x4F) : Rgb(0x45, 0x5A, 0x64));
            Add("Toast.ErrorBackground", Rgb(0xC6, 0x28, 0x28));
            Add("VoucherPostedStateBrush", Rgb(0x2E, 0x7D, 0x32));
            return dict;
        }

        private static readonly Dictionary<CoraPalette, Color> Accents = new Dictionary<CoraPalette, Color>
        {
            { CoraPalette.Teal, Rgb(0x00, 0x96, 0x88) },
            { CoraPalette.Iris, Rgb(0x5C, 0x6B, 0xC0) },
            { CoraPalette.Sand, Rgb(0xB0, 0x8D, 0x57) },
            { CoraPalette.Cherry, Rgb(0xC2, 0x18, 0x5B) },
            { CoraPalette.Peach, Rgb(0xF4, 0x81, 0x5E) }
        };

        private static void Install(ResourceDictionary dict)
        {
            var app = Application.Current;
            if (app != null)
            {
                if (_active != null) app.Resources.MergedDictionaries.Remove(_active);
                app.Resources.MergedDictionaries.Add(dict);
            }
            _active = dict;
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
