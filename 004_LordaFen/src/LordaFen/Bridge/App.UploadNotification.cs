/*
 * Models an HTTP upload progress or result notification that Newtonsoft.Json maps by explicit
 * property names. The EventArgs wrapper refuses a null notification.
 */
using System;
using Newtonsoft.Json;

namespace LordaFen.Bridge
{
    public sealed class HttpUploadNotification
    {
        [JsonProperty("EventName")]
        public string EventName { get; set; }

        [JsonProperty("UploadId")]
        public string UploadId { get; set; }

        /// <summary>
        /// Lets JSON that uses the "upload_id" key fill UploadId too. The property has no getter,
        /// so it is never written back out. A blank value does not overwrite. If both keys appear,
        /// the one read later wins.
        /// </summary>
        [JsonProperty("upload_id")]
        private string LegacyUploadId
        {
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                    UploadId = value;
            }
        }

        [JsonProperty("Url")]
        public string Url { get; set; }

        [JsonProperty("FilePath")]
        public string FilePath { get; set; }

        [JsonProperty("BytesSent")]
        public long BytesSent { get; set; }

        /// <summary>
        /// TotalBytes and ProgressPercentage stay null when they are absent from the JSON.
        /// BytesSent defaults to 0 instead.
        /// </summary>
        [JsonProperty("TotalBytes")]
        public long? TotalBytes { get; set; }

        [JsonProperty("ProgressPercentage")]
        public double? ProgressPercentage { get; set; }

        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("StatusCode")]
        public int? StatusCode { get; set; }

        [JsonProperty("Timestamp")]
        public DateTimeOffset Timestamp { get; set; }
    }

    public sealed class HttpUploadNotificationEventArgs : EventArgs
    {
        public HttpUploadNotificationEventArgs(HttpUploadNotification notification)
        {
            // Throws ArgumentNullException for a null notification.
            Notification = notification ?? throw new ArgumentNullException(nameof(notification));
        }

        public HttpUploadNotification Notification { get; }
    }
}
