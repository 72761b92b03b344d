using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// Summary, RemarkText and UpdatedDisplay are held as given; nothing here derives them from
    /// Book.
    /// </summary>
    public class PriceBookEntry
    {
        public PriceBook Book { get; set; }
        public bool IsLastRow { get; set; }
        public Material Material { get; set; }
        public string MaterialName { get; set; }
        public Product Product { get; set; }
        public string ProductName { get; set; }
        public string RemarkText { get; set; }
        public string Summary { get; set; }
        public string UpdatedDisplay { get; set; }
    }
}
