using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Program.Tests
{
	// The tests' HTTP server on 127.0.0.1: a free port, a listener started on it, and a loop that answers
	// every request.
	internal static class LocalServer
	{
		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		// Listens on url: http://127.0.0.1:{a free port}/ followed by path.
		public static HttpListener Start(string path, out string url)
		{
			url = "http://127.0.0.1:" + FreePort() + "/" + path;
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			return listener;
		}

		// Answers each request on a background thread with the text reply gives, until the listener is
		// closed. A request whose reply fails is aborted: it fails its test, not the test host.
		public static void Serve(HttpListener listener, Func<HttpListenerRequest, string> reply)
		{
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext context = listener.GetContext();
						try
						{
							byte[] bytes = Encoding.UTF8.GetBytes(reply(context.Request));
							context.Response.OutputStream.Write(bytes, 0, bytes.Length);
							context.Response.Close();
						}
						catch (Exception)
						{
							context.Response.Abort();
						}
					}
				}
				catch (Exception) when (!listener.IsListening)
				{
				}
			}) { IsBackground = true }.Start();
		}
	}
}
