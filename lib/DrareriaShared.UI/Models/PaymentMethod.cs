using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PaymentMethod
    {
        public string Color { get; set; }
        /// <summary>
        /// A plain stored flag, unlike PaymentModel, whose activity is derived from voiding.
        /// </summary>
        public bool IsActive { get; set; }
        public string MethodId { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public int SortOrder { get; set; }
    }
}
