/*
 * Turns CorelDRAW bitmap selections into reference images and sends image-generation requests.
 * Small context classes each pair the owning view model with one entry or key: some change the
 * history or favourite collections and then refresh views, and others are case-insensitive key
 * predicates over option lists. The two import methods export the selected bitmap shapes to PNG
 * files inside one undoable command group and append them to the GPT or Nano image lists, up to
 * four images in total. GenerateAiImageAsync and ExecuteGptGenerate validate the prompt and state
 * before a request runs. PostJsonAsync turns every non-success HTTP outcome into an exception, and
 * authorization failures get their own exception type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using LordaFen.Bridge;
using LordaFen;
using LordaFen.Common;
using LordaFen.Common.Models;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using Corel.Interop.VGCore;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds a stored history record as a view-model entry and puts it at the head of the
        /// owner's history list.
        /// </summary>
        private sealed class HistoryDtoReplayContext
        {
            public LordaFen.Common.Models.AiImageHistoryEntryDto HistoryDto;

            public AiImageToolViewModel Owner;

            internal void AddHistoryEntry()
            {
                AiImageToolViewModel.AiImageHistoryEntryVm aiImageHistoryEntryVm = new AiImageToolViewModel.AiImageHistoryEntryVm(HistoryDto);
                aiImageHistoryEntryVm.RefreshMissingStatus();
                // Favourite state is derived from favoritedHistoryIds by the entry's Id rather than
                // taken from the stored record.
                aiImageHistoryEntryVm.IsFavorited = Owner.favoritedHistoryIds.Contains(aiImageHistoryEntryVm.Id);
                ObservableCollection<AiImageToolViewModel.AiImageHistoryEntryVm> observableCollection = Owner.historyEntries;
                // The newest entry goes first, and the loop below trims from the end. With 50
                // entries present, the insert makes 51 and the last (oldest) entry is removed,
                // which leaves 50.
                observableCollection.Insert(0, aiImageHistoryEntryVm);
                while (Owner.historyEntries.Count > 50)
                {
                    Owner.historyEntries.RemoveAt(Owner.historyEntries.Count - 1);
                }
                // Both refresh calls run after the collection change, in the same order as in
                // RemoveHistoryEntry.
                Owner.RefreshAll();
                Owner.RefreshAllViews();
            }
        }

        /// <summary>服务端授权失效异常</summary>
        private sealed class AiImageToolException : Exception
        {
            /// <summary>
            /// Passes only the message to the base class. PostJsonAsync throws it on HTTP 401 or
            /// 403, and GenerateAiImageAsync catches it by type ahead of the general handler.
            /// </summary>
            internal AiImageToolException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// A plain holder that pairs a request key with its CdrServiceHolder. It has no behaviour
        /// of its own.
        /// </summary>
        private sealed class PendingRequestContext
        {
            public string RequestKey;

            public AiImageToolViewModel.CdrServiceHolder Request;
        }

        private sealed class FavoriteCancelRenameContext
        {
            public AiImageToolViewModel Owner;

            public AiImageToolViewModel.AiImageFavoriteEntryVm Entry;

            /// <summary>
            /// Removes the favourite entry and calls only RefreshAllViews, while history removal
            /// also calls RefreshAll.
            /// </summary>
            internal void RemoveFavoriteEntry()
            {
                Owner.favoriteEntries.Remove(Entry);
                Owner.RefreshAllViews();
            }
        }

        private sealed class HistoryEntryActionContext
        {
            public AiImageToolViewModel Owner;

            public AiImageToolViewModel.AiImageHistoryEntryVm Entry;

            /// <summary>
            /// Removing an entry that is not in the list leaves it unchanged, but both refresh
            /// calls still run.
            /// </summary>
            internal void RemoveHistoryEntry()
            {
                Owner.historyEntries.Remove(Entry);
                Owner.RefreshAll();
                Owner.RefreshAllViews();
            }
        }

        private sealed class ApiVersionMatchContext
        {
            public string VersionKey;

            /// <summary>
            /// Key comparison ignores case, so a VersionKey of "v2" matches an option keyed "V2". A
            /// null VersionKey matches only a null option key.
            /// </summary>
            internal bool MatchesVersion(LordaFen.Common.Models.AiImageApiVersionOption option)
            {
                return string.Equals(option.Key, VersionKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Carries the owner and a loaded history file DTO together. It holds no logic.
        /// </summary>
        private sealed class FavoritesLoadState
        {
            public AiImageToolViewModel Owner;

            public LordaFen.Common.Models.AiImageHistoryFileDto FileDto;
        }

        private sealed class ProviderMatchContext
        {
            public LordaFen.Common.Models.AiImageRequestSnapshot RequestSnapshot;

            /// <summary>
            /// RequestSnapshot must be set before this predicate runs, because its ProviderKey is
            /// read on every call. Case is ignored in the comparison.
            /// </summary>
            internal bool MatchesProvider(AiImageProviderOption option)
            {
                return string.Equals(option.Key, RequestSnapshot.ProviderKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class FavoriteNamingContext
        {
            public AiImageToolViewModel Owner;

            public AiImageToolViewModel.AiImageHistoryEntryVm Entry;

            /// <summary>
            /// Closes the naming editor on every history entry so that at most one is open at a
            /// time. Any exception during that loop is swallowed, so the draft and open flag below
            /// are still set for Entry.
            /// </summary>
            internal void OpenFavoriteNaming()
            {
                try
                {
                    foreach (AiImageToolViewModel.AiImageHistoryEntryVm historyEntry in Owner.historyEntries)
                    {
                        if (historyEntry != null)
                        {
                            historyEntry.IsFavoriteNamingOpen = false;
                        }
                    }
                }
                catch
                {
                }
                // The name draft starts from the display name run through TruncatePrompt.
                Entry.FavoriteNameDraft = AiImageToolViewModel.TruncatePrompt(Entry.DisplayName);
                Entry.IsFavoriteNamingOpen = true;
            }
        }

        private sealed class GptQualityContext
        {
            public string SizeValue;

            /// <summary>
            /// Matches a size option by its Value, ignoring case.
            /// </summary>
            internal bool MatchesSize(LordaFen.Common.Models.AiImageSizeOption option)
            {
                return string.Equals(option.Value, SizeValue, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed partial class DraftValues
        {
            private string modelKey;

            private string modelName;

            private string sizeText;

            private string quality;

            private string ratio;

            private string style;

            private string background;

            /// <summary>
            /// The getter and setter are method overloads named ModelKey, told apart only by their
            /// parameter count. The ModelName pair below works the same way.
            /// </summary>
            public string ModelKey()
            {
                return modelKey;
            }

            public void ModelKey(string value)
            {
                modelKey = value;
            }

            public string ModelName()
            {
                return modelName;
            }

            public void ModelName(string value)
            {
                modelName = value;
            }
        }

        /// <summary>
        /// Serializes the payload to JSON and sends it through the bridge HTTP service. The checks
        /// run in order: null response, transport failure, 401/403, any status other than 200, then
        /// a blank body. Only a 200 response with a non-blank body is parsed.
        /// </summary>
        private async Task<JObject> PostJsonAsync(string url, object payload, int timeoutMilliseconds)
        {
            HttpProxyRequest httpProxyRequest = new HttpProxyRequest
            {
                Method = "POST",
                Url = url,
                Body = JsonConvert.SerializeObject(payload),
                TimeoutMilliseconds = timeoutMilliseconds,
                Headers = new Dictionary<string, string>
                {
                    ["Content-Type"] = "application/json;charset=utf-8"
                }
            };
            // The full serialized body is written to the Info log before sending.
            LocalLogger.Write("AiGenerateImageInvoker", "POST → " + url + " | body=" + httpProxyRequest.Body, SilverUtil.Logging.LogLevel.Info, string.Empty, 0);
            // The timeout is given both on the request object and as the call argument.
            HttpProxyResponse httpProxyResponse = await AttachBridge.Services.Http.SendHttpRequestAsync(httpProxyRequest, timeoutMilliseconds);
            if (httpProxyResponse == null)
            {
                throw new InvalidOperationException("响应为空");
            }
            if (!httpProxyResponse.Success)
            {
                throw new InvalidOperationException(httpProxyResponse.ErrorMessage ?? "HTTP 请求失败");
            }
            // Authorization failures get their own exception type so GenerateAiImageAsync can call
            // authSession.ResetSession() and show the message without a prefix. This check comes after the
            // transport check, so a failed transport never reaches it.
            if (httpProxyResponse.StatusCode == 401 || httpProxyResponse.StatusCode == 403)
            {
                throw new AiImageToolException("网络授权已失效，请重新启动应用");
            }
            // Every other status, including other 2xx codes such as 204, throws with just the
            // code, for example "HTTP 204".
            if (httpProxyResponse.StatusCode != 200)
            {
                throw new InvalidOperationException($"HTTP {httpProxyResponse.StatusCode}");
            }
            if (string.IsNullOrWhiteSpace(httpProxyResponse.Body))
            {
                throw new InvalidOperationException("响应内容为空");
            }
            LocalLogger.Write("AiGenerateImageInvoker", $"HTTP {url} 完成 | Status={httpProxyResponse.StatusCode} | BodyLen={httpProxyResponse.Body?.Length ?? 0}", SilverUtil.Logging.LogLevel.Info, string.Empty, 0);
            // JObject.Parse needs a JSON object at the top level. A 200 response whose body is an
            // array, such as "[1]", throws a parse exception here.
            return JObject.Parse(httpProxyResponse.Body);
        }

        /// <summary>
        /// Runs as async void, so exceptions that escape the try block below reach no caller.
        /// </summary>
        private async void ImportSelectedBitmapsToGpt()
        {
            Application cdrApplication = AttachBridge.CdrApplication;
            ICdrService cdrService = CdrServiceLocator.Current;
            // The owner window comes from the service when one exists, otherwise from the
            // application's main window, and is IntPtr.Zero when neither exists.
            IntPtr ownerHandle = cdrService != null ? cdrService.GetHostWindowHandle() : (cdrApplication != null ? (IntPtr)cdrApplication.AppWindow.Handle : IntPtr.Zero);
            if (cdrApplication == null && cdrService != null)
            {
                // When there is a service but no application object, the work goes to
                // ProcessCdrShapesAsync with a limit of 10 and the current count. The direct path
                // below caps the list at four.
                await ProcessCdrShapesAsync(cdrService, ownerHandle, StringResources.bgg(-533160185), AddOtherImageFromCdr, 10, gptSelectedImages.Count);
                return;
            }
            Document document = cdrApplication != null ? cdrApplication.ActiveDocument : null;
            if (cdrApplication == null)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533178312), true, 3000);
                return;
            }
            if (document == null)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533178363), true, 3000);
                return;
            }
            ShapeRange selection = cdrApplication.ActiveSelectionRange;
            if (selection == null || selection.Count == 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533159947), true, 3000);
                return;
            }
            // With 3 images already selected, remaining is 1 and the loop stops after one import.
            // With 5 or more, Math.Max gives 0 and the limit toast is shown.
            int remaining = Math.Max(0, 4 - gptSelectedImages.Count);
            if (remaining <= 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533159980), true, 3000);
                return;
            }
            int importedCount = 0;
            bool commandGroupStarted = false;
            try
            {
                // The exports run inside one command group. The flag is set only after
                // BeginCommandGroup succeeds, so the finally block ends only a group that actually
                // began.
                document.BeginCommandGroup(StringResources.bgg(-533160005));
                commandGroupStarted = true;
                // Optimization stays on during the loop. The finally block turns it off on every
                // exit, including the early return when Shapes is null.
                cdrApplication.Optimization = true;
                Shapes shapes = selection.Shapes;
                if (shapes == null)
                {
                    ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533160042), true, 3000);
                    return;
                }
                // The Shapes collection is 1-based. The loop stops at its count or once the
                // remaining slots are filled.
                for (int i = 1; i <= shapes.Count && importedCount < remaining; i++)
                {
                    Shape shape = shapes[i];
                    // Shapes that are not bitmaps are skipped and do not count toward the limit.
                    if (shape != null && shape.Type == cdrShapeType.cdrBitmapShape)
                    {
                        string exportedPath = ReservedMarker2.ExportShapeToFile(cdrApplication, shape, StringResources.bgg(-533160185), ReservedMarker2.ExportFormat.Png, 2048, 2048);
                        // An export counts only if it returned a non-blank path to a file that
                        // exists.
                        if (!string.IsNullOrWhiteSpace(exportedPath) && File.Exists(exportedPath))
                        {
                            // GPT images are added without an import context, unlike the Nano
                            // path.
                            gptSelectedImages.Add(NanoSelectedImageItem.FromFile(exportedPath, null));
                            importedCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, the toast shows its message and the method returns. The
                // zero-import toast below is then skipped, but the finally block still runs.
                ToastNotifier.ShowToast(ownerHandle, ex.Message, true, 3500);
                return;
            }
            finally
            {
                cdrApplication.Optimization = false;
                if (commandGroupStarted)
                {
                    try
                    {
                        // Errors from ending the group are swallowed so that cleanup cannot throw
                        // out of this async void method.
                        document.EndCommandGroup();
                    }
                    catch
                    {
                    }
                }
            }
            // Reached only when the loop finishes without an exception and no bitmap was exported.
            if (importedCount == 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533160055), true, 3000);
            }
        }

        /// <summary>
        /// Returns an empty string without throwing when a generation is already running or the
        /// reference check fails. A blank prompt or a missing size sets AiImageLastError and
        /// throws. Otherwise it returns the downloaded path, or an empty string when no file was
        /// produced.
        /// </summary>
        public async Task<string> GenerateAiImageAsync()
        {
            if (IsAiImageGenerating)
            {
                return string.Empty;
            }
            if (!ValidateReuseReferenceCount())
            {
                return string.Empty;
            }
            AiImageLastError = string.Empty;
            if (string.IsNullOrWhiteSpace(AiImagePrompt))
            {
                AiImageLastError = StringResources.bgg(-533166750);
                throw new Exception(StringResources.bgg(-533166750));
            }
            if (SelectedAiImageSize == null)
            {
                AiImageLastError = StringResources.bgg(-533162976);
                throw new Exception(StringResources.bgg(-533162976));
            }
            // SaveCurrentRequestToHistory is skipped for the provider matching the first key, and
            // for the second key only while IsJimeng45Selected is true. Every other provider
            // records the request before generating.
            if (!string.Equals(SelectedProviderKey, StringResources.bgg(-533183497), StringComparison.OrdinalIgnoreCase)
                && (!string.Equals(SelectedProviderKey, StringResources.bgg(-533183740), StringComparison.OrdinalIgnoreCase) || !IsJimeng45Selected))
            {
                SaveCurrentRequestToHistory();
            }
            try
            {
                // The generating flag is set through RunOnUiThread. The finally block clears
                // IsAiImageGenerating on the calling thread.
                RunOnUiThread(MarkAiImageGenerating);
                string imagePath = await DownloadImageAsync();
                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                {
                    // Newest path first, capped at five. With five stored, the insert makes six
                    // and the last one is dropped.
                    GeneratedImagePaths.Insert(0, imagePath);
                    if (GeneratedImagePaths.Count > 5)
                    {
                        GeneratedImagePaths.RemoveAt(GeneratedImagePaths.Count - 1);
                    }
                    return imagePath;
                }
            }
            catch (AiImageToolException ex)
            {
                // Only the authorization exception reaches this branch. The session call runs
                // before the message is rethrown, so the next attempt starts from whatever state
                // ResetSession() leaves.
                authSession.ResetSession();
                // The authorization message is rethrown as a plain Exception without a prefix.
                // Other failures below get a resource-string prefix. Callers therefore see the
                // base Exception type in both cases.
                AiImageLastError = ex.Message;
                throw new Exception(ex.Message);
            }
            catch (Exception ex)
            {
                AiImageLastError = ex.Message;
                throw new Exception(StringResources.bgg(-533166593) + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the return inside the try block and both rethrows.
                IsAiImageGenerating = false;
            }
            // Reached when DownloadImageAsync returns an empty path or a path whose file does not
            // exist.
            return string.Empty;
        }

        private static async Task<string> HashTextAsync(string filePath, string fileName)
        {
            // Awaits TempFileUploader.UploadAsync and returns its string result unchanged, passing
            // null for the last two arguments.
            return await TempFileUploader.UploadAsync(filePath, fileName, null, null);
        }

        /// <summary>
        /// Follows the same flow as the GPT import, but the service-only path passes a limit of 4.
        /// Each image carries its CorelDRAW placement, the window is refreshed afterwards, and
        /// success shows a count toast.
        /// </summary>
        private async void ImportSelectedBitmapsToNano()
        {
            Application cdrApplication = AttachBridge.CdrApplication;
            ICdrService cdrService = CdrServiceLocator.Current;
            IntPtr ownerHandle = cdrService != null ? cdrService.GetHostWindowHandle() : (cdrApplication != null ? (IntPtr)cdrApplication.AppWindow.Handle : IntPtr.Zero);
            if (cdrApplication == null && cdrService != null)
            {
                // The Nano limit of 4 is passed here too, and nanoSelectedImages.Count is the
                // starting count.
                await ProcessCdrShapesAsync(cdrService, ownerHandle, StringResources.bgg(-533163839), AddNanoImageFromCdr, 4, nanoSelectedImages.Count);
                return;
            }
            Document document = cdrApplication != null ? cdrApplication.ActiveDocument : null;
            if (cdrApplication == null)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533178312), true, 3000);
                return;
            }
            if (document == null)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533178363), true, 3000);
                return;
            }
            ShapeRange selection = cdrApplication.ActiveSelectionRange;
            if (selection == null || selection.Count == 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533159947), true, 3000);
                return;
            }
            int remaining = Math.Max(0, 4 - nanoSelectedImages.Count);
            if (remaining <= 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533159980), true, 3000);
                return;
            }
            int importedCount = 0;
            bool commandGroupStarted = false;
            try
            {
                document.BeginCommandGroup(StringResources.bgg(-533163850));
                commandGroupStarted = true;
                cdrApplication.Optimization = true;
                Shapes shapes = selection.Shapes;
                if (shapes == null)
                {
                    ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533160042), true, 3000);
                    return;
                }
                for (int i = 1; i <= shapes.Count && importedCount < remaining; i++)
                {
                    Shape shape = shapes[i];
                    if (shape != null && shape.Type == cdrShapeType.cdrBitmapShape)
                    {
                        string exportedPath = ReservedMarker2.ExportShapeToFile(cdrApplication, shape, StringResources.bgg(-533163839), ReservedMarker2.ExportFormat.Png, 2048, 2048);
                        if (!string.IsNullOrWhiteSpace(exportedPath) && File.Exists(exportedPath))
                        {
                            // Records the document, page and layer names with the shape's size and
                            // its left/bottom position. A missing layer or page gives null names
                            // through the null-conditional chain.
                            CdrImportContext importContext = new CdrImportContext
                            {
                                DocumentName = document != null ? document.Name : null,
                                PageName = shape != null ? shape.Layer?.Page?.Name : null,
                                LayerName = shape != null ? shape.Layer?.Name : null,
                                Width = shape.SizeWidth,
                                Height = shape.SizeHeight,
                                Left = shape.LeftX,
                                Bottom = shape.BottomY
                            };
                            nanoSelectedImages.Add(NanoSelectedImageItem.FromFile(exportedPath, importContext));
                            importedCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ToastNotifier.ShowToast(ownerHandle, ex.Message, true, 3500);
                return;
            }
            finally
            {
                cdrApplication.Optimization = false;
                if (commandGroupStarted)
                {
                    try
                    {
                        if (document != null)
                        {
                            document.EndCommandGroup();
                        }
                    }
                    catch
                    {
                    }
                }
                // Refreshes the active window after the command group ends, and also on the error
                // and early-return paths.
                cdrApplication.ActiveWindow?.Refresh();
            }
            if (importedCount <= 0)
            {
                // The failure toast uses a 3500 ms duration, the same as the exception toast.
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533164013), true, 3500);
            }
            else
            {
                // Shows the number of images actually imported. This can be below the selection
                // size when non-bitmap shapes were skipped or the limit was reached.
                ToastNotifier.ShowToast(ownerHandle, string.Format(StringResources.bgg(-533163808), importedCount), false, 2000);
            }
        }

        /// <summary>
        /// Checks the feature, then the reference count, then the prompt, then the image count, in
        /// that order. A repeat of the last submitted request needs confirmation before it is saved
        /// to history and sent.
        /// </summary>
        private async void ExecuteGptGenerate()
        {
            if (!HasAiPaintingFeature())
            {
                return;
            }
            if (!ValidateReuseReferenceCount())
            {
                return;
            }
            Application cdrApplication = AttachBridge.CdrApplication;
            IntPtr ownerHandle;
            // Without an application object the handle stays IntPtr.Zero even when a service
            // exists. The import methods check the service first instead.
            if (cdrApplication == null)
            {
                ownerHandle = IntPtr.Zero;
            }
            else
            {
                ICdrService cdrService = CdrServiceLocator.Current;
                if (cdrService == null)
                {
                    ownerHandle = (IntPtr)cdrApplication.AppWindow.Handle;
                }
                else
                {
                    ownerHandle = cdrService.GetHostWindowHandle();
                }
            }
            // The prompt is trimmed before the check and before use, so a whitespace-only prompt
            // is rejected.
            string prompt = (AiImagePrompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                AiImageLastError = StringResources.bgg(-533157629);
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533166750), true, 2500);
                return;
            }
            // Exactly four images are allowed. Only five or more are refused.
            if (gptSelectedImages.Count > 4)
            {
                ToastNotifier.ShowToast(ownerHandle, StringResources.bgg(-533159980), true, 2500);
                return;
            }
            DraftValues request = BuildGptRequest();
            // Copies the list so the hash, the history entry and the request all use the same
            // image set, even if gptSelectedImages changes during the await.
            List<NanoSelectedImageItem> images = gptSelectedImages.ToList();
            string requestHash = ComputeGptRequestHash(prompt, request, images);
            // A blank hash skips the duplicate check. A hash equal to the last submitted one opens
            // a Yes/No box, and any answer other than Yes cancels.
            if (!string.IsNullOrWhiteSpace(requestHash)
                && string.Equals(requestHash, gptDefaultModel, StringComparison.Ordinal)
                && System.Windows.MessageBox.Show(StringResources.bgg(-533157378), StringResources.bgg(-533136222), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
            // gptDefaultModel holds the last submitted request hash. It is stored before the
            // request runs, so sending the same request again asks for confirmation even if the
            // earlier attempt failed.
            gptDefaultModel = requestHash;
            SaveHistoryEntry(prompt, request, images);
            await RunGptRequestAsync(ownerHandle, prompt, request, images, false);
        }

        /// <summary>
        /// Loads each path as Base64 one at a time and keeps successes in input order. A null
        /// sequence gives an empty list. Blank paths, blank results and paths whose load throws are
        /// left out, so the result can be shorter than the input.
        /// </summary>
        private async Task<List<string>> ProcessPathsAsync(IEnumerable<string> paths)
        {
            List<string> result;
            List<string> list = new List<string>();
            
            if (paths == null)
            {
                result = list;
            }
            else
            {
                foreach (string text in paths)
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    try
                    {
                        string text2 = await AiImageToolViewModel.LoadImageBase64Async(text);
                        if (!string.IsNullOrWhiteSpace(text2))
                        {
                            list.Add(text2);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged, and the loop goes on to the next path.
                        LocalLogger.Error("AiGenerateImageInvoker", $"上传素材格式失败: {ex.Message}", string.Empty, 0);
                    }
                }
                result = list;
            }
            return result;
        }
    }
}
