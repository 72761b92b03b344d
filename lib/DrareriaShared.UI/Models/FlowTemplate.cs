using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// An order flow: its stages, in list order, under one template key.
    /// </summary>
    public class FlowTemplate
    {
        public List<FlowStage> Stages { get; set; } = new List<FlowStage>();
        public string TemplateKey { get; set; }
    }
}
