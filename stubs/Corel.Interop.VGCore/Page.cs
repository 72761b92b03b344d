// Stand-in for CorelDRAW's interop class Page: a page of a document, with its layer.
namespace Corel.Interop.VGCore
{
    public class Page
    {
        internal Page(Document document, string name)
        {
            this.Document = document;
            this.Name = name;
            this.ActiveLayer = new Layer(this, "Layer 1");
        }

        public string Name { get; }

        internal Document Document { get; }

        internal Layer ActiveLayer { get; }
    }
}
