using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrareRia.Cdr;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BrareRia
{
	// The shell's local listener (LocalHttpServer) on 127.0.0.1, started as the composition starts it. Its
	// /push/{op} route is not run here: 004's AttachBridge holds WPF fields, which Mono cannot load.
	public class LocalPushTests
	{
		private static readonly UserSessionService Session = new UserSessionService();
		private static readonly RecordingBridge Bridge = new RecordingBridge();
		private static readonly int Port = StartServer();

		private sealed class RecordingBridge : IJsonProcessor
		{
			public string Command;
			public JObject Payload;

			public bool TryProcess(string name, JObject input, out JObject result)
			{
				Command = name;
				Payload = input;
				result = JObject.Parse("{\"result\":\"2024\"}");
				return true;
			}
		}

		[Fact]
		public void HealthPush_SignsTheSessionInAndOut()
		{
			Post("/push/health", "{\"loggedIn\":true,\"token\":\"t1\",\"session\":{\"UserUid\":\"u1\",\"Nickname\":\"Ann\"}}");
			Assert.True(Session.HasActiveSession);
			Assert.Equal("t1", Session.AccessToken);
			Assert.Equal("Ann", Session.GetCredentials().Nickname);

			Post("/push/health", "{\"loggedIn\":false}");
			Assert.False(Session.HasActiveSession);
		}

		[Theory]
		[InlineData(42, true)]
		[InlineData(7, false)]
		public void Command_GoesToTheInstanceOfItsPid(int pid, bool known)
		{
			JObject reply = Post("/command/" + ResourceStrings.fqv(-1226112405), "{\"pid\":" + pid + "}");

			Assert.Equal(known, (bool)reply[ResourceStrings.fqv(-1226123354)]);
			if (known)
			{
				Assert.Equal("2024", (string)reply[ResourceStrings.fqv(-1226123296)]);
			}
		}

		private static int StartServer()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			CdrService cdr = new CdrService(Bridge, 42, new IntPtr(7));
			new LocalHttpServer(port, new SessionProvider(Session), pid => pid == 42 ? cdr : null).Start();
			return port;
		}

		// The listener starts on a pool thread, so the first requests may come before it listens.
		private static JObject Post(string path, string json)
		{
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
					request.Method = "POST";
					byte[] body = Encoding.UTF8.GetBytes(json);
					using (Stream stream = request.GetRequestStream())
					{
						stream.Write(body, 0, body.Length);
					}
					using (WebResponse response = request.GetResponse())
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						return JObject.Parse(reader.ReadToEnd());
					}
				}
				catch (WebException) when (attempt < 50)
				{
					Thread.Sleep(100);
				}
			}
		}
	}
}
