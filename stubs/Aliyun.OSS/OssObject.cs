// Stand-in for the Aliyun OSS SDK's OssObject: a downloaded object, whose Content streams the reply body.
using System;
using System.IO;
using System.Net;

namespace Aliyun.OSS
{
    public class OssObject : IDisposable
    {
        private readonly HttpWebResponse response;

        internal OssObject(HttpWebResponse response)
        {
            this.response = response;
            this.Content = response.GetResponseStream();
        }

        public Stream Content { get; }

        public void Dispose()
        {
            this.Content.Dispose();
            this.response.Dispose();
        }
    }
}
