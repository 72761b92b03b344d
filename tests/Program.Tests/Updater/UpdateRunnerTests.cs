using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SilverUtil.Exceptions;
using SilverUtil.Models;
using Xunit;

namespace Program.Tests.Updater
{
	public class UpdateRunnerTests
	{
		// RunUpdate's download step opens a WPF window, so the steps before it are run one by one.
		[Fact]
		public void GetVersionInfo_ReadsTheServersInstallerAndPluginFields()
		{
			string body = "{\"download_brareria_path\": \"http://h/a.exe\", \"v2\": {\"download_brareria_path\": \"http://h/b.exe\", \"cpg_download_url\": \"http://h/c.zip\", \"latest_cpg_version\": \"2.1.0\"}}";
			// The top level and v2 share the field name download_brareria_path, and each must be
			// read on its own.
			CRSystemVersionInfo info = (CRSystemVersionInfo)RunStep(200, body, "GetVersionInfo");

			Assert.Equal("http://h/a.exe", info.download_brareria_path);
			Assert.Equal("http://h/b.exe", info.v2.download_brareria_path);
			Assert.Equal("http://h/c.zip", info.v2.cpg_download_url);
			Assert.Equal("2.1.0", info.v2.latest_cpg_version);
		}

		[Theory]
		[InlineData(500, "")]
		[InlineData(200, "not json")]
		public void GetVersionInfo_FailsWithNetworkErrorWhenTheServerGivesNothingUsable(int status, string body)
		{
			// The step is called through reflection, so its exception arrives wrapped in
			// TargetInvocationException.
			TargetInvocationException ex = Assert.Throws<TargetInvocationException>(() => RunStep(status, body, "GetVersionInfo"));
			Assert.IsType<SilverNetWorkException>(ex.InnerException);
			Assert.Equal("Cant get CRSystemVersionInfo info, Please check out your Internet.", ex.InnerException.Message);
		}

		private static object RunStep(int status, string body, string step)
		{
			// The listener is disposed after each step, so the next test can start its own server.
			using (HttpListener listener = StartServer(status, body, out string url))
			{
				// VersionInfoUrl is static. Restoring it in finally stops a failing step from
				// leaving later tests pointed at this server.
				string previous = CRSystemVersionInfo.VersionInfoUrl;
				CRSystemVersionInfo.VersionInfoUrl = url;
				try
				{
					return typeof(UpdateRunner).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new UpdateRunner(), null);
				}
				finally
				{
					CRSystemVersionInfo.VersionInfoUrl = previous;
				}
			}
		}

		private static HttpListener StartServer(int status, string body, out string url)
		{
			HttpListener listener = LocalServer.Start("version/", out url);
			// The server answers exactly one request on a background task; any further request
			// from the step would get no reply.
			Task.Run(() =>
			{
				HttpListenerContext context = listener.GetContext();
				byte[] data = Encoding.UTF8.GetBytes(body);
				context.Response.StatusCode = status;
				context.Response.OutputStream.Write(data, 0, data.Length);
				context.Response.Close();
			});
			return listener;
		}
	}
}
