using System;
using Newtonsoft.Json.Linq;

namespace LordaFen.Bridge
{
    /// <summary>
    /// 当前登录用户会话快照。
    /// </summary>
    public sealed class UserSessionSnapshot
    {
        /// <summary>
        /// 空会话快照。
        /// </summary>
        public static UserSessionSnapshot Empty => new UserSessionSnapshot
        {
            IsLoggedIn = false,
            GeneratedAt = DateTimeOffset.MinValue
        };

        /// <summary>
        /// 当前是否已登录。
        /// </summary>
        public bool IsLoggedIn { get; set; }

        /// <summary>
        /// 用户 UID。
        /// </summary>
        public string UserUid { get; set; }

        /// <summary>
        /// 昵称。
        /// </summary>
        public string Nickname { get; set; }

        /// <summary>
        /// 头像地址。
        /// </summary>
        public string Avatar { get; set; }

        /// <summary>
        /// 是否允许签到。
        /// </summary>
        public bool CanCheckIn { get; set; }

        /// <summary>
        /// 最近登录时间。
        /// </summary>
        public string LastLogin { get; set; }

        /// <summary>
        /// 当前积分。
        /// </summary>
        public int Points { get; set; }

        /// <summary>
        /// 临时积分。
        /// </summary>
        public int TempPoints { get; set; }

        /// <summary>
        /// 当前经验值。
        /// </summary>
        public int Exp { get; set; }

        /// <summary>
        /// 账号等级。
        /// </summary>
        public int AccountLevel { get; set; }

        /// <summary>
        /// 下一个等级所需经验值。
        /// </summary>
        public int NextLevelExp { get; set; }

        /// <summary>
        /// 登录状态标志。
        /// </summary>
        public bool LoginFlag { get; set; }

        /// <summary>
        /// 是否新用户。
        /// </summary>
        public bool IsNewUser { get; set; }

        /// <summary>
        /// 快照生成时间。
        /// </summary>
        public DateTimeOffset GeneratedAt { get; set; }

        /// <summary>
        /// 头像 Base64 数据。
        /// </summary>
        public string AvatarBase64 { get; set; }

        /// <summary>
        /// 设备 ID。
        /// </summary>
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// 需要登录时抛出的异常。
    /// </summary>
    public sealed class LoginRequiredException : Exception
    {
        /// <summary>
        /// 生成登录前置条件不成立异常对象。
        /// </summary>
        public LoginRequiredException(String message)
            : base(message ?? "需要登录后才能继续执行此操作。") { }

        /// <summary>
        /// 生成登录前置条件不成立异常对象。
        /// </summary>
        public LoginRequiredException() : base("需要登录后才能继续执行此操作。") { }
    }
}
