/*
 * Runs the sign-in services against a local HTTP listener that stands in for the web back end. A
 * static reply delegate answers each request from its path and JSON body, and each test sets that
 * delegate before calling the services. Static setup starts the listener and sets
 * DRARERIA_API_BASE_URL before any test body runs. The constructor and Dispose clear the stored
 * tokens, so no test sees a sign-in left by another.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using BrareRia.Services;
using LordaFen.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.BrareRia
{
	// One class, so the tests that share the token file and the back end run one after another; it
	// points DRARERIA_API_BASE_URL at its own back end, so it runs alone. The back end is started once
	// and kept: the program keeps the URLs it builds from the base URL.
	[CollectionDefinition(nameof(SessionLoginTests), DisableParallelization = true)]
	[Collection(nameof(SessionLoginTests))]
	public class SessionLoginTests : IDisposable
	{
		/// <summary>
		/// Kept static so the restore test can stop and restart the same listener to make the back
		/// end unreachable.
		/// </summary>
		private static HttpListener backEnd;
		/// <summary>
		/// StartBackEnd assigns backEnd and sets the environment variable during static
		/// initialization, which runs before any test creates a service.
		/// </summary>
		private static readonly string BaseUrl = StartBackEnd();
		/// <summary>
		/// Set by each test and read by Answer on every request; Dispose sets it back to null.
		/// </summary>
		private static Func<string, JObject, string> reply;

		public SessionLoginTests()
		{
			new TokenStore().ClearTokens();
		}

		public void Dispose()
		{
			reply = null;
			new TokenStore().ClearTokens();
		}

		[Fact]
		public void TokenStore_KeepsTheSignInForTheNextStartAndClearsIt()
		{
			DateTimeOffset expires = DateTimeOffset.UtcNow.AddHours(1);
			new TokenStore().SaveTokens(new AuthTokenSnapshot { AccessToken = "a1", RefreshToken = "r1", DeviceId = "d1", ExpiresAtUtc = expires });

			AuthTokenSnapshot loaded = new TokenStore().LoadTokens();
			Assert.Equal(new[] { "a1", "r1", "d1" }, new[] { loaded.AccessToken, loaded.RefreshToken, loaded.DeviceId });
			Assert.Equal(expires, loaded.ExpiresAtUtc);
			// With a device id already stored, GetOrCreateDeviceId returns that id instead of
			// making a new one.
			Assert.Equal("d1", new TokenStore().GetOrCreateDeviceId());

			new TokenStore().ClearTokens();
			Assert.Null(new TokenStore().LoadTokens().AccessToken);
			// After clearing there is no stored id, so one is created; the second call must return
			// the same value.
			string deviceId = new TokenStore().GetOrCreateDeviceId();
			Assert.Equal(deviceId, new TokenStore().GetOrCreateDeviceId());
		}

		/// <summary>
		/// 60 minutes with no token, or a token with no expiry, is refused; 4 minutes left is
		/// refused and 6 minutes is accepted, which brackets the five-minute margin.
		/// </summary>
		[Theory]
		[InlineData(null, 60, false)]
		[InlineData("a1", null, false)]
		[InlineData("a1", 4, false)]
		[InlineData("a1", 6, true)]
		public void StoredToken_IsReusedOnlyWithMoreThanFiveMinutesLeft(string accessToken, int? minutesLeft, bool valid)
		{
			DateTimeOffset now = DateTimeOffset.UtcNow;
			AuthTokenSnapshot snapshot = new AuthTokenSnapshot { AccessToken = accessToken, ExpiresAtUtc = minutesLeft.HasValue ? now.AddMinutes(minutesLeft.Value) : (DateTimeOffset?)null };
			// The same now builds the expiry and is passed in, so clock movement cannot shift the
			// boundary.
			Assert.Equal(valid, AuthSessionManager.IsTokenValid(snapshot, now));
		}

		[Fact]
		public async Task SessionRestore_RenewsAnExpiredTokenAndARefusedRenewalSignsOut()
		{
			JObject refreshBody = null;
			// The renewal accepts only refresh token r1, sent under Guid, and answers a2/r2. Any
			// other value gets Rc 20001, which the manager treats as a refusal.
			reply = (path, body) =>
			{
				if (path.EndsWith("OAuthLoginInt"))
				{
					refreshBody = body;
					return body.Value<string>("Guid") == "r1"
						? "{\"Rc\":10000,\"Response\":{\"AccessToken\":\"a2\",\"Guid\":\"r2\",\"ExpiresIn\":3600}}"
						: "{\"Rc\":20001}";
				}
				return ProfileReply("u1", "Ann");
			};
			// The stored token expired one minute ago, so the first read must renew it.
			new TokenStore().SaveTokens(new AuthTokenSnapshot { AccessToken = "a1", RefreshToken = "r1", DeviceId = "d1", ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1) });
			UserSessionService session = new UserSessionService();
			AuthSessionManager manager = new AuthSessionManager(session);

			// The back end cannot be reached: the renewal fails, the stored sign-in stays.
			backEnd.Stop();
			Assert.Null(await manager.ReadTextAsync("test"));
			Assert.Equal("r1", new TokenStore().LoadTokens().RefreshToken);
			backEnd.Start();
			// After the restart, Answer is attached to the listener again.
			LocalServer.Serve(backEnd, Answer);

			Assert.Equal("a2", await manager.ReadTextAsync("test"));
			Assert.Equal("d1", refreshBody.Value<string>("DeviceId"));
			AuthTokenSnapshot stored = new TokenStore().LoadTokens();
			Assert.Equal(new[] { "a2", "r2", "d1" }, new[] { stored.AccessToken, stored.RefreshToken, stored.DeviceId });
			Assert.True(session.HasActiveSession);
			Assert.Equal("Ann", session.GetCredentials().Nickname);
			// A second renewal would send r2 and be refused with null, so getting a2 shows the
			// renewed token, valid for an hour, was reused.
			Assert.Equal("a2", await manager.ReadTextAsync("test"));

			// Expiry now and refresh token gone force a renewal that is refused, which ends the
			// session and clears the stored refresh token.
			stored.ExpiresAtUtc = DateTimeOffset.UtcNow;
			stored.RefreshToken = "gone";
			new TokenStore().SaveTokens(stored);
			Assert.Null(await manager.ReadTextAsync("test"));
			Assert.False(session.HasActiveSession);
			Assert.Null(new TokenStore().LoadTokens().RefreshToken);

			new TokenStore().SaveTokens(new AuthTokenSnapshot { AccessToken = "a3", RefreshToken = "r1", ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1) });
			// Null although a valid token is now stored: after the sign-out, this manager does not
			// take up tokens saved later.
			Assert.Null(await manager.ReadTextAsync("test"));
		}

		[Fact]
		public async Task QrLogin_CreatesPollsAndSignsInWithTheConfirmedCode()
		{
			JObject consumeBody = null;
			// The status reply builds the login code from the QrId it is sent, so only the created
			// id q1 leads to code-q1, the one code that consume accepts.
			reply = (path, body) =>
			{
				if (path.EndsWith("qr/create"))
				{
					return "{\"Rc\":10000,\"Response\":{\"QrId\":\"q1\",\"QrContent\":\"scan-me\",\"ExpiresIn\":120}}";
				}
				if (path.EndsWith("qr/status"))
				{
					return "{\"Rc\":10000,\"Response\":{\"Status\":\"confirmed\",\"LoginCode\":\"code-" + body.Value<string>("QrId") + "\"}}";
				}
				if (path.EndsWith("qr/consume"))
				{
					consumeBody = body;
					return body.Value<string>("LoginCode") == "code-q1"
						? "{\"Rc\":10000,\"Response\":{\"AccessToken\":\"qa\",\"RefreshToken\":\"qr\",\"ExpiresIn\":3600,\"DeviceId\":\"dev9\"}}"
						: "{\"Rc\":10000,\"Response\":{}}";
				}
				return ProfileReply("u7", "Bo");
			};
			UserSessionService session = new UserSessionService();
			QrLoginService qrLogin = new QrLoginService(new Messages(BaseUrl), session);

			QrLoginCreateResult created = await qrLogin.CreateQrLoginAsync();
			Assert.Equal(new object[] { "q1", "scan-me", 120 }, new object[] { created.QrId, created.QrContent, created.ExpiresInSeconds });
			QrLoginStatusResult status = await qrLogin.GetQrLoginStatusAsync(created.QrId);
			Assert.Equal("confirmed", status.Status);

			// The stale code gets an empty Response, which yields no success and no session.
			QrLoginConsumeResultData refused = await qrLogin.ConsumeQrLoginAsync(new QrLoginConsumeRequest { LoginCode = "stale", DeviceId = "dev1" });
			Assert.False(refused.Success);
			Assert.False(session.HasActiveSession);

			QrLoginConsumeResultData result = await qrLogin.ConsumeQrLoginAsync(new QrLoginConsumeRequest { LoginCode = status.LoginCode, DeviceId = "dev1", PersistLogin = true });
			Assert.True(result.Success);
			// The request carries dev1, yet the stored device id is dev9, taken from the consume
			// reply.
			Assert.Equal("dev1", consumeBody.Value<string>("DeviceId"));
			Assert.True(session.HasActiveSession);
			Assert.Equal("qa", session.AccessToken);
			Assert.Equal("u7", session.CreateSnapshot().UserUid);
			AuthTokenSnapshot stored = new TokenStore().LoadTokens();
			Assert.Equal(new[] { "qa", "qr", "dev9" }, new[] { stored.AccessToken, stored.RefreshToken, stored.DeviceId });
		}

		// The user-info reply, under the keys the program reads it with.
		private static string ProfileReply(string uid, string nickname)
		{
			// The keys come from ResourceStrings, so they match the keys the program reads.
			JObject user = new JObject
			{
				[ResourceStrings.Get(-1226065977)] = uid,
				[ResourceStrings.Get(-1226177770)] = nickname
			};
			return new JObject { [ResourceStrings.Get(-1226151058)] = new JObject { [ResourceStrings.Get(-1226065961)] = user } }.ToString();
		}

		// The web back end on this machine; every program URL built from DrareriaEnvironment points here.
		private static string StartBackEnd()
		{
			backEnd = LocalServer.Start(string.Empty, out string url);
			Environment.SetEnvironmentVariable("DRARERIA_API_BASE_URL", url);
			LocalServer.Serve(backEnd, Answer);
			return url;
		}

		private static string Answer(HttpListenerRequest request)
		{
			// An empty body becomes an empty JObject, so reply can call Value on it without a null
			// check.
			string text = new StreamReader(request.InputStream).ReadToEnd();
			// Only the path is passed on, and each reply picks its endpoint by the path's ending.
			return reply(request.Url.AbsolutePath, string.IsNullOrEmpty(text) ? new JObject() : JObject.Parse(text));
		}
	}
}
