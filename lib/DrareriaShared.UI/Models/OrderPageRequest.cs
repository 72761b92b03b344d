using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class OrderPageRequest
    {
        /// <summary>
        /// Pages count from 1, the default. PageSize has no default and is 0 until set.
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        public string[] CustomerIds { get; set; }
        public int PageSize { get; set; }
    }
}
