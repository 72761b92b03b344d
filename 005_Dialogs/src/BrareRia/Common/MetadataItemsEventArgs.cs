using System;

namespace BrareRia.Common
{
    /// <summary>
    /// The settings sections one update changed, each once.
    /// </summary>
    internal sealed class MetadataItemsEventArgs : EventArgs
    {
        public MetadataItemsEventArgs(MetadataField[] fields)
        {
            Fields = fields;
        }

        public MetadataField[] Fields { get; }
    }
}
