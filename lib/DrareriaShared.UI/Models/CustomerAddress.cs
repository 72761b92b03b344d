using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class CustomerAddress
    {
        public string Detail { get; set; }
        public string Door { get; set; }
        public bool IsDefault { get; set; }
        public bool IsPrimary { get; set; }
        public string Label { get; set; }
        public string PostalCode { get; set; }
        public string Street { get; set; }
    }
}
