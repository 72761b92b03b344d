/*
 * Keeps the signed-in user's session in memory: an access token, a profile and avatar bytes, all
 * guarded by one lock. SignIn and CompleteQrLogin first save tokens through a TokenStore and
 * record the device id in AppSettings, then call RestoreSession, which stores the token with a
 * private copy of the profile. Readers also get copies, either a cloned profile or a
 * UserSessionSnapshot built under the lock. Each writer raises SessionChanged after the lock is
 * released, so handlers can read the session without blocking.
 */
using System;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using BrareRia.Common;
using BrareRia.Services;
using SilverUtil.Logging;

#nullable enable

internal sealed class UserSessionService : ISessionManager, IDrareriaSessionProvider
{
	/// <summary>
	/// Optional; when it is null, TryRequestLogin reports failure and does nothing.
	/// </summary>
	private readonly IEventSource? loginRequester;

	private readonly object syncRoot = new object();

	private string? accessToken;

	private UserProfile? profile;

	private byte[]? avatarBytes;

	public bool HasActiveSession
	{
		get
		{
			lock (this.syncRoot)
			{
				// A session counts as active only with a non-blank token and a profile, so a token
				// on its own, as SignIn first stores it, is not enough.
				if (!string.IsNullOrWhiteSpace(this.accessToken))
				{
					return this.profile != null;
				}
				return false;
			}
		}
	}

	public string? AccessToken
	{
		get
		{
			lock (this.syncRoot)
			{
				return this.accessToken;
			}
		}
	}

	public UserProfile? GetCredentials()
	{
		lock (this.syncRoot)
		{
			// Returns a copy so that callers cannot change the stored profile.
			return CloneProfile(this.profile);
		}
	}

	public event EventHandler? SessionChanged;

	public UserSessionService(IEventSource? loginRequester = null)
	{
		this.loginRequester = loginRequester;
	}

	public void RestoreSession(string accessToken, UserProfile? user)
	{
		lock (this.syncRoot)
		{
			this.accessToken = accessToken;
			this.profile = CloneProfile(user);
		}
		string text = user?.GetTitle() ?? ResourceStrings.fqv(-1226150758);
		string text2 = user?.Nickname ?? string.Empty;
		LocalLogger.Info(ResourceStrings.fqv(-1226074710), string.Format(ResourceStrings.fqv(-1226074385), text, text2, user?.GetRank()), string.Empty, 0);
		this.RaiseSessionChanged();
	}

	public void ClearSession()
	{
		// Read before clearing so the sign-out log entry is written only when a session existed;
		// the event is raised either way.
		bool hasActiveSession = HasActiveSession;
		lock (this.syncRoot)
		{
			this.accessToken = null;
			this.profile = null;
			this.avatarBytes = null;
		}
		if (hasActiveSession)
		{
			LocalLogger.Info(ResourceStrings.fqv(-1226074710), ResourceStrings.fqv(-1226074567), string.Empty, 0);
		}
		this.RaiseSessionChanged();
	}

	public void LoadSession(byte[]? imageBytes)
	{
		lock (this.syncRoot)
		{
			// The array is stored as given, not copied.
			this.avatarBytes = imageBytes;
		}
		this.RaiseSessionChanged();
	}

	public UserSessionSnapshot CreateSnapshot()
	{
		lock (this.syncRoot)
		{
			// IsLoggedIn looks only at the token, so it can be true while the profile fields stay
			// unset. DeviceId comes from AppSettings, where PersistTokens records it.
			UserSessionSnapshot userSessionSnapshot = new UserSessionSnapshot
			{
				IsLoggedIn = !string.IsNullOrWhiteSpace(this.accessToken),
				DeviceId = AppSettings.GetProductName(),
				GeneratedAt = DateTimeOffset.UtcNow
			};
			if (this.profile != null)
			{
				userSessionSnapshot.UserUid = this.profile.GetTitle();
				userSessionSnapshot.Nickname = this.profile.Nickname;
				userSessionSnapshot.Avatar = this.profile.Avatar;
				userSessionSnapshot.CanCheckIn = this.profile.IsVerified();
				userSessionSnapshot.LastLogin = this.profile.GetBio();
				userSessionSnapshot.Points = this.profile.Points;
				userSessionSnapshot.TempPoints = this.profile.TempPoints;
				userSessionSnapshot.Exp = this.profile.GetLevel();
				userSessionSnapshot.AccountLevel = this.profile.GetRank();
				userSessionSnapshot.NextLevelExp = this.profile.GetStreak();
				userSessionSnapshot.LoginFlag = this.profile.IsMuted();
				userSessionSnapshot.IsNewUser = this.profile.IsHidden();
			}
			// AvatarBase64 stays unset when the bytes are null or empty.
			if (this.avatarBytes != null && this.avatarBytes.Length != 0)
			{
				userSessionSnapshot.AvatarBase64 = Convert.ToBase64String(this.avatarBytes);
			}
			return userSessionSnapshot;
		}
	}

	public void CompleteQrLogin(QrLoginConsumeResult? result)
	{
		// A missing result or blank token is ignored, and no SessionChanged is raised.
		if (result == null || string.IsNullOrWhiteSpace(result.AccessToken))
		{
			return;
		}
		PersistTokens(new TokenStore(), result.AccessToken, result.RefreshToken, result.DeviceId, result.ExpiresInSeconds);
		// The persist-login setting is written only when the lifetime is positive, and it defaults
		// to true when the result leaves it unset.
		if (result.ExpiresInSeconds.HasValue && result.ExpiresInSeconds.Value > 0)
		{
			AppSettings.SetEnabled(result.PersistLogin ?? true);
		}
		// The current profile is kept, so a QR login refreshes the token without changing the user
		// shown.
		RestoreSession(result.AccessToken, this.profile);
	}

	public async Task<bool> SignIn(string accessToken, string? refreshToken, string? deviceId, int? expiresInSeconds, Func<string, Task<UserProfile?>>? fetchProfile)
	{
		if (string.IsNullOrWhiteSpace(accessToken))
		{
			LocalLogger.Info(ResourceStrings.fqv(-1226074710), ResourceStrings.fqv(-1226074807), string.Empty, 0);
			return false;
		}
		PersistTokens(new TokenStore(), accessToken, refreshToken, deviceId, expiresInSeconds);
		// The token is stored before the profile is fetched, so HasActiveSession stays false while
		// the fetch runs, and SessionChanged fires twice in all.
		RestoreSession(accessToken, null);
		UserProfile? fetched = null;
		if (fetchProfile != null)
		{
			try
			{
				fetched = await fetchProfile(accessToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// A failed fetch is logged as a warning and treated like a null profile, which
				// leaves a token-only session and a false return.
				LocalLogger.Warn(ResourceStrings.fqv(-1226074710), ResourceStrings.fqv(-1226074474) + ex.Message, string.Empty, 0);
			}
		}
		RestoreSession(accessToken, fetched);
		LocalLogger.Info(ResourceStrings.fqv(-1226074710), ResourceStrings.fqv(-1226074460) + (fetched != null ? fetched.GetTitle() : ResourceStrings.fqv(-1226074374)), string.Empty, 0);
		return fetched != null;
	}

	private static void PersistTokens(TokenStore store, string accessToken, string? refreshToken, string? deviceId, int? expiresInSeconds)
	{
		// When no device id is given, the store's existing or newly created one is used, and the
		// chosen id is also written to AppSettings.
		var snapshot = new AuthTokenSnapshot
		{
			AccessToken = accessToken,
			RefreshToken = refreshToken,
			DeviceId = (deviceId ?? store.GetOrCreateDeviceId()),
			ExpiresAtUtc = AuthTokenSnapshot.ComputeExpiresAtUtc(expiresInSeconds)
		};
		store.SaveTokens(snapshot);
		AppSettings.SetProductName(snapshot.DeviceId);
	}

	private static UserProfile? CloneProfile(UserProfile? source)
	{
		if (source == null)
		{
			return null;
		}
		// Copies, field by field, the same values that CreateSnapshot reads.
		UserProfile copy = new UserProfile();
		copy.SetTitle(source.GetTitle());
		copy.Nickname = source.Nickname;
		copy.Avatar = source.Avatar;
		copy.SetVerified(source.IsVerified());
		copy.SetBio(source.GetBio());
		copy.Points = source.Points;
		copy.TempPoints = source.TempPoints;
		copy.SetLevel(source.GetLevel());
		copy.SetRank(source.GetRank());
		copy.SetStreak(source.GetStreak());
		copy.SetMuted(source.IsMuted());
		copy.SetHidden(source.IsHidden());
		return copy;
	}

	public bool TryRequestLogin()
	{
		if (this.loginRequester == null)
		{
			return false;
		}
		// Any exception from Reset is swallowed and reported as false.
		try
		{
			this.loginRequester.Reset();
			return true;
		}
		catch
		{
			return false;
		}
	}

	private void RaiseSessionChanged()
	{
		// Handlers run on the calling thread, outside the lock.
		this.SessionChanged?.Invoke(this, EventArgs.Empty);
	}
}
