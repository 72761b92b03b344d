using System.IO;
using System.Net;
using System.Text;

namespace SilverUtil.SivlerHttpUtil
{
    /// <summary>Blocking HTTP calls for callers off the UI thread.</summary>
    public static class HttpUtils
    {
        /// <summary>POSTs a JSON body and returns the response body; throws WebException on failure.</summary>
        public static string Post(string url, string json, int timeoutMs = 100000)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = timeoutMs;
            byte[] body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
