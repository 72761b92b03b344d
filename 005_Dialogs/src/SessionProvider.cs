using System;
using LordaFen.Bridge;

/// <summary>
/// Joins the session pushes of the local listener to the shell's session: a pushed sign-in is
/// restored into the session manager, a pushed sign-out clears it, and BroadcastSessionState announces the current
/// session to the registered browser sessions.
/// </summary>
internal sealed class SessionProvider
{
    private readonly ISessionManager sessionManager;

    public SessionProvider(ISessionManager sessionManager)
    {
        this.sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
    }

    /// <summary>
    /// Sends the current login state to every registered browser session.
    /// </summary>
    public void BroadcastSessionState()
    {
        ListenerPortRegistry.BroadcastState(sessionManager.HasActiveSession, string.Empty, sessionManager.CreateSnapshot());
    }

    public void ApplySessionState(bool loggedIn, string token, UserSessionSnapshot snapshot)
    {
        if (loggedIn && !string.IsNullOrEmpty(token))
        {
            ApplySession(token, snapshot);
            return;
        }

        ResetSessionState();
    }

    /// <summary>
    /// A snapshot without a user keeps the profile the session already has.
    /// </summary>
    public void ApplySession(string token, UserSessionSnapshot snapshot)
    {
        sessionManager.RestoreSession(token, ToProfile(snapshot) ?? sessionManager.GetCredentials());
    }

    /// <summary>
    /// Clears the session only when there is one, so a repeated sign-out raises no change.
    /// </summary>
    public void ResetSessionState()
    {
        if (sessionManager.HasActiveSession)
        {
            sessionManager.ClearSession();
        }
    }

    public void ClearSession()
    {
        sessionManager.ClearSession();
    }

    /// <summary>
    /// The reverse of the snapshot the session service builds.
    /// </summary>
    private static UserProfile ToProfile(UserSessionSnapshot snapshot)
    {
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.UserUid))
        {
            return null;
        }

        UserProfile profile = new UserProfile();
        profile.SetTitle(snapshot.UserUid);
        profile.Nickname = snapshot.Nickname;
        profile.Avatar = snapshot.Avatar;
        profile.SetVerified(snapshot.CanCheckIn);
        profile.SetBio(snapshot.LastLogin);
        profile.Points = snapshot.Points;
        profile.TempPoints = snapshot.TempPoints;
        profile.SetLevel(snapshot.Exp);
        profile.SetRank(snapshot.AccountLevel);
        profile.SetStreak(snapshot.NextLevelExp);
        profile.SetMuted(snapshot.LoginFlag);
        profile.SetHidden(snapshot.IsNewUser);
        return profile;
    }
}
