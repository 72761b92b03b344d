using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class StorePoints
    {
        public int PermPoints { get; set; }
        public int TempPoints { get; set; }
        /// <summary>
        /// TotalPoints is stored as given; it is not summed from the other two here.
        /// </summary>
        public int TotalPoints { get; set; }
    }
}
