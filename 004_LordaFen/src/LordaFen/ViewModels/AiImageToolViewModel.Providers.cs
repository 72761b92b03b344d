/*
 * Holds the provider-selection part of an image-generation view model and the helpers it shares.
 * It exposes bindable prompts, sizes, state and commands, and builds the provider list. It creates
 * one cached view per provider on demand and keeps a separate selected size for the "qwen" and
 * "jimeng" keys. SelectedAiImageSize reads whichever of those two sizes matches the current
 * provider key. The helpers send proxied JSON HTTP requests, downscale images into temp files and
 * turn base64 text into temp image files. Login-state events are marshalled to the UI thread, and
 * Cleanup detaches that handler again.
 */
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Services;
using LordaFen.Views;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataObject = System.Windows.DataObject;
using Brush = System.Windows.Media.Brush;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Size = System.Drawing.Size;
using TextBlock = System.Windows.Controls.TextBlock;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Trims the prompt, treating null as empty, and keeps at most the first 24 characters. For
        /// example, a 30-character prompt returns its first 24 characters, and null returns an
        /// empty string.
        /// </summary>
        private static string TruncatePrompt(string prompt)
        {
            string normalizedPrompt = (prompt ?? string.Empty).Trim();
            if (normalizedPrompt.Length <= 24)
            {
                return normalizedPrompt;
            }

            return normalizedPrompt.Substring(0, 24);
        }

        /// <summary>
        /// Returns the original path unchanged when it is blank, the file is missing, maxEdge is
        /// zero or negative, or the long edge already fits. Otherwise it writes a scaled PNG copy
        /// to the temp folder and returns that path. New paths are added to tempFiles when the list
        /// is non-null, so the caller can delete them later.
        /// </summary>
        private static string ResizeImageFile(string imagePath, int maxEdge, List<string> tempFiles)
        {
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath) || maxEdge <= 0)
            {
                return imagePath;
            }

            // Image.FromFile keeps the source file open until it is disposed. The using block
            // releases it on every return path, including the early return below.
            using (var original = Image.FromFile(imagePath))
            {
                int width = original.Width;
                int height = original.Height;
                int longEdge = Math.Max(width, height);
                if (longEdge <= maxEdge)
                {
                    return imagePath;
                }

                // Both sides share one scale factor, which keeps the aspect ratio. For example,
                // 4000x3000 with maxEdge 2048 gives a scale of 0.512 and an output of 2048x1536.
                double scale = (double)maxEdge / longEdge;
                // The lower bound of 1 keeps a very thin image from rounding a side to zero. For
                // example, 10000x3 at maxEdge 100 would round its height to 0, so the height
                // becomes 1.
                int nextWidth = Math.Max(1, (int)Math.Round(width * scale));
                int nextHeight = Math.Max(1, (int)Math.Round(height * scale));
                using (var resized = new Bitmap(nextWidth, nextHeight))
                using (var graphics = Graphics.FromImage(resized))
                {
                    // These four settings select high-quality bicubic resampling for the downscale
                    // drawn below.
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.DrawImage(original, 0, 0, nextWidth, nextHeight);

                    // A new Guid per call keeps concurrent resizes from overwriting each other.
                    // The output is always PNG, whatever the source format was.
                    string outputPath = Path.Combine(Path.GetTempPath(), $"cdr-ai-shape-{Guid.NewGuid()}.png");
                    resized.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    tempFiles?.Add(outputPath);
                    return outputPath;
                }
            }
        }

        /// <summary>
        /// Like the other simple properties here, the setter raises PropertyChanged only when the
        /// value actually changes.
        /// </summary>
        public string AiImagePrompt
        {
            get { return aiImagePrompt; }
            set
            {
                if (aiImagePrompt != value)
                {
                    aiImagePrompt = value;
                    RaisePropertyChanged(nameof(AiImagePrompt));
                }
            }
        }

        public string AiImageNegativePrompt
        {
            get { return aiImageNegativePrompt; }
            set
            {
                if (aiImageNegativePrompt != value)
                {
                    aiImageNegativePrompt = value;
                    RaisePropertyChanged(nameof(AiImageNegativePrompt));
                }
            }
        }

        /// <summary>
        /// The setter is private and raises a notification only when a different collection
        /// instance is assigned.
        /// </summary>
        public ObservableCollection<AiImageSizeOption> QwenAiImageSizeOptions
        {
            get { return qwenSizeOptions; }
            private set
            {
                if (!ReferenceEquals(qwenSizeOptions, value))
                {
                    qwenSizeOptions = value;
                    RaisePropertyChanged(nameof(QwenAiImageSizeOptions));
                }
            }
        }

        public ObservableCollection<AiImageSizeOption> JimengAiImageSizeOptions
        {
            get { return jimengSizeOptions; }
            private set
            {
                if (!ReferenceEquals(jimengSizeOptions, value))
                {
                    jimengSizeOptions = value;
                    RaisePropertyChanged(nameof(JimengAiImageSizeOptions));
                }
            }
        }

        /// <summary>
        /// This is the single binding point for the chosen size. The "jimeng" key reads
        /// jimengSelectedSize, and every other key reads qwenSelectedSize. For example, with the
        /// "gpt" provider active, the getter returns qwenSelectedSize. The setter writes only the
        /// field that belongs to the current key.
        /// </summary>
        public AiImageSizeOption SelectedAiImageSize
        {
            get
            {
                return SelectedProviderKey == "jimeng" ? jimengSelectedSize : qwenSelectedSize;
            }
            private set
            {
                bool isJimeng = SelectedProviderKey == "jimeng";
                AiImageSizeOption current = isJimeng ? jimengSelectedSize : qwenSelectedSize;
                if (ReferenceEquals(current, value))
                {
                    return;
                }
                if (isJimeng)
                {
                    jimengSelectedSize = value;
                }
                else
                {
                    qwenSelectedSize = value;
                }
                RaisePropertyChanged(nameof(SelectedAiImageSize));
            }
        }

        /// <summary>
        /// CanGenerate depends on this flag, so changing it tells generateCommand to re-query
        /// whether it can execute.
        /// </summary>
        public bool IsAiImageGenerating
        {
            get { return isGenerating; }
            set
            {
                if (isGenerating != value)
                {
                    isGenerating = value;
                    RaisePropertyChanged(nameof(IsAiImageGenerating));
                    generateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// This value is recomputed from authSession on every read and has no backing field.
        /// Bindings see a new value only when a change notification for it is raised somewhere
        /// else.
        /// </summary>
        public bool IsAiImageLoginRequired
        {
            get { return !authSession.IsUserLoggedIn(); }
        }

        public string AiImageLastError
        {
            get { return lastError; }
            set
            {
                if (lastError != value)
                {
                    lastError = value;
                    RaisePropertyChanged(nameof(AiImageLastError));
                }
            }
        }

        /// <summary>
        /// Each command is a read-only getter over a field, so bindings always receive the same
        /// command instance.
        /// </summary>
        public RelayCommand PrefillAiImageExampleCommand
        {
            get { return prefillExampleCommand; }
        }

        public RelayCommand<AiImageSizeOption> SelectQwenAiImageSizeCommand
        {
            get { return selectQwenSizeCommand; }
        }

        public RelayCommand<AiImageSizeOption> SelectJimengAiImageSizeCommand
        {
            get { return selectJimengSizeCommand; }
        }

        public RelayCommand<AiImageApiVersionOption> SelectJimengApiVersionCommand
        {
            get { return selectApiVersionCommand; }
        }

        public RelayCommand<AiImageApiVersionOption> SelectNanoModelCommand
        {
            get { return selectNanoModelCommand; }
        }

        public RelayCommand GenerateAiImageCommand
        {
            get { return generateCommand; }
        }

        public RelayCommand ClearAiImageHistoryCommand
        {
            get { return clearHistoryCommand; }
        }

        public RelayCommand RequestAiImageLoginCommand
        {
            get { return requestLoginCommand; }
        }

        /// <summary>
        /// Stores the callback used to request a login. It then raises CanExecuteChanged so any
        /// CanExecute logic that depends on the callback is evaluated again.
        /// </summary>
        public void ConfigureLoginRequest(Action loginAction)
        {
            this.loginAction = loginAction;
            requestLoginCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Builds the five provider options in a fixed order and selects "qwen" by default.
        /// </summary>
        private void InitializeProviders()
        {
            var providerOptions = new List<AiImageProviderOption>
            {
                new AiImageProviderOption("nano", "nano-banana"),
                new AiImageProviderOption("gpt", "gpt-image"),
                new AiImageProviderOption("jimeng", "即梦图片"),
                new AiImageProviderOption("qwen", "千问图片"),
                new AiImageProviderOption("minimaxi", "海螺图片")
            };

            AiImageProviders = new ObservableCollection<AiImageProviderOption>(providerOptions);
            // Falls back to the first option if no "qwen" key exists; the list defined just above
            // always contains one. IsSelected is then set explicitly on the chosen option.
            SelectedAiImageProvider = AiImageProviders.FirstOrDefault(x => x.Key == "qwen") ?? AiImageProviders.FirstOrDefault();
            if (SelectedAiImageProvider != null)
            {
                SelectedAiImageProvider.IsSelected = true;
            }
        }

        /// <summary>
        /// Ignores null and a re-selection of the current provider, so the SelectedAiImageProvider
        /// setter runs only on an actual change.
        /// </summary>
        private void SelectProvider(AiImageProviderOption provider)
        {
            if (provider == null || ReferenceEquals(provider, SelectedAiImageProvider))
            {
                return;
            }
            SelectedAiImageProvider = provider;
        }

        /// <summary>
        /// Each provider's view is created once and cached. The "nano" and "minimaxi" views bind
        /// directly to this view model. The "jimeng", "gpt" and "qwen" views get their own child
        /// view model, which is constructed with this instance as its parent.
        /// </summary>
        private void ApplyProviderView()
        {
            try
            {
                LocalLogger.Write(LocalLogger.AiImageChannel, "[AI生图 UI] UpdateAiImageProviderView" + SelectedProviderKey, LogLevel.Debug);
                switch (SelectedProviderKey)
                {
                    case "nano":
                        if (nanoView == null)
                        {
                            nanoView = new AiImageNanoView();
                            nanoView.DataContext = this;
                            LocalLogger.Write(LocalLogger.AiImageChannel, "[AI生图 UI] 创建 AiImageNanoView", LogLevel.Debug);
                        }
                        SelectedProviderView = nanoView;
                        break;
                    case "jimeng":
                        if (jimengView == null)
                        {
                            jimengView = new AiImageJimengView();
                            jimengViewModel = new AiImageJimengViewModel(this);
                            jimengView.DataContext = jimengViewModel;
                            LocalLogger.Write(LocalLogger.AiImageChannel, "[AI生图 UI] 创建 AiImageJimengView", LogLevel.Debug);
                        }
                        SelectedProviderView = jimengView;
                        break;
                    case "minimaxi":
                        if (otherAiView == null)
                        {
                            otherAiView = new AiImageOtherAiView();
                            otherAiView.DataContext = this;
                            LocalLogger.Write(LocalLogger.AiImageChannel, "[AI生图 UI] 创建 AiImageOtherAiView", LogLevel.Debug);
                        }
                        SelectedProviderView = otherAiView;
                        break;
                    case "gpt":
                        if (gptView == null)
                        {
                            gptView = new AiImageGptView();
                            gptViewModel = new AiImageGptViewModel(this);
                            gptView.DataContext = gptViewModel;
                            LocalLogger.Write(LocalLogger.AiImageChannel, "[AI生图 UI] 创建 AiImageGptView", LogLevel.Debug);
                        }
                        SelectedProviderView = gptView;
                        break;
                    // Covers "qwen" and any unrecognized key, so an unknown key shows the qwen
                    // view.
                    default:
                        if (qwenView == null)
                        {
                            qwenView = new AiImageQwenView();
                            qwenViewModel = new AiImageQwenViewModel(this);
                            qwenView.DataContext = qwenViewModel;
                            LocalLogger.Write(LocalLogger.AiImageChannel, "[AI生图 UI] 创建 AiImageQwenView", LogLevel.Debug);
                        }
                        SelectedProviderView = qwenView;
                        break;
                }
                // Raised after the switch because the SelectedAiImageSize getter chooses its
                // backing field by provider key, so its value may now come from a different field.
                RaisePropertyChanged(nameof(SelectedAiImageSize));
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows it, so the caller still sees the exception.
                LocalLogger.Error(LocalLogger.AiImageChannel, "[AI生图 UI] UpdateAiImageProviderView 异常：" + ex, string.Empty);
                throw;
            }
        }

        /// <summary>
        /// Value holds the text that GetImageSize parses, and the second argument is the display
        /// label. Each call returns new instances, so reference checks in the select methods match
        /// only options taken from the same collection.
        /// </summary>
        private static IEnumerable<AiImageSizeOption> GetQwenSizeOptions()
        {
            return new[]
            {
                new AiImageSizeOption("2048x2048", "2048 x 2048"),
                new AiImageSizeOption("2304x1728", "2304 x 1728"),
                new AiImageSizeOption("2496x1664", "2496 x 1664"),
                new AiImageSizeOption("2048x2688", "2048 x 2688"),
                new AiImageSizeOption("2688x1536", "2688 x 1536"),
                new AiImageSizeOption("3136x1344", "3136 x 1344"),
                new AiImageSizeOption("1568x672", "1568 x 672")
            };
        }

        /// <summary>
        /// The jimeng list has its own sizes, separate from the qwen list. Its selection is tracked
        /// through jimengSelectedSize.
        /// </summary>
        private static IEnumerable<AiImageSizeOption> GetJimengSizeOptions()
        {
            return new[]
            {
                new AiImageSizeOption("2048x2048", "2048 x 2048"),
                new AiImageSizeOption("3136x1344", "3136 x 1344"),
                new AiImageSizeOption("2560x1440", "2560 x 1440"),
                new AiImageSizeOption("2026x2026", "2026 x 2026")
            };
        }

        /// <summary>
        /// Fills both prompts with sample texts through the property setters, so bound fields
        /// update.
        /// </summary>
        private void PrefillExamplePrompts()
        {
            AiImagePrompt = "一辆成都现代有轨电车行驶在绿树成荫的道路上，彩灯点缀，清新明亮";
            AiImageNegativePrompt = "低分辨率，错误，最差质量，低质量，残缺，多余手指，比例不良";
        }

        /// <summary>
        /// Clears IsSelected on every item before marking the new option, which leaves exactly one
        /// item highlighted among the collection's items. The size notification is raised only when
        /// the active key is exactly "qwen".
        /// </summary>
        private void SelectQwenSize(AiImageSizeOption option)
        {
            if (option == null || ReferenceEquals(option, qwenSelectedSize) || QwenAiImageSizeOptions == null)
            {
                return;
            }

            foreach (var item in QwenAiImageSizeOptions)
            {
                item.IsSelected = false;
            }

            option.IsSelected = true;
            qwenSelectedSize = option;
            if (SelectedProviderKey == "qwen")
            {
                RaisePropertyChanged(nameof(SelectedAiImageSize));
            }
        }

        /// <summary>
        /// Uses the same single-selection pattern as SelectQwenSize, applied to the jimeng list,
        /// and notifies only while "jimeng" is the active key.
        /// </summary>
        private void SelectJimengSize(AiImageSizeOption option)
        {
            if (option == null || ReferenceEquals(option, jimengSelectedSize) || JimengAiImageSizeOptions == null)
            {
                return;
            }

            foreach (var item in JimengAiImageSizeOptions)
            {
                item.IsSelected = false;
            }

            option.IsSelected = true;
            jimengSelectedSize = option;
            if (SelectedProviderKey == "jimeng")
            {
                RaisePropertyChanged(nameof(SelectedAiImageSize));
            }
        }

        /// <summary>
        /// Follows the same single-selection pattern for the jimeng API version list. It raises no
        /// size notification.
        /// </summary>
        private void SelectJimengVersion(AiImageApiVersionOption option)
        {
            if (option == null || ReferenceEquals(option, SelectedJimengApiVersion) || JimengApiVersions == null)
            {
                return;
            }
            foreach (var item in JimengApiVersions)
            {
                item.IsSelected = false;
            }
            option.IsSelected = true;
            SelectedJimengApiVersion = option;
        }

        /// <summary>
        /// Also resets NanoSelectedAspectRatio to empty, so an aspect ratio chosen for the previous
        /// model does not carry over to the new one.
        /// </summary>
        private void SelectNanoModel(AiImageApiVersionOption option)
        {
            if (option == null || ReferenceEquals(option, SelectedNanoModel) || NanoModelOptions == null)
            {
                return;
            }
            foreach (var item in NanoModelOptions)
            {
                item.IsSelected = false;
            }
            option.IsSelected = true;
            SelectedNanoModel = option;
            NanoSelectedAspectRatio = "";
        }

        /// <summary>
        /// Generation is allowed whenever no generation is running. The IsAiImageGenerating setter
        /// re-queries this check.
        /// </summary>
        private bool CanGenerate()
        {
            return !IsAiImageGenerating;
        }

        /// <summary>
        /// Prompts are cleared to empty, not to the sample texts set by PrefillExamplePrompts.
        /// Results, the error text and the reuse template are also cleared.
        /// </summary>
        private void ResetAiImageState()
        {
            AiImagePrompt = string.Empty;
            AiImageNegativePrompt = string.Empty;
            AiImageLastError = string.Empty;
            // Clears the collection in place rather than assigning a new one, so anything holding
            // a reference to it sees it empty.
            GeneratedImagePaths.Clear();
            ClearReuseTemplate();
        }

        /// <summary>
        /// Sends the request through the bridge's HTTP service and parses the reply as a JSON
        /// object. A blank method defaults to GET, and a null or empty status list defaults to 200
        /// only. Checks run in this order: null response, transport failure, 401 or 403, unexpected
        /// status, then blank body. For example, a POST that returns 201 with the default list
        /// throws an error that reports status 201. A body that is a JSON array or not JSON at all
        /// makes JObject.Parse throw.
        /// </summary>
        private static JObject SendProxyRequest(string method, string url, object payload, int timeoutMs, int[] expectedStatusCodes)
        {
            if (string.IsNullOrWhiteSpace(method))
            {
                method = "GET";
            }

            if (expectedStatusCodes == null || expectedStatusCodes.Length == 0)
            {
                expectedStatusCodes = new[] { 200 };
            }

            var request = new HttpProxyRequest
            {
                Method = method,
                Url = url,
                TimeoutMilliseconds = timeoutMs
            };

            // Only methods other than GET and DELETE carry a body, so the payload is ignored for
            // those two. A null payload still sends the JSON Content-Type header, with a null
            // body.
            if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase))
            {
                request.Body = payload == null ? null : JsonConvert.SerializeObject(payload);
                request.Headers = new Dictionary<string, string>
                {
                    ["Content-Type"] = "application/json"
                };
            }

            // The full request body is written to the log at Info level.
            LocalLogger.Write(LocalLogger.AiImageChannel, $"[AI生图桥接] 请求：Method=\"{method}\" Url=\"{url}\" Body=\"{request.Body}\"", LogLevel.Info);
            HttpProxyResponse response = AttachBridge.Services.Http.SendHttpRequest(request, timeoutMs);
            if (response == null)
            {
                throw new InvalidOperationException("AI生图请求失败：未获得响应");
            }
            if (!response.Success)
            {
                throw new InvalidOperationException(response.ErrorMessage ?? "AI生图请求失败");
            }
            // This check comes before the expected-status check, so 401 or 403 raises
            // AiImageToolException even if the caller listed those codes. Callers can catch that
            // exception type separately from the InvalidOperationException cases.
            if (response.StatusCode == 401 || response.StatusCode == 403)
            {
                throw new AiImageToolException("登录已失效，请重新登录");
            }
            if (!expectedStatusCodes.Contains(response.StatusCode))
            {
                throw new InvalidOperationException($"AI生图请求失败，HTTP状态码：{response.StatusCode}");
            }
            if (string.IsNullOrWhiteSpace(response.Body))
            {
                throw new InvalidOperationException("AI生图请求返回空内容");
            }
            LocalLogger.Write(LocalLogger.AiImageChannel, $"[AI生图桥接] 完成：Method=\"{method}\" Url=\"{url}\" HttpStatus={response.StatusCode} BodyLength={(response.Body?.Length ?? 0)}", LogLevel.Info);
            return JObject.Parse(response.Body);
        }

        /// <summary>
        /// Parses the selected size text into a width and a height, splitting on x, X, * or ×. For
        /// example, "2304x1728" gives 2304 by 1728. It returns Size.Empty when no size is selected,
        /// when there are not exactly two parts, or when a part is not an integer. "2048x" becomes
        /// one part after empty entries are removed, so it also returns Size.Empty.
        /// </summary>
        private Size GetImageSize()
        {
            var sizeText = SelectedAiImageSize?.Value;
            if (string.IsNullOrWhiteSpace(sizeText))
            {
                return Size.Empty;
            }
            var parts = sizeText.Split(new[] { 'x', 'X', '*', '×' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return Size.Empty;
            }
            if (int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height))
            {
                return new Size(width, height);
            }
            return Size.Empty;
        }

        /// <summary>
        /// Runs the action inline when there is no dispatcher or the caller is already on its
        /// thread. Otherwise it uses the synchronous Invoke, which blocks the calling thread until
        /// the action finishes. A null action does nothing.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (action == null)
            {
                return;
            }
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// The auth session may raise this event from any thread, so the state refresh is routed
        /// through RunOnUiThread.
        /// </summary>
        private void OnLoginStateChanged(object sender, EventArgs e)
        {
            RunOnUiThread(RaiseGenerationStateChanged);
        }

        /// <summary>
        /// Detaches the login handler before the base cleanup, so the auth session stops calling
        /// into this view model.
        /// </summary>
        public override void Cleanup()
        {
            authSession.RemoveChangedHandler(OnLoginStateChanged);
            base.Cleanup();
        }

        /// <summary>
        /// Removes a data-URL prefix, decodes the rest and writes the raw bytes to a file ending in
        /// .png, whatever the real image format is. Invalid base64 is rethrown as
        /// InvalidOperationException, with the FormatException as its inner exception. A null
        /// payload passes null to Convert.FromBase64String, which throws ArgumentNullException, and
        /// that exception is not wrapped.
        /// </summary>
        private static string SaveBase64ToTempFile(string payload)
        {
            string normalized = StripDataUrlPrefix(payload);
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(normalized);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("当前 Base64 数据格式无效，无法作为参考图。", ex);
            }

            string tempFile = CreateTempImagePath();
            File.WriteAllBytes(tempFile, bytes);
            return tempFile;
        }

        private static string CreateTempImagePath()
        {
            // The directory is created on demand, and CreateDirectory also creates any missing
            // parent folders.
            string directory = Path.Combine(Path.GetTempPath(), "CoraDraw", "AiImageReference");
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // File names carry a timestamp with millisecond precision and no other unique part, so
            // two calls within the same millisecond produce the same path.
            return Path.Combine(directory, $"ai-image-ref-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        }

        /// <summary>
        /// Null or empty input is returned unchanged, and any other input is trimmed. If the text
        /// starts with "data:", case-insensitively, and contains a comma, the text after the first
        /// comma is returned. For example, "data:image/png;base64,AAAA" becomes "AAAA". Text
        /// without the prefix is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string StripDataUrlPrefix(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = value.Trim();
            int commaIndex = value.IndexOf(',');
            if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
            {
                return value.Substring(commaIndex + 1);
            }

            return value;
        }
    }
}
