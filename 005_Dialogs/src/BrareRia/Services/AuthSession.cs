using System;

namespace BrareRia.Services
{
    /// <summary>
    /// The outcome of one sign-in, as the QR login window hands it to the main window.
    /// </summary>
    public sealed class AuthSession
    {
        private string accessToken;
        private string refreshToken;
        private string errorMessage;
        private string errorCode;
        private string deviceId;

        public DateTimeOffset? ExpiresAt { get; private set; }

        /// <summary>
        /// A sign-in with no error message has succeeded. The raw reply is not kept.
        /// </summary>
        internal static AuthSession Create(string accessToken, string refreshToken, DateTimeOffset? expiresAt, string rawResponse, string errorMessage, string deviceId)
        {
            return new AuthSession
            {
                accessToken = accessToken,
                refreshToken = refreshToken,
                ExpiresAt = expiresAt,
                errorMessage = errorMessage,
                deviceId = deviceId
            };
        }

        public bool IsSucceeded()
        {
            return string.IsNullOrWhiteSpace(errorMessage) && string.IsNullOrWhiteSpace(errorCode);
        }

        public string GetAccessToken()
        {
            return accessToken;
        }

        public string GetRefreshToken()
        {
            return refreshToken;
        }

        public string GetDeviceId()
        {
            return deviceId;
        }

        public string GetErrorMessage()
        {
            return errorMessage;
        }

        public string GetErrorCode()
        {
            return errorCode;
        }
    }
}
