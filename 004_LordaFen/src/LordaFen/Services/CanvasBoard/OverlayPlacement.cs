/*
 * Computes top-left positions for floating UI inside a host area from sizes and anchor bounds the
 * caller measures, keeping an Edge margin of 8 from the host sides. The panel sits beside the
 * anchor, the bar above or below it, and the home spot in the top-left corner. Each result is
 * returned as an OverlaySpot.
 */
using System;
using System.Globalization;

namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 宿主内浮层的摆位。纯数学，零 WPF 类型：宿主尺寸与锚点几何由调用方量出来，
/// 这里只回答「该放哪儿」。
/// </summary>
public static class OverlayPlacement
{
    /// <summary>浮层与锚点之间的间距。</summary>
    public const double Gap = 10;

    /// <summary>浮层与宿主边缘的最小边距。</summary>
    public const double Edge = 8;

    /// <summary>操作条与锚点之间的间距。</summary>
    public const double BarGap = 8;

    /// <summary>
    /// 面板优先放在锚点右侧；放不下就退到左侧；两侧都放不下就贴右缘。
    /// 纵向与锚点顶部对齐，并钳在宿主范围内。
    /// </summary>
    public static OverlaySpot PlacePanel(
        double hostW, double hostH,
        double anchorLeft, double anchorTop, double anchorRight, double anchorBottom,
        double panelW, double panelH)
    {
        double x;
        // Example with host width 800, anchor right 500 and panel width 200: 500+10+200=710 fits
        // within 792, so x=510. With anchor right 650 that fails; anchor left 400 then gives
        // 400−200−10=190 ≥ 8, so x=190.
        if (anchorRight + Gap + panelW <= hostW - Edge)
            x = anchorRight + Gap;
        else if (anchorLeft - panelW - Gap >= Edge)
            x = anchorLeft - panelW - Gap;
        else
            x = hostW - panelW - Edge;

        // The clamp runs after the side is chosen, so a panel wider than the host less both
        // margins ends at x=Edge instead of off the left side.
        if (x < Edge) x = Edge;
        if (x + panelW > hostW - Edge) x = Math.Max(Edge, hostW - panelW - Edge);

        var y = anchorTop;
        if (y + panelH > hostH - Edge)
            y = hostH - panelH - Edge;
        // The top floor is applied last, so a panel taller than the host keeps its top visible and
        // overflows at the bottom.
        if (y < Edge) y = Edge;

        return new OverlaySpot(x, y);
    }

    /// <summary>
    /// 操作条水平居中于锚点，优先放在锚点上方，上方放不下就放到下方。
    /// </summary>
    public static OverlaySpot PlaceBar(
        double hostW,
        double anchorLeft, double anchorTop, double anchorRight, double anchorBottom,
        double barW, double barH)
    {
        // Example: an anchor spanning 100–300 with a bar width of 120 centers at 200−60=140.
        var centerX = (anchorLeft + anchorRight) / 2 - barW / 2;
        var aboveY = anchorTop - barH - BarGap;
        var belowY = anchorBottom + BarGap;
        // The below position gets no vertical bounds check, since this method takes no host
        // height. Example: anchor top 30 and bar height 40 give 30−40−8=−18, which is under 8, so
        // y=anchorBottom+8.
        var y = aboveY >= Edge ? aboveY : belowY;

        var x = centerX;
        if (x + barW > hostW - Edge) x = hostW - barW - Edge;
        // The left clamp comes last, so a bar wider than the host pins to the left margin.
        if (x < Edge) x = Edge;

        return new OverlaySpot(x, y);
    }

    /// <summary>
    /// 放在宿主左上角，钉在宿主范围内即可。
    /// </summary>
    public static OverlaySpot PlaceAtHome(double hostW, double hostH, double w, double h)
    {
        // Starting at the margin, the clamp can only pull back to Edge, so the result is (8, 8)
        // for any size.
        return ClampToHost(hostW, hostH, Edge, Edge, w, h);
    }

    /// <summary>把浮层钳在宿主范围内。</summary>
    public static OverlaySpot ClampToHost(double hostW, double hostH, double x, double y, double w, double h)
    {
        // Math.Max keeps the pulled-back position at or past the margin, so an oversized overlay
        // aligns its top-left to the margin.
        if (x + w > hostW - Edge) x = Math.Max(Edge, hostW - w - Edge);
        if (y + h > hostH - Edge) y = Math.Max(Edge, hostH - h - Edge);
        if (x < Edge) x = Edge;
        if (y < Edge) y = Edge;
        return new OverlaySpot(x, y);
    }
}

/// <summary>浮层摆放的输出位置。</summary>
public struct OverlaySpot
{
    public double X;
    public double Y;

    public OverlaySpot(double x, double y)
    {
        X = x;
        Y = y;
    }

    /// <summary>
    /// Formats with one decimal in the invariant culture, for example (510.0, 42.0).
    /// </summary>
    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", X, Y);
}
