using System.Windows.Controls;
using System.Windows.Media;
using DrareriaShared.UI.Controls;

/// <summary>
/// The colours of a toast by its kind: a filled border and light text.
/// </summary>
internal static class ToastTone
{
    /// <summary>
    /// Only Success and Error come from a flag; Warning has no bool form.
    /// </summary>
    public static ToastKind FromIsError(bool isError) => isError ? ToastKind.Error : ToastKind.Success;

    public static void Apply(Border border, ToastKind kind)
    {
        // A null border or text block is skipped, not thrown on.
        if (border == null) return;
        Color color;
        switch (kind)
        {
            case ToastKind.Success: color = Color.FromRgb(0x2E, 0x7D, 0x32); break;
            case ToastKind.Warning: color = Color.FromRgb(0xEF, 0x6C, 0x00); break;
            case ToastKind.Error: color = Color.FromRgb(0xC6, 0x28, 0x28); break;
            // Any other kind gets a neutral grey fill.
            default: color = Color.FromRgb(0x42, 0x42, 0x42); break;
        }
        border.Background = new SolidColorBrush(color);
    }

    public static void ApplyText(TextBlock text, ToastKind kind)
    {
        if (text == null) return;
        // White for every kind, so the text reads on each fill.
        text.Foreground = Brushes.White;
    }
}
