using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class QuoteSnapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The store the id was taken in; checked against the current store.
        /// </summary>
        public string StoreId { get; set; }
    }
}
