using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class ShopSettings
    {
        public string Address { get; set; }
        public string AvatarUrl { get; set; }
        public string BloodType { get; set; }
        public string BusinessHours { get; set; }
        public string ContactPhone { get; set; }
        public string RhType { get; set; }
        public string ShopCode { get; set; }
        public string ShopName { get; set; }
        /// <summary>
        /// Templates starts as an empty list; the string properties start null.
        /// </summary>
        public List<ProductTemplate> Templates { get; set; } = new List<ProductTemplate>();
    }
}
