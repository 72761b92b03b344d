// Stand-in for the Aliyun OSS SDK's OssClient, which no registry here serves: object upload and download
// over HTTP to the endpoint it is given, signed with the access key (OSS header signature, HMAC-SHA1).
// The bucket goes into the host name (bucket.endpoint), or into the path when the endpoint is an IP
// address or localhost.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Aliyun.OSS
{
    public class OssClient
    {
        private readonly Uri endpoint;
        private readonly string accessKeyId;
        private readonly string accessKeySecret;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new ArgumentException("The endpoint is empty.", nameof(endpoint));
            }
            this.endpoint = new Uri(endpoint.Contains("://") ? endpoint : "http://" + endpoint);
            this.accessKeyId = accessKeyId;
            this.accessKeySecret = accessKeySecret;
        }

        /// <summary>The region of the endpoint. The header signature used here does not include it.</summary>
        public string Region { get; private set; }

        public void SetRegion(string region)
        {
            this.Region = region;
        }

        /// <summary>Uploads the file as the object's content.</summary>
        public PutObjectResult PutObject(string bucketName, string key, string fileToUpload)
        {
            using (FileStream content = File.OpenRead(fileToUpload))
            {
                HttpWebRequest request = this.CreateRequest("PUT", bucketName, key, "application/octet-stream");
                request.ContentLength = content.Length;
                using (Stream body = request.GetRequestStream())
                {
                    content.CopyTo(body);
                }
                using (HttpWebResponse response = Send(request))
                {
                    return new PutObjectResult(response.Headers["ETag"]);
                }
            }
        }

        /// <summary>Starts the download; the caller reads the object's Content and disposes it.</summary>
        public OssObject GetObject(string bucketName, string key)
        {
            HttpWebRequest request = this.CreateRequest("GET", bucketName, key, string.Empty);
            return new OssObject(Send(request));
        }

        private HttpWebRequest CreateRequest(string method, string bucketName, string key, string contentType)
        {
            string path = string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
            bool pathStyle = this.endpoint.HostNameType == UriHostNameType.IPv4 || this.endpoint.HostNameType == UriHostNameType.IPv6
                || this.endpoint.IsLoopback;
            string host = pathStyle ? this.endpoint.Authority : bucketName + "." + this.endpoint.Authority;
            string url = this.endpoint.Scheme + "://" + host + "/" + (pathStyle ? Uri.EscapeDataString(bucketName) + "/" : string.Empty) + path;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            DateTime now = DateTime.UtcNow;
            request.Date = now;
            if (contentType.Length > 0)
            {
                request.ContentType = contentType;
            }
            string stringToSign = method + "\n\n" + contentType + "\n" + now.ToString("r", CultureInfo.InvariantCulture) + "\n/" + bucketName + "/" + key;
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(this.accessKeySecret ?? string.Empty)))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                request.Headers[HttpRequestHeader.Authorization] = "OSS " + this.accessKeyId + ":" + signature;
            }
            return request;
        }

        // A reply other than 2xx becomes an OssException with the code and message of the service's error body.
        private static HttpWebResponse Send(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    string code = null;
                    string message = null;
                    try
                    {
                        XElement error = XDocument.Parse(body).Root;
                        code = (string)error?.Element("Code");
                        message = (string)error?.Element("Message");
                    }
                    catch (System.Xml.XmlException)
                    {
                    }
                    throw new OssException(code, message ?? (int)response.StatusCode + " " + response.StatusDescription, (int)response.StatusCode, ex);
                }
            }
        }
    }
}
