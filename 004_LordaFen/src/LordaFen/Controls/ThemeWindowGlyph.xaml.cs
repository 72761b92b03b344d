/*
 * Paints a small theme preview. Whenever PaletteName changes, the named palette is loaded as a
 * ResourceDictionary, and four of its brushes are copied onto FrameBorder, AccentBorder and
 * SwatchBorder. An empty name or a load exception stops before any brush is touched. A single
 * missing or non-brush key blanks only its own surface to transparent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LordaFen.Common;
using DrareriaShared.UI.Services;
using SilverUtil.Logging;

namespace LordaFen.Controls
{
    /// <summary>
    /// 主题窗口缩略图：按 <see cref="PaletteName"/> 加载调色板字典，
    /// 用其中的画刷为三枚 <see cref="Border"/> 着色（外框边线与背景、强调区、色样区）。
    /// 加载或取色失败时记录 <c>LocalLogger.Warn</c>。
    /// </summary>
    public partial class ThemeWindowGlyph : UserControl
    {
        public ThemeWindowGlyph()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// The default is null, and the callback runs only when the value actually changes, so a
        /// glyph whose PaletteName is never set keeps the brushes from its XAML.
        /// </summary>
        public static readonly DependencyProperty PaletteNameProperty =
            DependencyProperty.Register(nameof(PaletteName), typeof(string), typeof(ThemeWindowGlyph),
                new PropertyMetadata(null, OnPaletteNameChanged));

        /// <summary>调色板名称。</summary>
        public string PaletteName
        {
            get { return (string)this.GetValue(PaletteNameProperty); }
            set { this.SetValue(PaletteNameProperty, value); }
        }
        private static void OnPaletteNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ThemeWindowGlyph)d).ApplyPalette(e.NewValue as string);
        }

        /// <summary>
        /// 经 <c>ThemeManager.LoadPalette</c> 加载调色板字典，取画刷赋给三枚 <see cref="Border"/>。
        /// <paramref name="paletteName"/> 为空或加载失败时记录 <c>LocalLogger.Warn</c> 并保持外观不变。
        /// </summary>
        private void ApplyPalette(string paletteName)
        {
            if (string.IsNullOrEmpty(paletteName))
            {
                LocalLogger.Warn("ThemeWindowGlyph", "ApplyPalette skipped cause=\'paletteName\' is null or empty.", string.Empty, 0);
                return;
            }
            ResourceDictionary dict;
            // Any exception from the loader is caught here. A failed load leaves the previous
            // colours in place and does not propagate to the hosting view.
            try { dict = ThemeManager.LoadPalette(paletteName); }
            catch (Exception ex)
            {
                LocalLogger.Warn("ThemeWindowGlyph",
                    string.Concat("ApplyPalette load failed palette=\'", paletteName, "\' error=\'", ex.Message), string.Empty, 0);
                return;
            }
            // Each key is read on its own, so one missing key blanks only its own surface while
            // the others still take the palette's colours.
            this.FrameBorder.BorderBrush = ReadTopBrush(dict, "ToggleTrackOffBorderBrushTheme", paletteName);
            this.FrameBorder.Background = ReadTopBrush(dict, "SvBackgroundTheme", paletteName);
            this.AccentBorder.Background = ReadTopBrush(dict, "SvSurfaceTheme", paletteName);
            this.SwatchBorder.Background = ReadTopBrush(dict, "TextSecondaryBrushTheme", paletteName);
        }

        /// <summary>从字典顶层读取 Brush 键；缺失时记录 <c>LocalLogger.Warn</c> 并回退
        /// <c>Brushes.Transparent</c>。</summary>
        private static Brush ReadTopBrush(ResourceDictionary dict, string key, string paletteName)
        {
            // A key that exists but holds something other than a Brush, such as a Color, yields
            // null through the as-cast and is treated like a missing key.
            Brush brush = dict.Contains(key) ? dict[key] as Brush : null;
            if (brush == null)
            {
                LocalLogger.Warn("ThemeWindowGlyph",
                    string.Concat("ReadTopBrush fallback palette=\'", paletteName, "\' key=\'", key, "\' fallback=Brushes.Transparent."), string.Empty, 0);
            }
            return brush ?? Brushes.Transparent;
        }

    }
}
