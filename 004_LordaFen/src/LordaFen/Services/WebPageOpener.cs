/*
 * Opens a web page through the host application's browser service, or otherwise through the
 * operating system's default handler for the URL. Open picks the route from a process-wide flag.
 * ProbeCdrFrameworkPath fills that flag on first use by sending a real about:blank request to the
 * browser service, and one lock guards the flag. TryOpenViaCdrFramework returns null to mean "fall
 * back", and any such null clears the flag, so later calls go straight to the shell route. On the
 * shell route the session access token can be appended as a query parameter.
 */
using LordaFen.Bridge;
using LordaFen.Common;
using SilverUtil.Logging;
using System;

namespace LordaFen.Services
{
    public static class WebPageOpener
    {
        /// <summary>
        /// Null until the first Open call probes. After that it holds true or false for the rest of
        /// the process, and Open can only turn it from true to false after a fallback.
        /// </summary>
        private static bool? s_cdrFrameworkProbe;
        /// <summary>
        /// Guards both the first probe and the later reset, so concurrent callers probe at most
        /// once.
        /// </summary>
        private static readonly object s_cdrFrameworkProbeLock = new object();

        public static WebPageOpenResult Open(WebPageOpenRequest request)
        {
            // A null request is a caller error and throws. A blank URL is reported as a failed
            // result without probing or opening anything.
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.Url))
                return new WebPageOpenResult { Success = false, Message = "URL is empty.", UsedPath = WebPageOpenPath.None };

            bool useCdrPath;
            lock (s_cdrFrameworkProbeLock)
            {
                if (!s_cdrFrameworkProbe.HasValue)
                    s_cdrFrameworkProbe = ProbeCdrFrameworkPath();
                useCdrPath = s_cdrFrameworkProbe.Value;
            }

            if (useCdrPath)
            {
                // Any non-null result here is final, including the await-user failure; only null
                // continues to the shell.
                var cdrResult = TryOpenViaCdrFramework(request);
                if (cdrResult != null)
                    return cdrResult;
                // Any fallback, even one refused dialog, disables the browser-service route for
                // every later call in this process.
                lock (s_cdrFrameworkProbeLock)
                    s_cdrFrameworkProbe = false;
            }

            return OpenViaSystemBrowserShell(request);
        }

        /// <summary>
        /// Returns the bridge's result on success, and a failure with UsedPath None for await-user.
        /// Every other outcome returns null so the caller falls back: a missing service, an
        /// unhandled request or any other failure.
        /// </summary>
        private static WebPageOpenResult TryOpenViaCdrFramework(WebPageOpenRequest request)
        {
            var browser = AttachBridge.Services.Browser;
            if (browser == null)
            {
                LocalLogger.Write("WebPageOpener", "Browser service unavailable; falling back to system browser shell.", LogLevel.Info);
                return null;
            }

            if (string.IsNullOrWhiteSpace(request.OwnerHwnd))
            {
                // With no owner window given, the current host handle is written into the caller's
                // request object as its decimal string. If the handle is zero, OwnerHwnd is left
                // null.
                var hwnd = CdrServiceLocator.GetCurrentHostHandle();
                request.OwnerHwnd = hwnd != IntPtr.Zero ? hwnd.ToString() : null;
            }

            var bridgeResult = browser.OpenBrowser(request);
            if (bridgeResult == null)
            {
                LocalLogger.Write("WebPageOpener", "CorelDRAW/CorelDESIGN browser not handled by this build or platform; falling back to system browser shell.", LogLevel.Info);
                return null;
            }

            if (bridgeResult.Success)
                return bridgeResult;

            // The await-user message is matched case-insensitively and handed back as a failure
            // without falling back to the shell.
            if (string.Equals(bridgeResult.Message, "await-user",
                StringComparison.OrdinalIgnoreCase))
            {
                return new WebPageOpenResult
                {
                    Success = false,
                    Message = bridgeResult.Message,
                    UsedPath = WebPageOpenPath.None
                };
            }

            LocalLogger.Write("WebPageOpener", "Browser dialog did not open: " + bridgeResult.Message + " Falling back to system browser shell.", LogLevel.Info);
            return null;
        }

        private static WebPageOpenResult OpenViaSystemBrowserShell(WebPageOpenRequest request)
        {
            try
            {
                var url = request.Url;
                if (request.AppendToken)
                {
                    var session = AttachBridge.Services.Session;
                    if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                    {
                        var key = !string.IsNullOrWhiteSpace(request.TokenQueryKey)
                            ? request.TokenQueryKey
                            : "token";
                        // The separator depends on whether the URL already has a query. For
                        // page?a=1 and the default key, the result is page?a=1&token= followed by
                        // the escaped token. With no session or a blank token, the URL is opened
                        // as given.
                        var sep = url.Contains("?") ? "&" : "?";
                        url = url + sep + key + "=" + Uri.EscapeDataString(session.AccessToken);
                    }
                }

                // With UseShellExecute the URL goes to the shell's registered handler instead of
                // being run as a program. Any exception becomes a failed result that carries its
                // message.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

                return new WebPageOpenResult
                {
                    Success = true,
                    Message = "OK",
                    UsedPath = WebPageOpenPath.SystemBrowser
                };
            }
            catch (Exception ex)
            {
                LocalLogger.Write("WebPageOpener", "System browser shell failed: " + ex.Message, LogLevel.Info);
                return new WebPageOpenResult
                {
                    Success = false,
                    Message = ex.Message,
                    UsedPath = WebPageOpenPath.None
                };
            }
        }

        /// <summary>
        /// The browser service counts as usable when it exists and returns any non-null result,
        /// successful or not, for an about:blank request. A missing service or a thrown exception
        /// counts as unavailable.
        /// </summary>
        private static bool ProbeCdrFrameworkPath()
        {
            var browser = AttachBridge.Services.Browser;
            if (browser == null)
            {
                LocalLogger.Write("WebPageOpener", "Browser service is null; using system browser shell.", LogLevel.Info);
                return false;
            }

            try
            {
                var result = browser.OpenBrowser(new WebPageOpenRequest
                {
                    Url = "about:blank"
                });

                var available = result != null;
                LocalLogger.Write("WebPageOpener",
                    available ? "CdrFramework BrowserHost is available." : "CdrFramework BrowserHost is not available.",
                    LogLevel.Info);
                return available;
            }
            catch (Exception ex)
            {
                LocalLogger.Write("WebPageOpener", "CdrFramework BrowserHost probe failed: " + ex.Message + "; using system browser shell.", LogLevel.Info);
                return false;
            }
        }
    }
}
