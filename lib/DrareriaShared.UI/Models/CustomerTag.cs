using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class CustomerTag
    {
        public string Color { get; set; }
        /// <summary>Offered in the tag picker; a tag is active unless told otherwise, as the store's replies read it.</summary>
        public bool IsActive { get; set; } = true;
        public bool IsSpecial { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public int SortOrder { get; set; }
        public string TagId { get; set; }
    

        public int DisplayOrder => SortOrder;
}
}
