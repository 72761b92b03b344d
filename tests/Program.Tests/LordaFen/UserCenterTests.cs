using LordaFen.Bridge;
using LordaFen.Services.UserCenter;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class UserCenterTests
	{
		[Theory]
		[InlineData(true, 200, "{\"code\":10000,\"data\":{\"user\":{\"uid\":\"u1\"}}}", SessionVerdict.LoggedIn)]
		[InlineData(true, 200, "{\"code\":20001}", SessionVerdict.LoggedOut)]
		[InlineData(true, 200, "{\"code\":500}", SessionVerdict.Unknown)]
		[InlineData(true, 200, "not json", SessionVerdict.Unknown)]
		[InlineData(false, 401, null, SessionVerdict.LoggedOut)]
		[InlineData(false, 502, "{\"code\":502}", SessionVerdict.LoggedOut)]
		[InlineData(false, 502, "bad gateway", SessionVerdict.Unknown)]
		[InlineData(false, 0, null, SessionVerdict.Unknown)]
		public void SessionProbe_OnlyAClearRefusalLogsOut(bool success, int status, string body, SessionVerdict verdict)
		{
			// A failed request still logs out on 401 or on a JSON body carrying a refusal code. A
			// non-JSON body or no status stays unknown, so it never asks for a QR login.
			SessionProbeResult result = SessionProbe.FromResponse(new HttpProxyResponse { Success = success, StatusCode = status, Body = body });

			Assert.Equal(verdict, result.Verdict);
			Assert.Equal(verdict == SessionVerdict.LoggedOut, SessionProbe.ShouldRequestQr(result.Verdict));
			if (verdict == SessionVerdict.LoggedIn) Assert.Equal("u1", (string)result.UserInfo["uid"]);
		}
	}
}
