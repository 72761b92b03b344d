/*
 * Holds small data shapes: a generic response envelope with code, success flag, payload and
 * message, a page's batch of mark Guids for thumbnail export, and a word with its location and
 * characters.
 */
using System.Collections.Generic;


namespace LordaFen.CdrUtils
{
    public class RootResponse<T>
    {
        public int Code { get; set; }
        public bool success { get; set; }
        public T Data { get; set; }
        public string Msg { get; set; }

    }

    public sealed class ThumbnailPageBatch
    {
        public int PageIndex { get; set; }
        public List<string> Guids { get; } = new List<string>();
    }


    public class WordInfo
    {
        public string Word { get; set; }
        public Location location { get; set; }
        public List<CharInfo> chars { get; set; }
    }




}
