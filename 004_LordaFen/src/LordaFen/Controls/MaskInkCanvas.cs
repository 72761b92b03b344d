/*
 * An InkCanvas that draws live strokes through a PreviewDynamicRenderer created in its
 * constructor. Callers can pass that renderer the current scale, reset it for a stylus device, or
 * detach and re-attach it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
namespace LordaFen.Controls
{
    public class MaskInkCanvas : InkCanvas
    {
        private readonly PreviewDynamicRenderer dynamicRendererPreview = null;
        
        public MaskInkCanvas()
        {
            this.dynamicRendererPreview = new PreviewDynamicRenderer();
            this.DynamicRenderer = this.dynamicRendererPreview;
        }
        public void UpdatePreviewScale(double currentScale)
        {
            if (this.dynamicRendererPreview != null) this.dynamicRendererPreview.SetScaleFactor(currentScale);
        }
        public void ResetDynamicRenderer(StylusDevice stylusDevice, StylusPointCollection stylusPoints)
        {
            if (this.DynamicRenderer == null || stylusDevice == null) return;
            this.DynamicRenderer.Reset(stylusDevice, stylusPoints);
        }
        public void RefreshDynamicRenderer()
        {
            DynamicRenderer renderer = this.DynamicRenderer;
            if (renderer == null) return;
            // Clearing the property first makes the next assignment a change of value, so the same
            // renderer is removed and added back rather than left as it was.
            this.DynamicRenderer = null;
            this.DynamicRenderer = renderer;
        }
    }
}
