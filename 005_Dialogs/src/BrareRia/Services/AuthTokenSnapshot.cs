using System;

namespace BrareRia.Services
{
    /// <summary>
    /// The stored sign-in: access and refresh token, the device id they were issued to, and when the
    /// access token runs out. TokenStore keeps it as JSON.
    /// </summary>
    internal sealed class AuthTokenSnapshot
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string DeviceId { get; set; }

        public DateTimeOffset? ExpiresAtUtc { get; set; }

        /// <summary>
        /// A lifetime in seconds from now; none, or one that is not positive, gives no expiry.
        /// </summary>
        public static DateTimeOffset? ComputeExpiresAtUtc(int? expiresInSeconds)
        {
            if (!expiresInSeconds.HasValue || expiresInSeconds.Value <= 0)
            {
                return null;
            }

            return DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds.Value);
        }
    }
}
