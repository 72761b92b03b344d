/*
 * Carries a tag-write outcome. On a reported failure TryParseTagWrite fills ErrorCode and Detail
 * and leaves Items empty. Items is a get-only list created with the object, so it is never null.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.CdrUtils
{
    public sealed class CdrTagWriteItem
    {
        public int Index { get; set; }
        public string Guid { get; set; }
        public long StaticId { get; set; }
        public string ShapeName { get; set; }
    }

    /// <summary>CDR_WriteTag response — success or structured failure.</summary>
    public sealed class CdrTagWriteResult
    {
        private readonly List<CdrTagWriteItem> _items = new List<CdrTagWriteItem>();

        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string Detail { get; set; }
        public List<CdrTagWriteItem> Items { get { return _items; } }
    }
}
