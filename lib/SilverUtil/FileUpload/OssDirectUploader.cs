using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SilverUtil.FileUpload
{
    /// <summary>
    /// Puts a file straight into the object storage over HTTP, signed with the temporary
    /// credential (header "Authorization: OSS id:signature", HMAC-SHA1 over the verb, type, date,
    /// the security token and the object's path).
    /// </summary>
    public sealed class OssDirectUploader : IOssObjectPutter
    {
        /// <summary>
        /// Progress is reported after each read, so at most every 64 KiB.
        /// </summary>
        private const int ChunkSize = 64 * 1024;

        public async Task PutAsync(OssCredential credential, string localFilePath, string mimeType, IProgress<long> bytesProgress)
        {
            if (credential == null) throw new ArgumentNullException("credential");
            if (string.IsNullOrEmpty(credential.bucket) || string.IsNullOrEmpty(credential.endpoint) || string.IsNullOrEmpty(credential.objectKey))
            {
                throw new InvalidOperationException("storage credential lacks bucket, endpoint or object key");
            }
            string contentType = string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType;
            // Leading slashes are removed so that the signed resource and the URL both read
            // /bucket/key, not /bucket//key.
            string objectKey = credential.objectKey.TrimStart('/');
            // The "r" format is RFC 1123. This exact text is signed, and it is also what is sent
            // as the Date header.
            string date = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);

            StringBuilder toSign = new StringBuilder();
            // The order is verb, an empty Content-MD5, Content-Type and Date, each ended by '\n'.
            // Any change makes the signature differ.
            toSign.Append("PUT\n\n").Append(contentType).Append('\n').Append(date).Append('\n');
            if (!string.IsNullOrEmpty(credential.securityToken))
            {
                // The token is signed only when it is present, matching the header added below.
                toSign.Append("x-oss-security-token:").Append(credential.securityToken).Append('\n');
            }
            // The resource is signed with the unescaped key, while BuildUrl escapes it.
            toSign.Append('/').Append(credential.bucket).Append('/').Append(objectKey);
            string signature;
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(credential.accessKeySecret ?? string.Empty)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign.ToString())));
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BuildUrl(credential, objectKey));
            request.Method = "PUT";
            request.ContentType = contentType;
            // Parsed back from the signed text, so the header equals the signed date to the
            // second.
            request.Date = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            request.Headers["Authorization"] = "OSS " + credential.accessKeyId + ":" + signature;
            if (!string.IsNullOrEmpty(credential.securityToken))
            {
                request.Headers["x-oss-security-token"] = credential.securityToken;
            }

            using (FileStream file = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // HttpWebRequest expects exactly this many bytes; a file that changes size during
                // the upload makes the write fail.
                request.ContentLength = file.Length;
                using (Stream body = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    byte[] buffer = new byte[ChunkSize];
                    long sent = 0;
                    int read;
                    while ((read = await file.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await body.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        sent += read;
                        if (bytesProgress != null) bytesProgress.Report(sent);
                    }
                }
            }
            try
            {
                // Only success matters; the response body is not read.
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // A non-success status arrives as a WebException. Its status and body go into the
                // message. Failures without a response propagate unchanged.
                HttpWebResponse failed = (HttpWebResponse)ex.Response;
                string detail;
                using (StreamReader reader = new StreamReader(failed.GetResponseStream()))
                {
                    detail = reader.ReadToEnd();
                }
                throw new InvalidOperationException("storage refused the upload: " + (int)failed.StatusCode + " " + detail, ex);
            }
        }

        /// <summary>https://bucket.endpoint/key, or endpoint/bucket/key when the endpoint is a URL.</summary>
        private static string BuildUrl(OssCredential credential, string objectKey)
        {
            // Each segment is escaped on its own so that the '/' separators stay literal. For
            // example, "a b/c" becomes "a%20b/c".
            string key = string.Join("/", Array.ConvertAll(objectKey.Split('/'), Uri.EscapeDataString));
            string endpoint = credential.endpoint.Trim().TrimEnd('/');
            if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // A full URL endpoint gets path style, with the bucket as the first segment.
                return endpoint + "/" + credential.bucket + "/" + key;
            }
            // A bare host gets virtual-hosted style, with the bucket as a subdomain over https.
            return "https://" + credential.bucket + "." + endpoint + "/" + key;
        }
    }
}
