using System;
using System.Collections.Generic;
using SilverUtil.Configuration;

namespace SilverUtil.FileUpload
{
    /// <summary>Addresses and conventions of the file-record API.</summary>
    public static class FileRecordApi
    {
        /// <summary>The envelope code of a successful call ({code, msg, data}).</summary>
        public const int SuccessCode = 10000;

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".webp", "image/webp" }, { ".svg", "image/svg+xml" }, { ".tif", "image/tiff" },
            { ".tiff", "image/tiff" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
            { ".json", "application/json" }, { ".txt", "text/plain" }, { ".dxf", "application/dxf" },
            { ".cdr", "application/vnd.corel-draw" }
        };

        /// <summary>Asks for a record and a storage credential for a new file.</summary>
        public static string CreateUrl
        {
            get { return DrareriaEnvironment.Combine("api/file-records/create"); }
        }

        /// <summary>Marks a record's upload as finished and returns its URL.</summary>
        public static string CompleteUrl
        {
            get { return DrareriaEnvironment.Combine("api/file-records/complete"); }
        }

        /// <summary>The MIME type of an extension (with or without the dot); octet-stream when unknown.</summary>
        public static string GuessMimeType(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return "application/octet-stream";
            }
            string key = extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
            string mime;
            return MimeTypes.TryGetValue(key, out mime) ? mime : "application/octet-stream";
        }
    }
}
