using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using DrareriaShared.UI.Controls;
using GalaSoft.MvvmLight;
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Services.AiImage;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>Submit endpoint of the task-based generations (nano-banana, Jimeng 4.5); the
        /// result arrives in the task centre.</summary>
        private const string AiImageTaskSubmitUrl = "/ai_image/task/submit";

        /// <summary>Direct generation of nano-banana and of the other Jimeng versions.</summary>
        private const string NanoGenerateUrl = "/ai_image/nano_banana/generate";
        private const string JimengGenerateUrl = "/ai_image/jimeng/generate";

        /// <summary>Favourite ids of history entries, by the history id carried in the favourite's
        /// snapshot; rebuilt with each favourites page.</summary>
        private readonly Dictionary<string, string> _pendingMetadataToTaskIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys match regardless of case, so "NANO" also maps to nano-banana.
        /// </summary>
        private static readonly Dictionary<string, string> ProviderDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["nano"] = "nano-banana",
            ["gpt"] = "gpt-image",
            ["jimeng"] = "即梦图片",
            ["qwen"] = "千问图片",
            ["minimaxi"] = "海螺图片"
        };

        /// <summary>The provider's display name; an unknown key shows as itself.</summary>
        public static string ProviderKeyToDisplayName(string providerKey)
        {
            // A blank key shows as empty text rather than echoing the whitespace.
            if (string.IsNullOrWhiteSpace(providerKey))
            {
                return string.Empty;
            }
            string name;
            // An unknown key shows unchanged. For example, "abc" displays as "abc".
            return ProviderDisplayNames.TryGetValue(providerKey, out name) ? name : providerKey;
        }

        public int HistoryCurrentPage => currentPage;

        public int VisibleHistoryCount => historyIdFilter.Count;

        public bool HistoryHasMore => hasMorePages;

        public bool HistoryCanGoPrev => CanGoHistoryPrev();

        public bool HistoryCanGoNext => CanGoHistoryNext();

        public bool HasHistoryItems => historyCount > 0;

        public bool HasFavoriteItems => favoriteEntries.Count > 0;

        public int ActiveHistoryItemCount => historyCount;

        private void InitializeNanoOptions()
        {
            NanoModelOptions = new ObservableCollection<AiImageApiVersionOption>
            {
                new AiImageApiVersionOption { Key = StringTable.Get(-533160788), Label = "nano-banana Pro", Cost = 20 },
                new AiImageApiVersionOption { Key = "nano-banana", Label = "nano-banana", Cost = 10 }
            };
            // The first option is the default selection.
            SelectNanoModel(NanoModelOptions[0]);
            NanoSelectedAspectRatio = nanoAspectRatioList[0];
        }

        private void InitializeQwenOptions()
        {
            QwenAiImageSizeOptions = new ObservableCollection<AiImageSizeOption>(GetQwenSizeOptions());
            IndexOptions(QwenAiImageSizeOptions);
            // An empty size list passes null to the selector.
            SelectQwenSize(QwenAiImageSizeOptions.FirstOrDefault());
        }

        private void InitializeJimengOptions()
        {
            JimengAiImageSizeOptions = new ObservableCollection<AiImageSizeOption>(GetJimengSizeOptions());
            IndexOptions(JimengAiImageSizeOptions);
            SelectJimengSize(JimengAiImageSizeOptions.FirstOrDefault());
            JimengApiVersions = new ObservableCollection<AiImageApiVersionOption>
            {
                new AiImageApiVersionOption { Key = StringTable.Get(-533160772), Label = StringTable.Get(-533159745), Cost = 12 },
                new AiImageApiVersionOption { Key = StringTable.Get(-533157214), Label = "即梦 3.0", Cost = 8 }
            };
            SelectJimengVersion(JimengApiVersions[0]);
        }

        private void InitializeGptOptions()
        {
            gptModelOptions.Clear();
            foreach (var model in GptImageCatalog.Models)
            {
                gptModelOptions.Add(new AiImageApiVersionOption { Key = model.Item1, Label = model.Item2, Cost = model.Item3 });
            }
            gptSizeOptions.Clear();
            foreach (var size in GptImageCatalog.Sizes)
            {
                gptSizeOptions.Add(new AiImageSizeOption(size, size));
            }
            gptQualityOptions.Clear();
            foreach (var quality in GptImageCatalog.Qualities)
            {
                gptQualityOptions.Add(new AiImageSizeOption(quality, quality));
            }
            // Indexing runs after the lists are filled, so each Index equals the option's final
            // position.
            IndexOptions(gptSizeOptions);
            IndexOptions(gptQualityOptions);
            SelectGptModel(gptModelOptions.FirstOrDefault());
            SelectGptSize(gptSizeOptions.FirstOrDefault());
            SelectGptQuality(gptQualityOptions.FirstOrDefault());
            // The second resolution is the default, so the catalogue must list at least two.
            GptSelectedResolution = GptImageCatalog.Resolutions[1];
        }

        /// <summary>The Index of each option is its position; the generic generation sends it.</summary>
        private static void IndexOptions(IList<AiImageSizeOption> options)
        {
            // This must run again whenever a list is refilled or reordered, or the sent Index will
            // no longer match the shown position.
            for (int i = 0; i < options.Count; i++)
            {
                options[i].Index = i;
            }
        }

        private void InitializeHistory()
        {
            // Paging starts at page 1.
            currentPage = 1;
            hasMorePages = false;
            historyCount = 0;
            historyIdFilter.Clear();
            favoritedHistoryIds.Clear();
            favoriteIdByHistoryId.Clear();
        }

        /// <summary>A model change restores the quality last picked for that model.</summary>
        private void OnGptModelChanged(string modelKey)
        {
            string quality;
            // When no quality was stored for the new model, the current quality stays selected.
            if (!string.IsNullOrWhiteSpace(modelKey) && gptQualityByModel.TryGetValue(modelKey, out quality))
            {
                SelectGptQuality(quality);
            }
        }

        private void RaiseGenerationStateChanged()
        {
            RaisePropertyChanged(nameof(IsAiImageLoginRequired));
            RaisePropertyChanged(nameof(IsAiImageGenerating));
            // Both commands re-query CanExecute, since login and generating state decide which one
            // is enabled.
            generateCommand.RaiseCanExecuteChanged();
            requestLoginCommand.RaiseCanExecuteChanged();
        }

        private void CopyPrompt(string prompt)
        {
            CopyText(prompt, "提示词已复制");
        }

        private void CopyNegativePrompt(string negativePrompt)
        {
            CopyText(negativePrompt, "反向提示词已复制");
        }

        private bool CanApplyHistoryEntry(AiImageHistoryEntryVm entry)
        {
            // Entries without a snapshot have no settings to restore.
            return entry.Dto != null && entry.Dto.Snapshot != null;
        }

        private static bool IsNanoReferenceItem(NanoSelectedImageItem item)
        {
            // The file must still exist at the moment of the check, not only when it was added.
            return item != null && !string.IsNullOrWhiteSpace(item.OriginalPath) && File.Exists(item.OriginalPath);
        }

        private static Window GetHostWindow()
        {
            // The toolbox view is preferred. The main window is the fallback, and the result is
            // null when neither exists.
            return LordaFen.Views.CoraToolBoxView.Current ?? Application.Current?.MainWindow;
        }

        /// <summary>Loads a favourites page, then takes the favourite keys of the history entries
        /// from it.</summary>
        private void ReloadFavorites(int? pageIndex)
        {
            // A null or non-positive page keeps the current favourites page. For example,
            // ReloadFavorites(null) reloads the same page.
            if (pageIndex.HasValue && pageIndex.Value > 0)
            {
                favoritePageIndex = pageIndex.Value;
            }
            // The page loads off the UI thread. Applying the keys touches bound collections and
            // properties, so it is marshalled back.
            Task.Run(() =>
            {
                LoadHistoryPage(favoritePageIndex, favoritePageSize);
                RunOnUiThread(ApplyFavoriteKeys);
            });
        }

        private void ApplyFavoriteKeys()
        {
            // Both sets are rebuilt from scratch, so a favourite that has gone from the page no
            // longer marks its entry.
            favoritedHistoryIds.Clear();
            favoriteIdByHistoryId.Clear();
            foreach (var pair in _pendingMetadataToTaskIdMap)
            {
                favoritedHistoryIds.Add(pair.Key);
                favoriteIdByHistoryId[pair.Key] = pair.Value;
            }
            // Every history entry is updated, clearing the flag of entries no longer in the map.
            foreach (var entry in historyEntries)
            {
                entry.IsFavorited = favoritedHistoryIds.Contains(entry.Id);
            }
            RaisePropertyChanged(nameof(HasFavoriteItems));
        }

        /// <summary>Generate button: Jimeng 4.5 runs as a task with its reference images; every
        /// other provider generates directly and the image is placed in CorelDRAW.</summary>
        private async void RunGenerationAsync()
        {
            if (!HasAiPaintingFeature())
            {
                return;
            }
            // Jimeng 4.5 goes to the task flow and returns at once. Its result is not placed into
            // CorelDRAW here.
            if (string.Equals(SelectedProviderKey, "jimeng", StringComparison.OrdinalIgnoreCase) && IsJimeng45Selected)
            {
                GenerateJimengImages();
                return;
            }
            try
            {
                string path = await GenerateAiImageAsync();
                // An empty path means nothing was generated, so nothing is placed.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    await PlaceInCdrAsync(path);
                }
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        /// <summary>Imports the generated file into the active CorelDRAW document.</summary>
        private async Task PlaceInCdrAsync(string path)
        {
            ICdrService service = CdrServiceLocator.Current;
            // Without a CorelDRAW service the file is still kept, and its path is shown instead of
            // being imported.
            if (service == null)
            {
                ShowToast("图片已生成：" + path, ToastKind.Success);
                return;
            }
            var import = new CdrImportFileContext { cdrService = service, filePath = path };
            // The import runs on the thread pool.
            bool imported = await Task.Run(new Func<bool>(import.RunImport));
            // The second argument marks the toast as an error only when the import failed.
            ShowToastForError(imported ? "图片已置入 CorelDRAW" : "图片置入 CorelDRAW 失败", !imported);
        }

        private async Task<string> DownloadImageAsync()
        {
            return await RequestImageForProviderAsync();
        }

        /// <summary>The generic generation (qwen, minimaxi).</summary>
        private async Task<string> ParseResponseAsync()
        {
            return await GenerateAndUploadAsync();
        }

        /// <summary>nano-banana generated directly with its reference images.</summary>
        private async Task<string> RequestImageUrlAsync()
        {
            List<string> images = await UploadReferencesAsync(nanoSelectedImages.Where(IsNanoReferenceItem).ToList(), GetImageSizeForCount(nanoSelectedImages.Count));
            var payload = new
            {
                prompt = (AiImagePrompt ?? string.Empty).Trim(),
                model = SelectedNanoModel?.Key ?? StringTable.bgg(-533160788),
                resolution = nanoImageSize,
                aspectRatio = nanoAspectRatio,
                images
            };
            return await ReadGeneratedImageAsync(await PostJsonAsync(NanoGenerateUrl, payload, 120000));
        }

        /// <summary>The Jimeng versions other than 4.5, generated directly at the selected size.</summary>
        private async Task<string> UploadReferenceImageAsync()
        {
            System.Drawing.Size size = GetImageSize();
            var payload = new
            {
                prompt = (AiImagePrompt ?? string.Empty).Trim(),
                negativePrompt = (AiImageNegativePrompt ?? string.Empty).Trim(),
                model = SelectedJimengApiVersion?.Key ?? StringTable.bgg(-533157214),
                width = size.Width,
                height = size.Height
            };
            return await ReadGeneratedImageAsync(await PostJsonAsync(JimengGenerateUrl, payload, 120000));
        }

        /// <summary>
        /// Reads { code, desc, data } of a direct generation: every image in data (URL or Base64)
        /// is saved locally and the first path returned.
        /// </summary>
        private async Task<string> ReadGeneratedImageAsync(JObject response)
        {
            // A missing code reads as 0 and falls through to the generic failure. 20001 is checked
            // first because only AiImageToolException makes the submitting callers reset the login
            // session.
            int code = response.Value<int?>("code").GetValueOrDefault();
            if (code == 20001)
            {
                throw new AiImageToolException(response.Value<string>("desc") ?? "登录已失效，请重新登录");
            }
            if (code != 10000)
            {
                throw new InvalidOperationException(response.Value<string>("desc") ?? "生成失败");
            }
            JToken data = response["data"];
            // data may be the image list itself or an object carrying an images array. Anything
            // else is read as a single image below, and a null data yields a single null entry.
            JArray list = data == null ? null : (data as JArray ?? data["images"] as JArray);
            List<string> paths = await ProcessPathsAsync(list == null ? new[] { ExtractImageData(data) } : list.Select(ExtractImageData));
            // The call is treated as failed when nothing usable comes back, even though code was
            // 10000.
            if (paths.Count == 0)
            {
                throw new InvalidOperationException("生成结果中没有图片");
            }
            return paths[0];
        }

        /// <summary>An image in a reply: the text itself, or the image/url/imageUrl member of an
        /// object, or the first entry of an images array.</summary>
        private static string ExtractImageData(JToken data)
        {
            if (data == null)
            {
                return null;
            }
            if (data.Type == JTokenType.String)
            {
                return data.Value<string>();
            }
            if (data.Type == JTokenType.Array)
            {
                // Only the first element of an array is used; an empty array gives null.
                return data.Count() > 0 ? ExtractImageData(data.First) : null;
            }
            if (data.Type != JTokenType.Object)
            {
                return null;
            }
            // The members are tried in this order: image, url, imageUrl, and then a nested images
            // array.
            return data.Value<string>("image") ?? data.Value<string>("url") ?? data.Value<string>("imageUrl") ?? ExtractImageData(data["images"]);
        }

        /// <summary>An image given as a URL is downloaded to a temp file.</summary>
        private static async Task<string> ConvertBase64Async(string url)
        {
            return await DownloadToTempFileAsync(url);
        }

        /// <summary>
        /// Uploads the reference images (each scaled to maxEdge when larger; 0 keeps the size) and
        /// returns their URLs in order.
        /// </summary>
        private static async Task<List<string>> UploadReferencesAsync(IList<NanoSelectedImageItem> items, int maxEdge)
        {
            var urls = new List<string>();
            var tempFiles = new List<string>();
            try
            {
                foreach (var item in items)
                {
                    // tempFiles is handed in so that any copy made for scaling is deleted in the
                    // finally block, whether or not the uploads succeed.
                    string path = ResizeImageFile(item.SourcePath, maxEdge, tempFiles);
                    // Uploads run one after another, so urls keeps the order of items.
                    urls.Add(await HashTextAsync(path, LocalLogger.AiImageChannel));
                }
            }
            finally
            {
                foreach (string temp in tempFiles)
                {
                    // A file that cannot be deleted is ignored, so cleanup never replaces the
                    // upload's own result or exception.
                    try { File.Delete(temp); } catch { }
                }
            }
            return urls;
        }

        /// <summary>
        /// Submits a task generation (nano-banana or Jimeng 4.5) and returns its task id. Expired
        /// logins and failures are shown as toasts and give an empty id.
        /// </summary>
        private async Task<string> BuildNanoHashAsync(string prompt, string model, string imageSize, IList<NanoSelectedImageItem> items, int maxEdge, IntPtr ownerHandle)
        {
            try
            {
                List<string> images = await UploadReferencesAsync(items, maxEdge);
                var payload = new
                {
                    provider = SelectedProviderKey,
                    model,
                    prompt,
                    resolution = imageSize,
                    aspectRatio = nanoAspectRatio,
                    images
                };
                return ReadTaskId(await PostJsonAsync(AiImageTaskSubmitUrl, payload, 120000));
            }
            catch (AiImageToolException ex)
            {
                // An expired login (code 20001) arrives as AiImageToolException. The session is
                // reset so the next attempt asks for a login.
                authSession.ResetSession();
                ToastNotifier.ShowToast(ownerHandle, ex.Message, true, 3500);
            }
            catch (Exception ex)
            {
                ToastNotifier.ShowToast(ownerHandle, ex.Message, true, 3500);
            }
            // An empty id is the only failure signal to the caller; the error has already been
            // shown.
            return string.Empty;
        }

        /// <summary>Submits a gpt-image task with the captured settings.</summary>
        private async Task RunGptRequestAsync(IntPtr ownerHandle, string prompt, DraftValues request, IList<NanoSelectedImageItem> images, bool confirmReplace)
        {
            BusyIndicator.Show(ownerHandle, StringTable.bgg(-533157472));
            try
            {
                List<string> urls = await UploadReferencesAsync(images.Where(IsNanoReferenceItem).ToList(), GetImageSizeForCount(images.Count));
                var payload = new
                {
                    model = request.ModelKey(),
                    prompt,
                    size = request.Size(),
                    quality = request.Style(),
                    background = request.Background,
                    resolution = request.IsV25ExtendedModel() ? request.Ratio() : null,
                    aspectRatio = request.ComputeAspectRatio(),
                    images = urls
                };
                string taskId = ReadTaskId(await PostJsonAsync(request.ResolveEndpointUrl(), payload, 120000));
                if (!string.IsNullOrWhiteSpace(taskId))
                {
                    // The task id is announced through the messenger only when one was read.
                    ToolboxMessenger.Current.Send(new ValueHolder(taskId));
                }
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533150606), DelegateCache.RefreshNanoItems, ToastKind.Info, 4500, StringTable.bgg(-533157317));
            }
            catch (AiImageToolException ex)
            {
                authSession.ResetSession();
                ToastNotifier.ShowToast(ownerHandle, ex.Message, true, 3500);
            }
            catch (Exception ex)
            {
                ToastNotifier.ShowToast(ownerHandle, ex.Message, true, 3500);
            }
            finally
            {
                // Hiding the indicator in finally keeps it from staying up after any failure.
                BusyIndicator.Hide();
            }
        }

        private void RunNanoRequestAsync(IntPtr ownerHandle, string prompt, string model, string imageSize, IList<NanoSelectedImageItem> images, bool confirmReplace)
        {
            RunNanoAsync(prompt, ownerHandle, model, imageSize, images, confirmReplace);
        }

        private void RunJimengRequestAsync(IntPtr ownerHandle, string prompt, string imageSize, IList<NanoSelectedImageItem> images, bool confirmReplace)
        {
            RunJimengAsync(prompt, ownerHandle, imageSize, images, confirmReplace);
        }

        /// <summary>{ code: 10000, data: { taskId } }; 20001 is an expired login.</summary>
        private static string ReadTaskId(JObject response)
        {
            int code = response.Value<int?>("code").GetValueOrDefault();
            if (code == 20001)
            {
                throw new AiImageToolException(response.Value<string>("desc") ?? "登录已失效，请重新登录");
            }
            if (code != 10000)
            {
                throw new InvalidOperationException(response.Value<string>("desc") ?? "提交失败");
            }
            JToken data = response["data"];
            // data may be the id as plain text or an object with taskId or task_id.
            string taskId = data == null ? null : (data.Type == JTokenType.String ? data.Value<string>() : data.Value<string>("taskId") ?? data.Value<string>("task_id"));
            if (string.IsNullOrWhiteSpace(taskId))
            {
                // A successful code without an id is still a failure, so a successful return
                // always carries a non-blank id.
                throw new InvalidOperationException("提交结果中没有任务号");
            }
            return taskId;
        }

        /// <summary>
        /// Exports the selected bitmaps through the CorelDRAW service (when no VGCore application is
        /// at hand) and adds each one with add, up to four images in the list.
        /// </summary>
        private async Task ProcessCdrShapesAsync(ICdrService service, IntPtr ownerHandle, string namePrefix, Action<string, CdrShapeInfo> add, int maxSelection, int currentCount)
        {
            // The selection is read off the calling thread; a null result is treated like an empty
            // selection.
            List<CdrShapeInfo> selection = await Task.Run(() => service.GetSelection());
            if (selection == null || selection.Count == 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.Get(-533159947), true, 3000);
                return;
            }
            // The reference list holds at most four images. For example, with three already listed
            // only one more is imported, and with four or more the user is told and nothing is
            // exported.
            int remaining = Math.Max(0, 4 - currentCount);
            if (remaining <= 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.Get(-533159980), true, 3000);
                return;
            }
            string folder = Path.Combine(Path.GetTempPath(), "CoraDraw", "AiImageReference");
            Directory.CreateDirectory(folder);
            int imported = 0;
            // Only the first maxSelection shapes of the selection are looked at.
            for (int i = 0; i < selection.Count && i < maxSelection && imported < remaining; i++)
            {
                CdrShapeInfo shape = selection[i];
                if (shape == null || !shape.IsBitmap)
                {
                    continue;
                }
                // Each export gets a fresh 32-hex-digit name, so repeated imports into the shared
                // folder never overwrite an earlier file.
                string fileName = namePrefix + "-" + Guid.NewGuid().ToString("N");
                // This is copied into a local so the export lambda captures this iteration's
                // value. The service is given i + 1, so the first shape of the selection goes as
                // 1.
                int index = i + 1;
                ExportItemOutcome outcome = await Task.Run(() => service.ExportSelectionItem(index, folder, "png", fileName, null, 2048, 300));
                // The path is built the same way the export was asked for (folder, fileName,
                // "png"). An item counts only when the call reports success and the file is really
                // there.
                string path = Path.Combine(folder, fileName + ".png");
                if (outcome != null && outcome.IsSuccess && File.Exists(path))
                {
                    add(path, shape);
                    imported++;
                }
            }
            if (imported <= 0)
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.Get(-533164013), true, 3500);
            }
            else
            {
                ToastNotifier.ShowToast(ownerHandle, string.Format(StringTable.Get(-533163808), imported), false, 2000);
            }
        }

        /// <summary>Filters and toast actions handed around as method groups.</summary>
        private static class DelegateCache
        {
            public static bool IsNanoItemActive(NanoSelectedImageItem item)
            {
                // This checks SourcePath, whereas IsNanoReferenceItem checks OriginalPath.
                return item != null && !string.IsNullOrWhiteSpace(item.SourcePath) && File.Exists(item.SourcePath);
            }

            public static bool IsNanoItemRemovable(NanoSelectedImageItem item)
            {
                return IsNanoItemActive(item);
            }

            /// <summary>The toast's action opens the task centre.</summary>
            public static void ResetNanoItems()
            {
                ToolboxMessenger.Current.Send(new ValueHolder(null));
            }

            public static void RefreshNanoItems()
            {
                ToolboxMessenger.Current.Send(new ValueHolder(null));
            }
        }

        /// <summary>Un-favourites a history entry on the server (the favourite's id is known).</summary>
        private sealed class ApiCallContext
        {
            public FavoriteNamingContext Context;
            public string ReferenceIds;

            internal void SendRequestAndApply()
            {
                AiImageToolViewModel owner = Context.Owner;
                try
                {
                    var payload = new { ids = new[] { ReferenceIds } };
                    JObject response = SendProxyRequest(StringTable.Get(-533177776), StringTable.Get(-533160501), payload, 30000, new[] { 200 });
                    // A null response reads as code 0 and is reported as a failure.
                    int code = (response?.Value<int?>(StringTable.Get(-533180142))).GetValueOrDefault();
                    if (code != 10000)
                    {
                        throw new InvalidOperationException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160263));
                    }
                    // Local favourite state changes on the UI thread only after the server
                    // confirms. On failure the entry stays favourited.
                    owner.RunOnUiThread(() =>
                    {
                        owner.favoritedHistoryIds.Remove(Context.Entry.Id);
                        owner.favoriteIdByHistoryId.Remove(Context.Entry.Id);
                        Context.Entry.IsFavorited = false;
                    });
                    // The favourites page is reloaded afterwards so the id map matches the server
                    // again.
                    owner.ReloadFavorites(null);
                }
                catch (Exception ex)
                {
                    // A null message falls back to the text after the prefix.
                    owner.ShowToastForError(string.Concat(StringTable.Get(-533160274), ex.Message ?? StringTable.Get(-533182466)), true);
                }
            }
        }

        /// <summary>Closes the favourite-naming editor of a history entry.</summary>
        private sealed class FavoriteNamingReset
        {
            public AiImageHistoryEntryVm Entry;

            internal void ClearNamingFlags()
            {
                Entry.IsFavoriteNamingOpen = false;
                Entry.IsFavoriteNamingSaving = false;
                Entry.FavoriteNameDraft = string.Empty;
            }
        }

        /// <summary>Saves a history entry as a favourite under the name typed for it.</summary>
        private sealed class FavoriteNameSaveContext
        {
            public AiImageHistoryEntryVm Entry;
            public AiImageToolViewModel Owner;
            public string Name;

            internal void ApplyDraftName()
            {
                Entry.FavoriteNameDraft = Name;
            }

            internal void MarkSaving()
            {
                Entry.IsFavoriteNamingSaving = true;
            }

            internal void SubmitFavoriteName()
            {
                // The history id travels in the snapshot, so the favourite can be found again for
                // this entry.
                AiImageRequestSnapshot snapshot = CloneSnapshot(Entry.Dto.Snapshot);
                // A null asset list becomes an empty one so the count below never meets null.
                snapshot.InputAssets = Entry.Dto.Snapshot?.InputAssets ?? new List<AiImageInputAssetRef>();
                snapshot.Extras["__callRecordToken"] = Entry.Id;
                var favorite = new AiImageFavoriteEntryVm(new AiImageFavoriteEntryDto
                {
                    DisplayName = Name,
                    Snapshot = snapshot,
                    ReferenceImageCount = snapshot.InputAssets.Count(a => a != null && !string.IsNullOrWhiteSpace(a.Path))
                });
                // The same add-favourite call as a draft favourite's; it reloads the first
                // favourites page, from which the entry's favourite key is taken.
                new FavoriteRenameContext { favoriteEntry = favorite, prompt = Name, owner = Owner }.SubmitGeneration();
                // The editor flags are cleared and the favourite keys re-applied on the UI thread,
                // after the add call has returned.
                Owner.RunOnUiThread(() =>
                {
                    Entry.IsFavoriteNamingSaving = false;
                    Entry.IsFavoriteNamingOpen = false;
                    Owner.ApplyFavoriteKeys();
                });
            }
        }

        /// <summary>The CorelDRAW service a pending request was started with.</summary>
        private sealed class CdrServiceHolder
        {
            public DrareriaInterface.Cdr.ICdrService Service;
        }

        /// <summary>
        /// 参考图列表中的一张图：来源文件、从 CorelDRAW 导出时的导入上下文。
        /// </summary>
        public sealed class NanoSelectedImageItem : ViewModelBase
        {
            private NanoSelectedImageItem(string path, CdrImportContext importContext)
            {
                // Both paths start as the same file.
                OriginalPath = path;
                SourcePath = path;
                FileName = Path.GetFileName(path);
                ImportContext = importContext;
            }

            public static NanoSelectedImageItem FromFile(string path, CdrImportContext importContext)
            {
                return new NanoSelectedImageItem(path, importContext);
            }

            /// <summary>The file the user picked or CorelDRAW exported.</summary>
            public string OriginalPath { get; private set; }

            /// <summary>The file sent with the request and shown as the thumbnail.</summary>
            public string SourcePath { get; private set; }

            public string FileName { get; private set; }

            /// <summary>Where the shape came from in CorelDRAW; null for a picked file.</summary>
            public CdrImportContext ImportContext { get; private set; }

            public AiImageInputAssetRef ToRequestInputAsset()
            {
                return new AiImageInputAssetRef
                {
                    Type = AiImageInputAssetType.ReferenceImage,
                    Path = OriginalPath,
                    DisplayName = FileName,
                    Role = "reference"
                };
            }
        }

        /// <summary>
        /// 历史记录卡片（本地历史文件中的一条）；与 <see cref="AiImageFavoriteEntryVm"/> 同构。
        /// </summary>
        public sealed partial class AiImageHistoryEntryVm : ViewModelBase
        {
            private readonly AiImageHistoryEntryDto dto;
            private string missingSummary = string.Empty;
            private bool isFavorited;
            private bool isFavoriteNamingOpen;
            private bool isFavoriteNamingSaving;
            private string favoriteNameDraft;

            public AiImageHistoryEntryVm(AiImageHistoryEntryDto dto)
            {
                // A null dto is replaced with an empty one, so the properties below never
                // dereference null.
                this.dto = dto ?? new AiImageHistoryEntryDto();
            }

            public AiImageHistoryEntryDto Dto => dto;

            public string Id => dto.Id;

            public DateTime CreatedAt => dto.CreatedAt;

            public string ProviderKey => dto.Snapshot?.ProviderKey ?? string.Empty;

            public string ProviderName => dto.Snapshot?.ProviderName ?? string.Empty;

            public string ProviderDisplayName => AiImageToolViewModel.ProviderKeyToDisplayName(ProviderKey);

            public string ModelKey => dto.Snapshot?.ModelKey ?? string.Empty;

            public string ModelName => dto.Snapshot?.ModelName ?? string.Empty;

            public string Prompt => dto.Snapshot?.Prompt ?? string.Empty;

            public string NegativePrompt => dto.Snapshot?.NegativePrompt ?? string.Empty;

            public string DisplayName => BuildHistoryEntryTitle(this);

            /// <summary>Names of the reference files that are gone; empty when all exist.</summary>
            public string MissingSummary => missingSummary;

            /// <summary>Only entries whose reference files all still exist can be generated again.</summary>
            public bool CanRegenerate => missingSummary.Length == 0;

            public void RefreshMissingStatus()
            {
                // Assets without a path are ignored rather than reported as missing.
                var missing = (dto.Snapshot?.InputAssets ?? new List<AiImageInputAssetRef>())
                    .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Path) && !File.Exists(a.Path))
                    .Select(a => string.IsNullOrWhiteSpace(a.DisplayName) ? Path.GetFileName(a.Path) : a.DisplayName)
                    .ToList();
                // For example, missing a.png and b.png gives "原图缺失：a.png、b.png".
                missingSummary = missing.Count == 0 ? string.Empty : "原图缺失：" + string.Join("、", missing);
                // CanRegenerate is derived from the same field, so both are raised together.
                RaisePropertyChanged(nameof(MissingSummary));
                RaisePropertyChanged(nameof(CanRegenerate));
            }

            public AiImageHistoryEntryDto ToDto()
            {
                return dto;
            }

            public bool IsFavorited
            {
                get { return isFavorited; }
                set { Set(ref isFavorited, value); }
            }

            public bool IsFavoriteNamingOpen
            {
                get { return isFavoriteNamingOpen; }
                set { Set(ref isFavoriteNamingOpen, value); }
            }

            public bool IsFavoriteNamingSaving
            {
                get { return isFavoriteNamingSaving; }
                set { Set(ref isFavoriteNamingSaving, value); }
            }

            public string FavoriteNameDraft
            {
                get { return favoriteNameDraft; }
                set { Set(ref favoriteNameDraft, value); }
            }
        }
    }
}
