/*
 * Lists the signed-in account's devices and revokes one or all of them by sending requests through
 * the Http proxy exposed by AttachBridge.Services. Every call uses a 30-second timeout and treats
 * a JSON body whose code is 10000 as success. Anything else, including an empty body or
 * unparseable JSON, becomes null for the list or false for a revoke. The list request carries the
 * current session's device id when one exists.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Common.Models;
using Newtonsoft.Json.Linq;

namespace LordaFen.Services
{
    /// <summary>
    /// 登录设备管理服务：通过 AttachBridge 注入的 Http 代理查询与吊销登录设备，Host 不直接持 http client。
    /// </summary>
    public sealed class DeviceManagementService
    {
        private const int DeviceTimeoutMilliseconds = 30000;
        private const string DevicesUrl = "https://api.service.example/api/v1/auth/devices";
        private const string RevokeDeviceUrlPrefix = "https://api.service.example/api/v1/auth/devices/";
        private const string RevokeDeviceUrlSuffix = "/logout";
        private const string RevokeAllDevicesUrl = "https://api.service.example/api/v1/auth/devices/logout-all";

        public async Task<IReadOnlyList<DeviceItem>> GetDevicesAsync()
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so parsing and
            // the returned list happen back on the caller's context.
            var response = await AttachBridge.Services.Http.SendHttpRequestAsync(
                new HttpProxyRequest
                {
                    Method = HttpMethod.Get.Method,
                    Url = RequestUrl(),
                    TimeoutMilliseconds = DeviceTimeoutMilliseconds
                }, DeviceTimeoutMilliseconds).ConfigureAwait(true);

            // A null response yields a null body, which the parser turns into null rather than an
            // empty list.
            return ParseDevicesResponse(response?.Body);
        }

        // 解析 data.list；code 不为 10000 或格式不符时返回 null。
        public static IReadOnlyList<DeviceItem> ParseDevicesResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            JObject root;
            try
            {
                root = JObject.Parse(body);
            }
            catch
            {
                return null;
            }
            // A missing code casts to null and fails this check just as a wrong value does.
            if ((int?)root["code"] != 10000) return null;
            var list = root["data"]?["list"] as JArray;
            if (list == null) return null;
            var items = new List<DeviceItem>();
            foreach (var token in list)
            {
                // Non-object entries in the list are skipped; an empty list produces an empty
                // collection, not null.
                if (token is JObject obj) items.Add(ParseDeviceItem(obj));
            }
            return items;
        }

        /// <summary>
        /// Missing string fields become null. is_current and is_trusted default to false, while
        /// IsOnline keeps null, so an unknown online state stays distinguishable.
        /// </summary>
        public static DeviceItem ParseDeviceItem(JObject obj) =>
            new DeviceItem
            {
                DeviceId = (string)obj["device_id"],
                DeviceName = (string)obj["device_name"],
                Os = (string)obj["os"],
                AppVersion = (string)obj["app_version"],
                LastActiveAt = (string)obj["last_active_at"],
                Ip = (string)obj["ip"],
                ClientType = (string)obj["client_type"],
                IsCurrent = (bool?)obj["is_current"] ?? false,
                IsTrusted = (bool?)obj["is_trusted"] ?? false,
                IsOnline = (bool?)obj["is_online"]
            };

        // 吊销单台设备；deviceId 为空返回 false。
        public Task<bool> RevokeDeviceAsync(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return Task.FromResult(false);
            // The id is percent-escaped so characters such as "/" cannot change the path; "ab/1"
            // becomes .../devices/ab%2F1/logout.
            return PostAsync(new HttpProxyRequest
            {
                Method = HttpMethod.Post.Method,
                Url = RevokeDeviceUrlPrefix + Uri.EscapeDataString(deviceId) + RevokeDeviceUrlSuffix,
                TimeoutMilliseconds = DeviceTimeoutMilliseconds
            });
        }

        // 吊销全部其他设备，不带 device_id 参数。
        public Task<bool> RevokeAllDevicesAsync() =>
            PostAsync(new HttpProxyRequest
            {
                Method = HttpMethod.Post.Method,
                Url = RevokeAllDevicesUrl,
                TimeoutMilliseconds = DeviceTimeoutMilliseconds
            });

        private static string RequestUrl()
        {
            // Either Session or its snapshot may be null. With no device id the plain list URL is
            // used; otherwise ?device_id=<escaped id> is appended.
            var deviceId = AttachBridge.Services.Session?.CreateSnapshot()?.DeviceId;
            if (string.IsNullOrWhiteSpace(deviceId)) return DevicesUrl;
            return DevicesUrl + "?device_id=" + Uri.EscapeDataString(deviceId);
        }

        private static async Task<bool> PostAsync(HttpProxyRequest request)
        {
            var response = await AttachBridge.Services.Http.SendHttpRequestAsync(request, DeviceTimeoutMilliseconds).ConfigureAwait(true);
            if (response == null || string.IsNullOrWhiteSpace(response.Body)) return false;
            try
            {
                var body = JObject.Parse(response.Body);
                return (int?)body["code"] == 10000;
            }
            catch
            {
                return false;
            }
        }
    }
}
