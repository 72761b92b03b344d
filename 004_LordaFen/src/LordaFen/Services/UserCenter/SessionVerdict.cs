/*
 * Session verdict: unknown, logged out or logged in.
 */
namespace LordaFen.Services.UserCenter;

public enum SessionVerdict
{
    Unknown,
    LoggedOut,
    LoggedIn
}
