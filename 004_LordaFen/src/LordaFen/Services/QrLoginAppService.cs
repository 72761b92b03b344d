/*
 * Plain data shapes for a QR-code login. A create result carries the QR id, its content and
 * lifetime, and a status result carries a status string and a LoginCode. A consume request sends
 * that LoginCode back together with device details and flags for persistence and trust, and the
 * consume outcome comes back with access and refresh tokens, lifetime and device id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordaFen.Bridge;

namespace LordaFen.Services
{
    public sealed class QrLoginConsumeRequest
    {
        public string LoginCode { get; set; }

        public bool PersistLogin { get; set; }

        public bool Trusted { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string Os { get; set; }

        public string AppVersion { get; set; }
    }

    public sealed class QrLoginConsumeResult
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// Nullable, so an absent lifetime stays null instead of reading as 0 seconds.
        /// </summary>
        public int? ExpiresInSeconds { get; set; }

        public string DeviceId { get; set; }

        public bool? PersistLogin { get; set; }

        public string RawResponse { get; set; }
    }

    /// <summary>
    /// Same token fields as QrLoginConsumeResult plus Success and ErrorMessage, so a single object
    /// can report either a successful login or a failure.
    /// </summary>
    public sealed class QrLoginConsumeResultData
    {
        public bool Success { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public int? ExpiresInSeconds { get; set; }

        public string DeviceId { get; set; }

        public bool? PersistLogin { get; set; }

        public string RawResponse { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// 扫码登录生成结果
    /// </summary>
    public sealed class QrLoginCreateResult
    {
        /// <summary>
        /// 扫码 ID
        /// </summary>
        public string QrId { get; set; }

        /// <summary>
        /// 二维码内容
        /// </summary>
        public string QrContent { get; set; }

        /// <summary>
        /// 有效期（秒）
        /// </summary>
        public int? ExpiresInSeconds { get; set; }
    }

    /// <summary>
    /// 扫码登录状态查询结果
    /// </summary>
    public sealed class QrLoginStatusResult
    {
        /// <summary>
        /// 扫码状态
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 登录票据
        /// </summary>
        public string LoginCode { get; set; }
    }
}
