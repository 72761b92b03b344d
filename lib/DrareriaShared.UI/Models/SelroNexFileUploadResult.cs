using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DrareriaShared.UI.Models
{
    public class SelroNexFileUploadResult
    {
        public string FileKey { get; set; }
        public string OriginalName { get; set; }
        /// <summary>
        /// SizeBytes is a long, so sizes past 2 GB fit.
        /// </summary>
        public long SizeBytes { get; set; }
        public string StoragePath { get; set; }
    }
}
