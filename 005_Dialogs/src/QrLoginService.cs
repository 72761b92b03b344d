// PC端扫码登录服务
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Services;
using BrareRia.Common;
using SilverUtil.Logging;

/// <summary>
/// PC端扫码登录服务
/// </summary>
internal sealed class QrLoginService : IQrLoginService
{
    private readonly Messages _loader;
    private readonly IDrareriaSessionProvider _sessionProvider;
    private readonly ISessionManager _clientApiService;

    /// <summary>
    /// Throws InvalidCastException if the session manager does not also implement
    /// IDrareriaSessionProvider. Both fields then refer to the same object.
    /// </summary>
    public QrLoginService(Messages loader, ISessionManager clientApiService)
    {
        _loader = loader;
        _clientApiService = clientApiService;
        _sessionProvider = (IDrareriaSessionProvider)clientApiService;
    }

    /// <summary>
    /// 创建扫码登录二维码
    /// </summary>
    public async Task<QrLoginCreateResult?> CreateQrLoginAsync()
    {
        // Every failure, including a null response, yields null, so callers cannot tell a server
        // error from an exception.
        try
        {
            LocalLogger.Write("QrLoginService", "创建扫码登录二维码..." + Messages.WebApiBaseUrl, LogLevel.Info);

            var response = await _loader.CreateQrLoginAsync(CancellationToken.None).ConfigureAwait(false);
            if (response == null)
            {
                LocalLogger.Write("QrLoginService", "创建二维码失败：响应为空", LogLevel.Info);
                return null;
            }

            LocalLogger.Write("QrLoginService", $"创建二维码成功：QrId={response.GetDisplayName()}", LogLevel.Info);
            
            return new QrLoginCreateResult
            {
                QrId = response.GetDisplayName(),
                QrContent = response.GetSourcePath(),
                ExpiresInSeconds = response.GetVersionCode()
            };
        }
        catch (Exception ex)
        {
            LocalLogger.Write("QrLoginService", $"创建二维码异常：{ex.Message}", LogLevel.Info);
            return null;
        }
    }

    /// <summary>
    /// 获取二维码状态
    /// </summary>
    public async Task<QrLoginStatusResult?> GetQrLoginStatusAsync(string qrId)
    {
        try
        {
            var response = await _loader.GetQrLoginStatusAsync(qrId, CancellationToken.None).ConfigureAwait(false);
            if (response == null)
            {
                LocalLogger.Write("QrLoginService", $"获取二维码状态失败：响应为空，qrId={qrId}", LogLevel.Info);
                return null;
            }

            return new QrLoginStatusResult
            {
                Status = response.Status,
                LoginCode = response.GetDetail()
            };
        }
        catch (Exception ex)
        {
            LocalLogger.Write("QrLoginService", $"获取二维码状态异常：{ex.Message}，qrId={qrId}", LogLevel.Info);
            return null;
        }
    }

    public async Task<QrLoginConsumeResultData> ConsumeQrLoginAsync(QrLoginConsumeRequest request)
    {
        try
        {
            LocalLogger.Write("QrLoginService", "换取正式登录态...", LogLevel.Info);

            var consumeRequest = BuildConsumeRequest(request);
            var response = await _loader.ConsumeQrLoginAsync(consumeRequest, CancellationToken.None).ConfigureAwait(false);
            // Without an access token, SignIn is skipped and HandleConsumeResponse reports the
            // failure.
            if (response == null || string.IsNullOrWhiteSpace(response.GetAccessToken()))
            {
                LocalLogger.Write("QrLoginService", "换取登录态失败：" + (response == null ? "响应为空" : "AccessToken为空"), LogLevel.Info);
                return HandleConsumeResponse(response, consumeRequest);
            }

            // The profile lookup is handed to SignIn as a callback. Its result is only logged;
            // success below depends on the access token alone.
            var signedIn = await _clientApiService.SignIn(
                response.GetAccessToken(),
                response.GetRefreshToken(),
                consumeRequest.GetDeviceId(),
                response.GetExpiresInSeconds(),
                code => PollLoginResultAsync(code)).ConfigureAwait(false);
            LocalLogger.Write("QrLoginService", $"会话登录结果：{signedIn}", LogLevel.Info);
            // CompleteQrLogin runs only after SignIn has finished.
            return HandleConsumeResponse(response, consumeRequest);
        }
        catch
        {
            return new QrLoginConsumeResultData
            {
                Success = false,
                ErrorMessage = "换取登录态失败"
            };
        }
    }

    public async Task<bool> CancelQrLoginAsync(string qrId)
    {
        // A blank id returns false without contacting the server.
        if (string.IsNullOrWhiteSpace(qrId))
            return false;

        try
        {
            LocalLogger.Write("QrLoginService", $"取消二维码：{qrId}", LogLevel.Info);

            var result = await _loader.CancelQrLoginAsync(qrId, CancellationToken.None).ConfigureAwait(false);
            LocalLogger.Write("QrLoginService", $"取消结果：{result}", LogLevel.Info);
            return result;
        }
        catch (Exception ex)
        {
            LocalLogger.Write("QrLoginService", $"取消二维码异常：{ex.Message}", LogLevel.Info);
            return false;
        }
    }

    /// <summary>
    /// 获取登录用户信息，首次未取到时等待1秒后重试一次
    /// </summary>
    private async Task<UserProfile> PollLoginResultAsync(string loginCode)
    {
        // At most two attempts, one second apart. Null is returned if both miss.
        var profile = await _loader.GetUserProfileAsync(loginCode, CancellationToken.None).ConfigureAwait(false);
        if (profile != null)
            return profile;

        LocalLogger.Write("QrLoginService", "未获取到用户信息，1秒后重试...", LogLevel.Info);

        // The delay ignores cancellation, so a missed first lookup always waits the full second.
        await Task.Delay(1000, CancellationToken.None).ConfigureAwait(false);

        profile = await _loader.GetUserProfileAsync(loginCode, CancellationToken.None).ConfigureAwait(false);
        LocalLogger.Write("QrLoginService", "重试获取用户信息：" + (profile != null ? profile.GetTitle() : "空"), LogLevel.Info);
        return profile;
    }

    private QrConsumeRequest BuildConsumeRequest(QrLoginConsumeRequest request)
    {
        var result = new QrConsumeRequest();
        result.SetLoginCode(request.LoginCode);
        result.SetPersistLogin(request.PersistLogin);
        result.SetTrusted(request.Trusted);
        // Defaults apply only when a value is null, so empty strings from the caller are kept. The
        // device id default is not trimmed, unlike the others.
        result.SetDeviceId(request.DeviceId ?? AppSettings.GetProductName());
        result.SetDeviceName(request.DeviceName ?? AppSettings.TrimOrEmpty(AppSettings.GetProductCode()));
        result.SetOs(request.Os ?? AppSettings.TrimOrEmpty(AppSettings.GetInstallPath()));
        result.AppVersion = request.AppVersion ?? AppSettings.TrimOrEmpty(AppSettings.AppVersion);
        return result;
    }

    private QrLoginConsumeResultData HandleConsumeResponse(QrConsumeResponse? response, QrConsumeRequest consumeRequest)
    {
        if (response == null)
        {
            return new QrLoginConsumeResultData
            {
                Success = false,
                ErrorMessage = "服务器无响应"
            };
        }

        if (!string.IsNullOrWhiteSpace(response.GetAccessToken()))
        {
            // The session gets the request's device id and persist flag when the response lacks
            // them. The returned data keeps the response values, which may be null.
            _sessionProvider.CompleteQrLogin(new QrLoginConsumeResult
            {
                AccessToken = response.GetAccessToken(),
                RefreshToken = response.GetRefreshToken(),
                ExpiresInSeconds = response.GetExpiresInSeconds(),
                DeviceId = response.GetDeviceId() ?? consumeRequest.GetDeviceId(),
                PersistLogin = response.GetPersistLogin() ?? consumeRequest.GetPersistLogin(),
                RawResponse = response.GetRawResponse()
            });
            return new QrLoginConsumeResultData
            {
                Success = true,
                AccessToken = response.GetAccessToken(),
                RefreshToken = response.GetRefreshToken(),
                ExpiresInSeconds = response.GetExpiresInSeconds(),
                DeviceId = response.GetDeviceId(),
                PersistLogin = response.GetPersistLogin(),
                RawResponse = response.GetRawResponse()
            };
        }

        // A response without a token still carries its raw body.
        return new QrLoginConsumeResultData
        {
            Success = false,
            ErrorMessage = "登录失败",
            RawResponse = response.GetRawResponse()
        };
    }
}
