/*
 * Supplies an access token on demand. A stored token is reused while it has more than five minutes
 * left; otherwise it is renewed with the stored refresh token while holding the shared
 * AuthTokenClient.TokenLock semaphore. A successful renewal saves the new tokens, restores the
 * session with a profile and starts a detached avatar download; the profile comes from the session
 * manager or is fetched from the session endpoint. If renewal fails for lack of a refresh token or
 * because of an empty response, the session and token store are cleared, and a timestamp makes
 * calls in the next 30 seconds return null at once. RefreshInBackground starts a warmup that
 * either takes the same renewal path or, for a token with over ten minutes left, retries loading
 * the profile up to three times.
 */
using BrareRia.Common;
using BrareRia.Services;
using SilverUtil.Configuration;
using SilverUtil.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AuthSessionManager : ITextReader
{
    public AuthSessionManager(ISessionManager sessionManager)
    {
        this.sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        tokenStore = new TokenStore();
        tokenClient = new AuthTokenClient();
        httpClient = new HttpClient();
    }

    public async Task<string> ReadTextAsync(string source, bool forceRefresh = false)
    {
        // The debounce check runs before the semaphore is taken, so calls made soon after a
        // cleared session return null without waiting on a refresh in progress. Example: cleared
        // at 12:00:00, called at 12:00:12, which logs gap=18.000s.
        lock (validationTimeLock)
        {
            if (lastSessionValidationUtc.HasValue
                && DateTime.UtcNow - lastSessionValidationUtc.Value < SessionRequestCacheDuration)
            {
                TimeSpan remainingGap = SessionRequestCacheDuration - (DateTime.UtcNow - lastSessionValidationUtc.Value);
                Write($"resume validation debounced: gap={remainingGap.TotalSeconds:0.000}s");
                return null;
            }
        }
        await AuthTokenClient.TokenLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // An absent store becomes an empty snapshot, so the checks below need no null test and
            // fall through to the missing refresh token branch.
            AuthTokenSnapshot snapshot = tokenStore.LoadTokens() ?? new AuthTokenSnapshot();
            if (!forceRefresh && IsTokenValid(snapshot, DateTimeOffset.UtcNow))
            {
                Write("using local unexpired access token");
                return snapshot.AccessToken;
            }

            // A forced refresh is skipped when the token file was written under ten seconds ago,
            // which avoids renewing again right after another caller has just done so.
            if (forceRefresh && IsRecentlyRefreshed(snapshot))
            {
                Write("using recent token validation; skip background refresh");
                return snapshot.AccessToken;
            }

            string refreshToken = snapshot.RefreshToken;
            // The device id stored with the tokens is preferred; the store creates one only when
            // the snapshot has none.
            string deviceId = !string.IsNullOrWhiteSpace(snapshot.DeviceId)
                ? snapshot.DeviceId
                : tokenStore.GetOrCreateDeviceId();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                Write("no valid refresh token");
                // Clearing also sets the debounce timestamp, which blocks further attempts for 30
                // seconds.
                ClearSession();
                return null;
            }

            Write($"token refresh started: {source}");
            AuthTokenSnapshot refreshedSnapshot = await tokenClient.RequestTokenAsync(refreshToken, deviceId).ConfigureAwait(false);
            if (refreshedSnapshot == null || string.IsNullOrWhiteSpace(refreshedSnapshot.AccessToken))
            {
                Write("refresh failed, clear session");
                ClearSession();
                return null;
            }
            // The earlier device id is kept when the response omits one, so the saved snapshot
            // always carries a device id.
            if (string.IsNullOrWhiteSpace(refreshedSnapshot.DeviceId))
            {
                refreshedSnapshot.DeviceId = deviceId;
            }

            tokenStore.SaveTokens(refreshedSnapshot);
            AppSettings.SetProductName(refreshedSnapshot.DeviceId);

            // An existing profile is reused; a network fetch happens only when the session manager
            // has none. A failed fetch leaves the profile null, and the session is still restored
            // with the new token.
            UserProfile profile = sessionManager.GetCredentials();
            if (profile == null)
            {
                try
                {
                    profile = await FetchProfileAsync(refreshedSnapshot.AccessToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Write($"profile refresh failed: {ex.Message}");
                }
            }

            sessionManager.RestoreSession(refreshedSnapshot.AccessToken, profile);
            // The avatar download is not awaited. Its failures are swallowed inside
            // DownloadAvatarAsync, so they cannot fail the refresh.
            _ = DownloadAvatarAsync(profile?.Avatar);
            // Success lifts any debounce left by an earlier cleared session.
            lock (validationTimeLock)
            {
                lastSessionValidationUtc = null;
            }
            Write("token refresh success");
            return refreshedSnapshot.AccessToken;
        }
        catch (Exception ex)
        {
            Write($"token refresh failed: {ex.Message}");
            // The stored tokens are kept, so a later call can renew once the failure has passed.
            return null;
        }
        finally { AuthTokenClient.TokenLock.Release(); }
    }

    internal void RefreshInBackground()
    {
        // Not awaited. EnsureTokenFreshAsync catches its own exceptions, so nothing escapes the
        // detached task.
        Task.Run(() => EnsureTokenFreshAsync());
    }

    public void Reset()
    {
        Write("session reset requested");
        ClearSession();
    }

    private static readonly TimeSpan SessionRequestCacheDuration = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan recentRefreshWindow = TimeSpan.FromSeconds(10);
    private const int ProfileWarmupAttempts = 3;

    private bool IsRecentlyRefreshed(AuthTokenSnapshot snapshot)
    {
        return IsRecentlyRefreshed(snapshot, tokenStore.GetLastWriteUtc(), DateTime.UtcNow);
    }

    /// <summary>
    /// The token counts as valid only if it expires more than five minutes from now. Example: now
    /// 12:00 with expiry 12:04 gives 12:04 &gt; 12:05, which is false, so it is renewed.
    /// </summary>
    internal static bool IsTokenValid(AuthTokenSnapshot snapshot, DateTimeOffset utcNow)
    {
        if (string.IsNullOrWhiteSpace(snapshot?.AccessToken)) return false;
        if (!snapshot.ExpiresAtUtc.HasValue) return false;
        return snapshot.ExpiresAtUtc.Value > utcNow.AddMinutes(5);
    }

    /// <summary>
    /// The last validation time comes from the token store's last write. Example: written 12:00:00
    /// and checked 12:00:07 gives 7 s &lt; 10 s, which is true, provided an access token exists.
    /// </summary>
    internal static bool IsRecentlyRefreshed(
        AuthTokenSnapshot snapshot,
        DateTime? lastValidationUtc,
        DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(snapshot?.AccessToken))
        {
            return false;
        }
        return lastValidationUtc.HasValue
            && utcNow - lastValidationUtc.Value < recentRefreshWindow;
    }

    private void ClearSession()
    {
        sessionManager.ClearSession();
        tokenStore.ClearTokens();
        lock (validationTimeLock)
        {
            lastSessionValidationUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Returns null on a failing status, a timeout after 10 seconds, or any exception. Callers
    /// therefore see a missing profile rather than an error.
    /// </summary>
    private async Task<UserProfile> FetchProfileAsync(string accessToken)
    {
        try
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, authSessionApiUrl);
            // The same token is sent both in the Authorization header and in a custom header.
            request.Headers.Authorization = new AuthenticationHeaderValue("AuthScheme", accessToken);
            request.Headers.TryAddWithoutValidation("AccessTokenHeader", accessToken);
            using (CancellationTokenSource cancellation = new CancellationTokenSource(10000))
            using (HttpResponseMessage response = await httpClient.SendAsync(request, cancellation.Token).ConfigureAwait(false))
            {
                // The body is read before the status check, even though it is used only on
                // success.
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                return UserProfileParser.ParseProfile(content);
            }
        }
        catch
        {
            return null;
        }
    }

    private async Task DownloadAvatarAsync(string avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl))
        {
            return;
        }

        byte[] content = null;
        try
        {
            content = await httpClient.GetByteArrayAsync(avatarUrl).ConfigureAwait(false);
            sessionManager.LoadSession(content);
        }
        catch
        {
            // 头像下载或缓存失败不影响主登录流程。
        }
    }

    /// <summary>
    /// The background check uses a ten-minute margin, wider than the five in IsTokenValid. Example:
    /// with eight minutes left, ReadTextAsync is called but returns the stored token unchanged,
    /// because 8 &gt; 5.
    /// </summary>
    private async Task EnsureTokenFreshAsync()
    {
        try
        {
            AuthTokenSnapshot snapshot = tokenStore.LoadTokens();
            if (snapshot == null
                || string.IsNullOrWhiteSpace(snapshot.AccessToken)
                || string.IsNullOrWhiteSpace(snapshot.RefreshToken)
                || snapshot.ExpiresAtUtc == null
                || snapshot.ExpiresAtUtc.Value <= DateTimeOffset.UtcNow + TimeSpan.FromMinutes(10))
            {
                // When tokens are missing or near expiry, the call goes through ReadTextAsync, so
                // it shares the debounce and semaphore.
                string accessToken = await ReadTextAsync("startup-avatar-warmup", forceRefresh: false).ConfigureAwait(false);
                Write(accessToken != null ? "avatar warmup token ready" : "avatar warmup skipped: no access token");
            }
            else
            {
                Write("using local unexpired access token for background avatar warmup");
                await LoadProfileWithRetryAsync(snapshot.AccessToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Write($"avatar warmup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes up to three attempts with a five-second pause between them, so at most two pauses (10
    /// s) are added. The loop stops early once any profile is present.
    /// </summary>
    private async Task LoadProfileWithRetryAsync(string sessionKey)
    {
        for (int attempt = 1; attempt <= ProfileWarmupAttempts; attempt++)
        {
            try
            {
                if (sessionManager.GetCredentials() != null)
                {
                    Write("skip warmup profile request: profile already available");
                    return;
                }
                UserProfile profile = await FetchProfileAsync(sessionKey).ConfigureAwait(false);
                if (UserProfileParser.IsValidProfile(profile))
                {
                    // Another path may have authenticated the session during the fetch; in that
                    // case the warmup does not overwrite it.
                    if (!string.IsNullOrWhiteSpace(sessionManager.AccessToken))
                    {
                        Write("skip warmup profile apply: session already authenticated");
                        return;
                    }
                    sessionManager.RestoreSession(sessionKey, profile);
                    _ = DownloadAvatarAsync(profile.Avatar);
                    Write("background profile refresh completed: title=" + profile.GetTitle() + " nickname=" + profile.Nickname);
                    return;
                }
                Write(profile == null
                    ? $"warmup profile missing attempt={attempt}/{ProfileWarmupAttempts}"
                    : $"warmup profile incomplete attempt={attempt}/{ProfileWarmupAttempts}");
            }
            catch (Exception ex)
            {
                Write($"avatar warmup failed attempt={attempt}/{ProfileWarmupAttempts}: {ex.Message}");
            }

            if (attempt < ProfileWarmupAttempts)
            {
                try
                {
                    await Task.Delay(avatarWarmupTimeout).ConfigureAwait(false);
                }
                catch
                {
                    // If the delay throws, the remaining attempts are abandoned.
                    return;
                }
            }
        }
        Write("warmup profile unavailable after all attempts");
    }

    private static void Write(string message)
    {
        LocalLogger.Write(nameof(AuthSessionManager), message, LogLevel.Info);
    }

    private readonly ISessionManager sessionManager;
    private readonly TokenStore tokenStore;
    private readonly AuthTokenClient tokenClient;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Static, so the debounce time and its lock are shared by every instance, not per session
    /// manager.
    /// </summary>
    private static DateTime? lastSessionValidationUtc;
    private static readonly object validationTimeLock = new object();
    private static readonly TimeSpan avatarWarmupTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The endpoint URL is built once, when the type is initialized.
    /// </summary>
    private static readonly string authSessionApiUrl = DrareriaEnvironment.Combine("api/commerce/v1/cora/auth/session");
}
