using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// The design lines of one order, identified by its OrderNo, submitted together.
    /// </summary>
    public class DesignSubmitData
    {
        public List<DesignSubmitLine> Lines { get; set; } = new List<DesignSubmitLine>();
        public string OrderNo { get; set; }
    }
}
