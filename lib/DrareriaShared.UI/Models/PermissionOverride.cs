using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class PermissionOverride
    {
        public string Allowed { get; set; }
        public string Code { get; set; }
        public string GrantedNames { get; set; }
        /// <summary>
        /// IsGranted sits beside the string Allowed; nothing here keeps the two in step.
        /// </summary>
        public bool IsGranted { get; set; }
        public string Permission { get; set; }
        public string StaffId { get; set; }
    }
}
