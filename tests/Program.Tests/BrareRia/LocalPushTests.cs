using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Program.Tests.BrareRia
{
	// The shell's local listener (LocalHttpServer) on 127.0.0.1, started as the composition starts it. Its
	// /push/{op} route is not run here: 004's AttachBridge holds WPF fields, which Mono cannot load.
	public class LocalPushTests
	{
		[Fact]
		public void HealthPush_SignsTheSessionInAndOut()
		{
			UserSessionService session = new UserSessionService();
			int port = LocalServer.FreePort();
			new LocalHttpServer(port, new SessionProvider(session)).Start();

			Post(port, "{\"loggedIn\":true,\"token\":\"t1\",\"session\":{\"UserUid\":\"u1\",\"Nickname\":\"Ann\"}}");
			Assert.True(session.HasActiveSession);
			Assert.Equal("t1", session.AccessToken);
			Assert.Equal("Ann", session.GetCredentials().Nickname);

			Post(port, "{\"loggedIn\":false}");
			Assert.False(session.HasActiveSession);
		}

		// The listener starts on a pool thread, so the first requests may come before it listens; the
		// pool can be slow to start it while the other tests run.
		private static void Post(int port, string json)
		{
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/push/health");
					request.Method = "POST";
					byte[] body = Encoding.UTF8.GetBytes(json);
					using (Stream stream = request.GetRequestStream())
					{
						stream.Write(body, 0, body.Length);
					}
					request.GetResponse().Close();
					return;
				}
				catch (WebException) when (attempt < 300)
				{
					Thread.Sleep(100);
				}
			}
		}
	}
}
