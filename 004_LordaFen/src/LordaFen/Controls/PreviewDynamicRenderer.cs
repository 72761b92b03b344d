using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;

namespace LordaFen.Controls
{
    /// <summary>
    /// Live stroke renderer of <see cref="MaskInkCanvas"/>: draws the stroke being painted with
    /// the canvas' drawing attributes plus a hairline edge. The ink canvas sits under the zoom
    /// transform, so the edge is drawn 1/scale wide to stay one screen pixel at every zoom.
    /// </summary>
    public class PreviewDynamicRenderer : DynamicRenderer
    {
        private double scaleFactor = 1d;

        public void SetScaleFactor(double scale)
        {
            this.scaleFactor = scale > 0d ? scale : 1d;
        }

        protected override void OnDraw(DrawingContext drawingContext, StylusPointCollection stylusPoints, Geometry geometry, Brush fillBrush)
        {
            base.OnDraw(drawingContext, stylusPoints, geometry, fillBrush);
            Pen edge = new Pen(fillBrush, 1d / this.scaleFactor);
            edge.Freeze();
            drawingContext.DrawGeometry(null, edge, geometry);
        }
    }
}
