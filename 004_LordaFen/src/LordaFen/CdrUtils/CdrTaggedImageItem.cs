/*
 * Result for one exported tagged image: Guid, file path, Ok flag and error code.
 */
using System;

namespace LordaFen.CdrUtils
{
    public sealed class CdrTaggedImageItem
    {
        public string Guid { get; set; }
        public string FilePath { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; }
    }
}
