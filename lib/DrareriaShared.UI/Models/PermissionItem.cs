using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionItem
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public bool Editable { get; set; }
        public bool IsProtection { get; set; }
        public string Name { get; set; }
    }
}
