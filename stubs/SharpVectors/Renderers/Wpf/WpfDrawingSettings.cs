// Stand-in for SharpVectors' WpfDrawingSettings: the options handed to the reader. The callers use the
// defaults, so it holds none.
namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
    }
}
