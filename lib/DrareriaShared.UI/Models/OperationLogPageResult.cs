using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One page of log entries. TotalCount is set separately and can exceed Items.Count.
    /// </summary>
    public class OperationLogPageResult
    {
        public List<OperationLogEntry> Items { get; set; } = new List<OperationLogEntry>();
        public int TotalCount { get; set; }
    }
}
