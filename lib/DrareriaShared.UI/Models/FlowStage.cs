using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One stage of an order flow, with its place given by Index.
    /// </summary>
    public class FlowStage
    {
        public bool Assignable { get; set; }
        public string Code { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public bool ReviewerEnabled { get; set; }
    }
}
