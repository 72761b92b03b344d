// Stand-in for CorelDRAW's interop class Application. CorelDRAW is not rebuilt: this is a plain in-memory
// application that holds the documents opened in it, each with a page, a layer, shapes and a selection,
// so that the plug-in's calls run. It draws nothing and reads no CorelDRAW file.
using System.Collections.Generic;
using System.IO;

namespace Corel.Interop.VGCore
{
    public class Application : IVGApplication
    {
        private readonly List<Document> documents = new List<Document>();

        /// <param name="versionMajor">the CorelDRAW version the host reports (for example 24)</param>
        public Application(int versionMajor)
        {
            this.VersionMajor = versionMajor;
            this.AppWindow = new AppWindow();
        }

        public Document ActiveDocument { get; private set; }

        public Layer ActiveLayer => this.ActiveDocument?.ActiveLayer;

        public Window ActiveWindow => this.ActiveDocument?.ActiveWindow;

        /// <summary>The shapes selected in the active document (empty without a document).</summary>
        public ShapeRange ActiveSelectionRange => new ShapeRange(this.ActiveDocument?.Selection ?? new List<Shape>());

        public AppWindow AppWindow { get; }

        public int VersionMajor { get; }

        /// <summary>While true, CorelDRAW skips redrawing; nothing is drawn here, so it is only kept.</summary>
        public bool Optimization { get; set; }

        public ShapeRange CreateShapeRange()
        {
            return new ShapeRange(new List<Shape>());
        }

        /// <summary>Opens the file as a new, empty document with one page and one layer, and makes it active.</summary>
        public Document OpenDocument(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The document file does not exist.", fileName);
            }
            Document document = new Document(Path.GetFileName(fileName));
            this.documents.Add(document);
            this.ActiveDocument = document;
            return document;
        }
    }
}
