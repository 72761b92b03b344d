/*
 * Turns a user prompt into a vector file imported into the open CorelDRAW document.
 * GenerateAiImageAsync checks that a document exists and opens a busy scope, an undo group and
 * redraw suppression. It then awaits RequestAiImageFromBackendAsync, which posts the prompts as
 * JSON through AttachBridge's HTTP service, takes the first imageUrl from a response whose code is
 * 10000, and has DownloadAiImageFromUrlAsync save that file under the temp folder. The local path
 * comes back for import, after which the file is deleted and everything opened is undone in the
 * finally block. IsAiImageGenerating, set and cleared only by the request method, drives the
 * generate command's CanExecute, and AiImageLastError holds the latest failure text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Corel.Interop.VGCore;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using SilverUtil.Logging;
using LordaFen.Common;
using LordaFen.Bridge;
using DrareriaInterface.Cdr;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 封装 AI 矢量生图相关属性、状态与异步逻辑的视图模型。
    /// </summary>
    public class AiGenerateVectorViewModel : ViewModelBase
    {
        #region 字段

        /// <summary>
        /// 共享的 HTTP 客户端实例，避免同一进程重复创建以节省 socket / TLS 资源。
        /// </summary>
        private static readonly HttpClient SharedHttpClient = CreateSharedHttpClient();

        /// <summary>
        /// 生成按钮命令，负责串联后端调用与导入逻辑。
        /// </summary>
        private readonly RelayCommand _generateAiImageCommand;

        /// <summary>
        /// 示例按钮命令，用于预填示例提示词。
        /// </summary>
        private readonly RelayCommand _prefillAiImageExampleCommand;

        /// <summary>
        /// 引导登录按钮命令，仅在登录回调已注入时可用。
        /// </summary>
        private readonly RelayCommand _requestAiImageLoginCommand;

        /// <summary>
        /// 未登录时请求登录的回调；空则按钮禁用。
        /// </summary>
        private readonly Action? _requestLoginAction;

        /// <summary>
        /// 主提示词缓存，向外暴露供页面绑定。
        /// </summary>
        private string _aiImagePrompt = string.Empty;

        /// <summary>
        /// 反向提示词缓存。
        /// </summary>
        private string _aiImageNegativePrompt = string.Empty;

        /// <summary>
        /// 最近一次 AI 生图生成错误消息，供 UI 反馈绑定。
        /// </summary>
        private string _aiImageLastError = string.Empty;

        /// <summary>
        /// 标记当前是否正在请求并导入 AI 矢量图，避免多次并发触发。
        /// </summary>
        private bool _isAiImageGenerating;

        #endregion

        /// <summary>
        /// 初始化视图模型并完成命令装配。
        /// </summary>
        /// <param name="requestLoginAction">未登录时弹出的请求登录回调，为空时禁用该命令。</param>
        public AiGenerateVectorViewModel(Action? requestLoginAction = null)
        {
            // Stored before the commands are built because CanRequestAiImageLogin reads it to
            // decide whether the login command is enabled.
            _requestLoginAction = requestLoginAction;
            // CanExecute 检查：若正在生成中则返回 false。
            _generateAiImageCommand = new RelayCommand(GenerateAiImageAsync, CanGenerateAiImage);
            // No CanExecute is given, so the example command stays enabled even while a generation
            // runs.
            _prefillAiImageExampleCommand = new RelayCommand(PrefillAiImageExample);
            _requestAiImageLoginCommand = new RelayCommand(RequestAiImageLogin, CanRequestAiImageLogin);
        }

        /// <summary>
        /// 创建配置好的共享 HttpClient 实例。
        /// </summary>
        /// <returns>已配置超时与压缩选项的 <see cref="HttpClient"/>。</returns>
        private static HttpClient CreateSharedHttpClient()
        {
            // TLS flags are set first so that they are already in place when the client below is
            // created.
            EnsureModernTlsProtocol();

            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        /// <summary>
        /// 确保进程启用 TLS 1.0 / 1.1 / 1.2，规避旧版 Windows 默认仅启用 SSL3/TLS1.0 导致 HTTPS 请求失败。
        /// </summary>
        private static void EnsureModernTlsProtocol()
        {
            try
            {
                const SecurityProtocolType desired = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;
                // Only ORs in flags that are missing, keeping any already enabled; e.g. if only
                // Tls12 is set, Tls and Tls11 are added and the result is logged, while a process
                // that already has all three logs nothing.
                if ((ServicePointManager.SecurityProtocol & desired) != desired)
                {
                    ServicePointManager.SecurityProtocol |= desired;
                    LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] 已启用 TLS 1.2，当前协议矩阵：{0}", ServicePointManager.SecurityProtocol));
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged and not rethrown, so the static field initializer
                // that calls this still gets its client instead of failing type initialization.
                LocalLogger.Write(LoggerModules.AiGenerateVector, "[AI生图] 启用 TLS 1.2 失败：" + ex.Message);
            }
        }

        #region 属性

        /// <summary>
        /// 主提示词文本，绑定至文本框。
        /// </summary>
        public string AiImagePrompt
        {
            get { return _aiImagePrompt; }
            set
            {
                // The equality check keeps the binding from raising PropertyChanged when the text
                // box writes back an unchanged value.
                if (_aiImagePrompt != value)
                {
                    _aiImagePrompt = value;
                    RaisePropertyChanged("AiImagePrompt");
                }
            }
        }

        /// <summary>
        /// 反向提示词文本，绑定至文本框。
        /// </summary>
        public string AiImageNegativePrompt
        {
            get { return _aiImageNegativePrompt; }
            set
            {
                if (_aiImageNegativePrompt != value)
                {
                    _aiImageNegativePrompt = value;
                    RaisePropertyChanged("AiImageNegativePrompt");
                }
            }
        }

        /// <summary>
        /// 最近一次 AI 生图生成的错误标签文本。
        /// </summary>
        public string AiImageLastError
        {
            get { return _aiImageLastError; }
            private set
            {
                if (_aiImageLastError != value)
                {
                    _aiImageLastError = value;
                    RaisePropertyChanged("AiImageLastError");
                }
            }
        }

        /// <summary>
        /// AI 矢量生图生成中标志，控制按钮可用性与加载提示。
        /// </summary>
        public bool IsAiImageGenerating
        {
            get { return _isAiImageGenerating; }
            private set
            {
                if (_isAiImageGenerating != value)
                {
                    _isAiImageGenerating = value;
                    RaisePropertyChanged("IsAiImageGenerating");
                    // Raising CanExecuteChanged makes the generate button re-query
                    // CanGenerateAiImage, so it greys out when the flag turns true and comes back
                    // when the request method clears it.
                    _generateAiImageCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 页面据此决定是否展示登录引导块；当前始终返回 false。
        /// </summary>
        public bool IsAiImageLoginRequired
        {
            // Constant false, so the login block stays hidden whether or not a login callback was
            // injected.
            get { return false; }
        }

        /// <summary>
        /// 生成 AI 矢量图命令。
        /// </summary>
        public RelayCommand GenerateAiImageCommand
        {
            get { return _generateAiImageCommand; }
        }

        /// <summary>
        /// 预填示例提示词命令。
        /// </summary>
        public RelayCommand PrefillAiImageExampleCommand
        {
            get { return _prefillAiImageExampleCommand; }
        }

        /// <summary>
        /// 引导登录命令。
        /// </summary>
        public RelayCommand RequestAiImageLoginCommand
        {
            get { return _requestAiImageLoginCommand; }
        }

        #endregion

        #region 公开/命令方法

        /// <summary>
        /// 请求 AI 生图结果并导入当前绘图文档。
        /// </summary>
        private async void GenerateAiImageAsync()
        {
            IVGApplication? cdrApp = null;
            Document? doc = null;
            IntPtr hostWnd = IntPtr.Zero;
            bool busyScopeEntered = false;

            try
            {
                cdrApp = AttachBridge.CdrApplication;
                doc = cdrApp?.ActiveDocument;
                // The window handle is only used to parent toasts; the service locator's handle
                // wins, otherwise CorelDRAW's own main window is used.
                hostWnd = CdrServiceLocator.Current?.GetHostWindowHandle() ?? (IntPtr)cdrApp.AppWindow.Handle;
                // In the shell (no application object) the bridge checks the document and imports the result.
                ICdrService? cdr = cdrApp == null ? CdrServiceLocator.Connected : null;

                // Proceeds when an automation document exists, or, in the shell, when the bridge
                // reports a document with at least one page; a null info makes the lifted
                // comparison false, so it also ends here before any busy scope or undo group is
                // opened.
                if (doc == null && !(cdr != null && (await Task.Run(() => cdr.GetDocumentInfo()))?.Pages > 0))
                {
                    ToastNotifier.ShowToast(hostWnd, "未找到打开的绘图文档，无法导入矢量图。", true, 2500);
                    return;
                }

                // The flag is set right after entering so the finally block exits only a scope
                // that was really entered, not on the early return above.
                BusyIndicator.EnterScope("AI生图导入");
                busyScopeEntered = true;
                // Wraps the import in one command group so the whole import is treated as a single
                // undo step; EndCommandGroup in finally closes it on every path.
                doc?.BeginCommandGroup("[LordaFen]AI 矢量生图导入");
                // Optimization suppresses redraw during the import; finally turns it off and
                // refreshes the window so the result appears.
                if (cdrApp != null) cdrApp.Optimization = true;

                // 请求 AI 生图并获取下载到本地的矢量图路径
                var imageUrl = await RequestAiImageFromBackendAsync().ConfigureAwait(true);

                // An empty path covers every failure inside the request method, such as a run
                // already in progress, an empty prompt or any caught exception; the specific
                // reason is in AiImageLastError, so the toast here stays generic.
                if (string.IsNullOrEmpty(imageUrl) || !File.Exists(imageUrl))
                {
                    LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] 检测到无效的矢量图路径或文件不存在: {0}，Exists={1}", imageUrl, !string.IsNullOrEmpty(imageUrl) && File.Exists(imageUrl)));
                    ToastNotifier.ShowToast(hostWnd, "未成功获取到生成后的矢量图，请稍后重试。", true, 2500);
                    return;
                }

                // 导入生成的图片文件并设置选中对象及适应窗口
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    // Shell path: the bridge helper imports and fits the view off the UI thread; a
                    // false result is thrown so the catch below shows it as a toast.
                    if (cdr != null && !await Task.Run(() => CdrImportHelper.ImportAndFitView(cdr, imageUrl))) throw new InvalidOperationException("矢量图导入 CorelDRAW 失败。");
                    // Automation path: imports into the active layer with filter auto-detection,
                    // selects the active selection range and zooms the active view to it.
                    doc?.ActiveLayer.Import(imageUrl, cdrFilter.cdrAutoSense, null);
                    cdrApp?.ActiveSelectionRange.CreateSelection();
                    doc?.ActiveWindow.ActiveView.ToFitSelection();
                    
                    // 导入成功后，删除临时下载的矢量文件
                    try
                    {
                        // Deletion happens only after the import, and a failure here is just
                        // logged so it cannot turn a finished import into an error toast.
                        File.Delete(imageUrl);
                        LocalLogger.Write(LoggerModules.AiGenerateVector, "[AI生图] 成功清理临时图稿: " + imageUrl);
                    }
                    catch (Exception)
                    {
                        LocalLogger.Write(LoggerModules.AiGenerateVector, "[AI生图] 清理临时图稿失败: " + imageUrl);
                    }

                    ToastNotifier.ShowToast(hostWnd, "矢量图已成功导入当前文档。", false, 2000);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the bridge import and the CorelDRAW calls, since nothing
                // above this async void method could observe them.
                ToastNotifier.ShowToast(hostWnd, ex.Message, true, 3000);
            }
            finally
            {
                // Cleanup order: end redraw suppression, close the undo group, refresh the window,
                // then leave the busy scope.
                if (cdrApp != null)
                {
                    cdrApp.Optimization = false;
                }

                doc?.EndCommandGroup();
                cdrApp?.ActiveWindow?.Refresh();
                if (busyScopeEntered)
                {
                    BusyIndicator.ExitScope();
                }
            }
        }

        /// <summary>
        /// 应用示例提示词，供用户快速试用。
        /// </summary>
        private void PrefillAiImageExample()
        {
            // Set through the properties, not the fields, so the bound text boxes receive
            // PropertyChanged and show the example.
            AiImagePrompt = "画作：超短篇小说《最后一叶灯》。\n\n画面主体：\n在1930年代纽约皇后区，18岁女大学生苏菲·凯恩（Sophie Kane）是最后一批攀爬防火梯的回头客。乌鸦栖息在消防梯底端，其余人已全部撤离。大楼即将在42秒后拆除。她深吸一口气，纵身跃下。空中响起一声凄厉的尖叫，68米后，她精准地砸进了废旧的蒸汽沉降缸底部的雨积水中，脊背断裂，左手腕开放性骨折，浑身碎片。十毫秒后，乌鸦俯冲下来啄向她。\n\n语言与数理深度风格：\n- 极度简洁：文字完全剔除所有冗余修饰动词，像实验记录，纯物理描述。\n- 量化介入：采用极端的数字精度（42秒、68米、十毫秒）带来冷冰冰的审判感。\n- 数理美感：通过角度、黄金分割作为视觉引领。";
            AiImageNegativePrompt = "通用低质量泛化版模版";
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 组装并调用后端 API 生成并远程下载 AI 矢量图，返回临时下载的图稿物理文件路径。
        /// </summary>
        /// <returns>下载后的临时矢量图物理路径。</returns>
        private async Task<string> RequestAiImageFromBackendAsync()
        {
            // Guards against a second run while one is in flight, since the flag stays true from
            // the assignment below until the finally block clears it.
            if (IsAiImageGenerating)
            {
                return string.Empty;
            }

            // Clears the previous error first so the UI never shows a stale message next to a new
            // attempt.
            AiImageLastError = string.Empty;

            // A null prompt stays null through the null-conditional Trim and is then rejected by
            // IsNullOrWhiteSpace, like a blank one.
            var prompt = AiImagePrompt?.Trim();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                AiImageLastError = "请先填写 AI 生图提示词。";
                return string.Empty;
            }

            try
            {
                // Set inside the try so the finally block clears it on success, on every thrown
                // validation error and on parse failures alike.
                IsAiImageGenerating = true;

                // 组装请求参数对象，按照目标接口规范仅包含固定字段和用户可编辑的提示词参数。
                var requestObject = BuildAiImageRequestObject(prompt, AiImageNegativePrompt?.Trim());

                // Sent through the bridge's HTTP service, with the 60000 ms timeout given both in
                // the request and to the call.
                var request = new HttpProxyRequest
                {
                    Method = "POST",
                    Url = "https://ai-service.example/api/ai/generate?reqId=123",
                    Body = JsonConvert.SerializeObject(requestObject),
                    TimeoutMilliseconds = 60000,
                    Headers = new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Content-Type"] = "application/json"
                    }
                };

                // 通过 AttachBridge 的 HTTP 服务发送请求。
                var proxyResp = await AttachBridge.Services.Http.SendHttpRequestAsync(request, 60000).ConfigureAwait(true);

                // Checks run in order: no response, transport failure reported by the bridge,
                // 401/403 as a token problem, any other non-2xx status, then an empty body; each
                // throws so the catch below records it in AiImageLastError.
                if (proxyResp == null) throw new InvalidOperationException("后端反代转发层未返回任何响应。");
                if (!proxyResp.Success) throw new InvalidOperationException(proxyResp.ErrorMessage ?? "后端反代转发层执行请求失败。");
                
                if (proxyResp.StatusCode == 401 || proxyResp.StatusCode == 403) 
                    throw new InvalidOperationException("KLingAI 返回 invalid token，请检查账号。");

                if (proxyResp.StatusCode < 200 || proxyResp.StatusCode >= 300)
                    throw new InvalidOperationException(string.Format("KLingAI AI 生图 API 接口响应异常 (HTTP {0})", proxyResp.StatusCode));

                if (string.IsNullOrWhiteSpace(proxyResp.Body)) throw new InvalidOperationException("KLingAI 返回的响应体为空。");

                // 深度解析 API 响应体
                var jobj = Newtonsoft.Json.Linq.JObject.Parse(proxyResp.Body);

                // API 返回外层 "code" 为 10000 时表示成功
                var code = jobj.Value<int?>("code");
                // Value<int?> yields null when "code" is missing, which also differs from 10000
                // and throws, using the response's "message" text when present.
                if (code != 10000)
                {
                    throw new InvalidOperationException(jobj.Value<string>("message") ?? "AI 生图 API 响应状态码异常");
                }

                // 获取并校验外层和内层 images 数组
                var outerImages = jobj["images"]?["images"] as Newtonsoft.Json.Linq.JArray;
                // Expects a shape like {"code":10000,"images":{"images":[{"imageUrl":"..."}]}};
                // only the first element's imageUrl is used.
                var imageUrl = outerImages != null && outerImages.Count > 0 ? outerImages[0]?.Value<string>("imageUrl") : null;

                if (string.IsNullOrWhiteSpace(imageUrl))
                    throw new InvalidOperationException("API 返回的数据中未包含有效的 imageUrl。");

                // 通过反代桥下载图稿
                var localFile = await DownloadAiImageFromUrlAsync(imageUrl).ConfigureAwait(true);
                // Logs the remote URL and local path as one line, e.g. "[AI生图] <url> | <path>".
                LogAiImageRequestSummary(new[] { imageUrl, localFile });
                
                return localFile;
            }
            catch (Exception ex)
            {
                // The exception message goes to the UI with a prefix, while the full exception is
                // passed to the log.
                AiImageLastError = "生成矢量图失败：" + ex.Message;
                LogAiImageRequestSummary(null, ex);
                return string.Empty;
            }
            finally
            {
                // Clearing the flag raises CanExecuteChanged through the property setter, which
                // re-enables the generate button.
                IsAiImageGenerating = false;
            }
        }

        /// <summary>
        /// 记录 AI 生图与下载过程摘要，便于诊断失败原因。
        /// </summary>
        /// <param name="details">可附带的主体摘要详情。</param>
        /// <param name="error">可附带的异常信息。</param>
        private void LogAiImageRequestSummary(IEnumerable<string>? details, Exception? error = null)
        {
            // A null details list gives an empty text, so the error path logs "[AI生图]  | 原因=..."
            // with only the exception.
            var detailText = details == null ? string.Empty : string.Join(" | ", details);

            if (error == null)
            {
                LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] {0}", detailText));
                return;
            }

            // Formatting the exception object uses its ToString, so type, message and stack trace
            // all reach the log.
            LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] {0} | 原因={1}", detailText, error));
        }

        /// <summary>
        /// 构建 AI 生图主接口请求体的核心属性字典。
        /// </summary>
        /// <param name="prompt">用户主提示词。</param>
        /// <param name="negativePrompt">用户反向提示词，可为空。</param>
        /// <returns>以参数名为 Key，参数值为 Value 的属性字典。</returns>
        private System.Collections.Generic.Dictionary<string, object?> BuildAiImageRequestObject(string prompt, string? negativePrompt)
        {
            // Keys become the JSON property names when the caller serializes this dictionary; only
            // "prompt" varies, the other two values are fixed.
            var requestValue = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["prompt"] = prompt,
                ["activityCode"] = "Initiate",
                ["functionType"] = "ai_image"
            };

            // A blank negative prompt is omitted from the body entirely rather than sent as an
            // empty string.
            if (!string.IsNullOrWhiteSpace(negativePrompt))
            {
                requestValue["negativePrompt"] = negativePrompt;
            }

            return requestValue;
        }

        /// <summary>
        /// 根据 API 响应的下载地址，通过 AttachBridge 的 HTTP 服务将 AI 矢量图稿下载到临时目录。
        /// </summary>
        /// <param name="url">API 返回的下载链接 URL。</param>
        /// <returns>下载后的临时矢量图文件物理路径。</returns>
        private async Task<string> DownloadAiImageFromUrlAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("下载链接为空，无法下载矢量图。");
            }

            // Normalized once so the HEAD probe and the download both use the same URL.
            var normalizedUrl = NormalizeDownloadUrl(url);
            // The 32-hex-digit id (format "N", no hyphens) ties all log lines of this download
            // together and is passed to the bridge as DownloadId.
            var downloadId = Guid.NewGuid().ToString("N");

            LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] ZIP 下载开始 | 原始URL={0} | 标准化URL={1} | requestId={2}", url, normalizedUrl, downloadId));

            // 发送 HEAD 预探测，根据 Content-Type 推断文件扩展名
            string? fileExtension = null;
            // The HEAD probe is optional: any failure is logged and the extension falls back to
            // the URL.
            try
            {
                var headReq = new HttpProxyRequest
                {
                    Method = "HEAD",
                    Url = normalizedUrl,
                    TimeoutMilliseconds = 60000
                };
                // ConfigureAwait(false) lets the rest of this method run off the UI thread; it
                // only does file checks and logging, and the caller's own await resumes on its
                // captured context.
                var headResp = await AttachBridge.Services.Http.SendHttpRequestAsync(headReq, 60000).ConfigureAwait(false);
                LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] ZIP 下载 HEAD 探测结果 | Url={0} | Success={1} | StatusCode={2} | ErrorMessage={3} | requestId={4}", normalizedUrl, headResp?.Success, headResp?.StatusCode, headResp?.ErrorMessage ?? string.Empty, downloadId), LogLevel.Debug);

                if (headResp?.Headers != null && headResp.Headers.TryGetValue("Content-Type", out var contentType))
                {
                    // The extension is whatever DownloadHelper maps the MIME type to; a blank
                    // result triggers the URL fallback below.
                    fileExtension = DownloadHelper.ExtensionFromMimeType(contentType);
                    if (!string.IsNullOrWhiteSpace(fileExtension))
                    {
                        LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] 从 Content-Type 检测到扩展名 | ContentType={0} | 扩展名={1} | requestId={2}", contentType, fileExtension, downloadId));
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] ZIP 下载 HEAD 探测失败 | Url={0} | ErrorMessage={1} | requestId={2}", normalizedUrl, ex.Message, downloadId));
            }

            // 未能从响应头推断扩展名时，回退从 URL 推导
            if (string.IsNullOrWhiteSpace(fileExtension))
            {
                // The fallback may itself return an empty string, which the file name below then
                // carries as is.
                fileExtension = ResolveFallbackDownloadExtension(normalizedUrl);
                LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] 回退采用 URL 推导扩展名: {0} requestId={1}", fileExtension, downloadId));
            }

            // 组装本地临时下载路径
            var tempDir = Path.Combine(Path.GetTempPath(), "LordaFenAIDownloads");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            // The name is a new Guid plus "_" plus the extension, e.g. "<guid>_.svg" for ".svg",
            // or "<guid>_" when no extension was found; this Guid differs from downloadId.
            var localPath = Path.Combine(tempDir, string.Format("{0}_{1}", Guid.NewGuid(), fileExtension));
            LocalLogger.Write(LoggerModules.AiGenerateVector, "[AI生图] 准备开始文件下载 | 本地路径=" + localPath);

            // 构建 HTTP 文件下载桥请求载荷
            var downloadRequest = new HttpDownloadBridgeRequest
            {
                DownloadId = downloadId,
                Url = normalizedUrl,
                TargetFilePath = localPath,
                OverwriteExisting = true,
                TimeoutMilliseconds = 60000,
                Headers =
                {
                    ["User-Agent"] = "LordaFen-AI-Downloader/1.0"
                }
            };

            // The bridge writes the file to TargetFilePath, overwriting any file already there.
            var response = await AttachBridge.Services.Http.DownloadHttpFileAsync(downloadRequest, 60000).ConfigureAwait(false);

            LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] ZIP 下载结果 | Url={0} | Success={1} | SavedFilePath={2} | ErrorMessage={3} | requestId={4}", normalizedUrl, response?.Success, response?.SavedFilePath ?? string.Empty, response?.ErrorMessage ?? string.Empty, downloadId), LogLevel.Debug);

            // A null response or one reporting failure throws with the bridge's error text, which
            // the request method turns into AiImageLastError.
            if (response == null || !response.Success)
            {
                throw new InvalidOperationException("下载过程失败: " + (response?.ErrorMessage ?? "底层因子异常"));
            }

            // A reported success is not trusted alone; the file must actually exist at the
            // expected path.
            if (!File.Exists(localPath))
            {
                throw new InvalidOperationException("离线下载响应已成功，但桌面端未在沙箱目录找到下载文件。");
            }

            var fileInfo = new FileInfo(localPath);
            // The size is only logged for diagnosis; an empty file still returns its path.
            LocalLogger.Write(LoggerModules.AiGenerateVector, string.Format("[AI生图] 下载文件校验摘要 | LocalPath={0} | Size={1}", localPath, fileInfo.Length));

            return localPath;
        }
        
        /// <summary>
        /// 安全地编码下载 URL 中携带的 response-content-disposition 查询参数，避免文件名中含有的空格/括号破坏 URL 结构解析。
        /// </summary>
        /// <param name="url">原始下载链接 URL。</param>
        /// <returns>标准化编码后的下载链接 URL。</returns>
        private string NormalizeDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            const string marker = "response-content-disposition=";
            // The marker is matched case-insensitively, and everything after it to the end of the
            // URL is escaped as one value.
            var index = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return url;

            var prefix = url.Substring(0, index + marker.Length);
            var value = url.Substring(index + marker.Length);

            try
            {
                // For example "attachment; filename=a b.svg" becomes
                // "attachment%3B%20filename%3Da%20b.svg", so spaces and separators no longer break
                // the query.
                var safeContRaw = Uri.EscapeDataString(value);
                return prefix + safeContRaw;
            }
            catch
            {
                // Any escaping exception falls back to the unmodified URL rather than failing the
                // download.
                return url;
            }
        }

        /// <summary>
        /// 从下载 URL 的路径部分推导文件扩展名，供 HEAD 探测未能确定扩展名时回退使用。
        /// </summary>
        /// <param name="url">远端下载文件的 URL。</param>
        /// <returns>长度不超过 5 个字符的扩展名；无法识别时返回默认值。</returns>
        private string ResolveFallbackDownloadExtension(string url)
        {
            try
            {
                var extension = Path.GetExtension(url.Split('?')[0]);
                if (!string.IsNullOrEmpty(extension) && extension.Length <= 5)
                {
                    return extension;
                }
            }
            catch
            {
            }

            // Reached when no usable extension was found or parsing threw; the caller then builds
            // a file name without an extension.
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// 判断生成按钮当前可用性，正在生成中禁用以避免并发触发。
        /// </summary>
        /// <returns>未在生成中返回 true，否则 false。</returns>
        private bool CanGenerateAiImage()
        {
            // Mirrors the flag that the request method sets and clears, so the button is disabled
            // for exactly that span.
            return !IsAiImageGenerating;
        }

        /// <summary>
        /// 调用宿主注入的登录请求回调（未注入时无操作）。
        /// </summary>
        private void RequestAiImageLogin()
        {
            _requestLoginAction?.Invoke();
        }

        /// <summary>
        /// 判断登录引导按钮当前可用性（登录回调已注入时可用）。
        /// </summary>
        /// <returns>仅在登录回调已注入时返回 true。</returns>
        private bool CanRequestAiImageLogin()
        {
            // With no callback injected the login command stays disabled, and RequestAiImageLogin
            // would do nothing anyway.
            return _requestLoginAction != null;
        }
    }
}
