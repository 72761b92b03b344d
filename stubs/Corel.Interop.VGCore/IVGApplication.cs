// Stand-in for CorelDRAW's interop interface IVGApplication: the host application as the plug-in sees it.
namespace Corel.Interop.VGCore
{
    public interface IVGApplication
    {
        Document ActiveDocument { get; }

        Layer ActiveLayer { get; }

        Window ActiveWindow { get; }

        ShapeRange ActiveSelectionRange { get; }

        AppWindow AppWindow { get; }

        int VersionMajor { get; }

        bool Optimization { get; set; }

        ShapeRange CreateShapeRange();

        Document OpenDocument(string fileName);
    }
}
