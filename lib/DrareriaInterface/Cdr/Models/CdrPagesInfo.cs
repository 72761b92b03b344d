using System.Collections.Generic;

namespace DrareriaInterface.Cdr.Models
{
    /// <summary>The pages of the active document and which one is current.</summary>
    public class CdrPagesInfo
    {
        public int CurrentPage { get; set; }

        public List<CdrPageInfo> Pages { get; set; } = new List<CdrPageInfo>();
    }
}
