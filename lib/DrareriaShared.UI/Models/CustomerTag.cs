using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class CustomerTag
    {
        public string Color { get; set; }
        public bool IsActive { get; set; }
        public bool IsSpecial { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public int SortOrder { get; set; }
        public string TagId { get; set; }
    

        public int DisplayOrder => SortOrder;
}
}
