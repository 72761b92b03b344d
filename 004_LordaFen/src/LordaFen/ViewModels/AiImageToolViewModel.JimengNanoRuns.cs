/*
 * Runs the AI image page's image-generation requests and wraps saved favorite entries for display.
 * RunJimengAsync and RunNanoAsync follow the same steps. They check the prompt, normalize the
 * image size, filter the reference items and allow at most four. They can ask before repeating the
 * last identical request, then call BuildNanoHashAsync behind a busy indicator and broadcast any
 * non-empty result through ToolboxMessenger. RequestImageForProviderAsync chooses one of three
 * request paths from SelectedProviderKey, and DownloadToTempFileAsync saves a URL to a temporary
 * image file through the HTTP bridge. AiImageFavoriteEntryVm exposes a favorite's snapshot fields
 * with empty-string fallbacks and holds its name-editing state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using LordaFen.Common;
using LordaFen.Common.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Windows;
using LordaFen.Bridge;
using DrareriaInterface;
using DrareriaInterface.Cdr.Models;
using DrareriaShared.UI.Controls;
using LordaFen;
using System.Windows.Threading;
using SilverUtil.Logging;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// AI 生图页 ViewModel。
    /// </summary>
    public partial class AiImageToolViewModel : ViewModelBase
    {
        private sealed partial class DraftState
        {
            /// <summary>
            /// Each accessor reads or writes its draft field directly, with no validation and no
            /// change notification.
            /// </summary>
            public string Prompt
            {
                get { return draftPrompt; }
                set { draftPrompt = value; }
            }

            public string GetNegativePrompt()
            {
                return draftNegativePrompt;
            }

            public void SetNegativePrompt(string value)
            {
                draftNegativePrompt = value;
            }

            public string GetSecondaryText()
            {
                return draftSecondaryText;
            }

            public void SetSecondaryText(string value)
            {
                draftSecondaryText = value;
            }

            /// <summary>
            /// Returns the stored list itself, so a caller that adds to or removes from it changes
            /// the draft's reference names.
            /// </summary>
            public List<string> GetReferenceNames()
            {
                return draftReferenceNames;
            }

            public void SetReferenceNames(List<string> value)
            {
                draftReferenceNames = value;
            }
        }

        /// <summary>
        /// Holder that pairs a CDR import context with the DraftState it feeds; both values start
        /// null until their setters are called.
        /// </summary>
        private sealed class ImportScope
        {
            private CdrImportContext importContext;
            private DraftState promptInput;

            public CdrImportContext GetImportContext()
            {
                return importContext;
            }

            public void SetImportContext(CdrImportContext value)
            {
                importContext = value;
            }

            public DraftState GetPromptInput()
            {
                return promptInput;
            }

            public void SetPromptInput(DraftState value)
            {
                promptInput = value;
            }
        }

        /// <summary>
        /// Compares SelectedProviderKey case-insensitively against two table keys; a match on the
        /// first calls RequestImageUrlAsync, on the second UploadReferenceImageAsync, and any other
        /// key (null included) falls through to ParseResponseAsync.
        /// </summary>
        private async Task<string> RequestImageForProviderAsync()
        {
            if (string.Equals(SelectedProviderKey, StringTable.bgg(-533183497), StringComparison.OrdinalIgnoreCase))
            {
                return await RequestImageUrlAsync();
            }

            if (string.Equals(SelectedProviderKey, StringTable.bgg(-533183740), StringComparison.OrdinalIgnoreCase))
            {
                return await UploadReferenceImageAsync();
            }

            return await ParseResponseAsync();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; every early exit reports to the user
        /// through a toast or a dialog rather than a return value.
        /// </summary>
        private async void RunJimengAsync(string prompt, IntPtr ownerHandle, string imageSize, IList<NanoSelectedImageItem> referenceItems, bool confirmReplace)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533166750), true, 2500);
                return;
            }

            // A blank size becomes the default value; the next check also replaces any value
            // outside the three accepted sizes with that default, so later code only ever sees one
            // of the three.
            if (string.IsNullOrWhiteSpace(imageSize))
            {
                imageSize = StringTable.bgg(-533169568);
            }

            if (!string.Equals(imageSize, StringTable.bgg(-533169543), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(imageSize, StringTable.bgg(-533169568), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(imageSize, StringTable.bgg(-533169553), StringComparison.OrdinalIgnoreCase))
            {
                imageSize = StringTable.bgg(-533169568);
            }

            // A null list is treated as empty, and only items that pass
            // DelegateCache.IsNanoItemActive are counted and sent; five active items show a toast
            // and stop here.
            var items = (referenceItems ?? new List<NanoSelectedImageItem>()).Where(DelegateCache.IsNanoItemActive).ToList();
            int count = items.Count;
            if (count > 4)
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533159980), true, 2500);
                return;
            }

            // The key is built with a fixed model string rather than apiVersionKey. The dialog
            // appears only when the new key matches the one stored in jimengDefaultModel, and the
            // key is stored whenever the user does not cancel.
            if (confirmReplace)
            {
                string requestKey = BuildJimengRequestKey(prompt, StringTable.bgg(-533160772), imageSize, items);
                if (!string.IsNullOrWhiteSpace(requestKey)
                    && string.Equals(requestKey, jimengDefaultModel, StringComparison.Ordinal)
                    && MessageBox.Show(StringTable.bgg(-533157378), StringTable.bgg(-533136222), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                jimengDefaultModel = requestKey;
            }

            // With no reference items the size value stays 0; for example, 3 items use
            // GetImageSizeForCount(3).
            int sizeValue = count <= 0 ? 0 : GetImageSizeForCount(count);
            // Falls back to a table default when no Jimeng API version is selected.
            string apiVersionKey = selectedJimengApiVersion?.Key ?? StringTable.bgg(-533157214);
            BusyIndicator.Show(ownerHandle, StringTable.bgg(-533157472));
            // The finally block hides the busy indicator even if BuildNanoHashAsync throws.
            try
            {
                string result = await BuildNanoHashAsync(prompt, apiVersionKey, imageSize, items, sizeValue, ownerHandle);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    ToolboxMessenger.Current.Send(new ValueHolder(result));
                }

                // The completion toast is shown whether or not a result came back, and it is wired
                // to DelegateCache.ResetNanoItems.
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533150606), DelegateCache.ResetNanoItems, ToastKind.Info, 4500, StringTable.bgg(-533157317));
            }
            finally
            {
                BusyIndicator.Hide();
            }
        }

        /// <summary>
        /// Downloads with a 60-second timeout into a new temp path and returns that path. Any
        /// failure, including the checks below, reaches the caller as an InvalidOperationException
        /// whose inner exception holds the cause.
        /// </summary>
        private static async Task<string> DownloadToTempFileAsync(string url)
        {
            string targetPath = CreateTempImagePath();
            try
            {
                var request = new HttpDownloadBridgeRequest
                {
                    Url = url,
                    TargetFilePath = targetPath,
                    OverwriteExisting = true,
                    TimeoutMilliseconds = 60000
                };
                // The same 60000 ms limit is passed both in the request and as the call's own
                // timeout.
                HttpDownloadBridgeResponse response = await AttachBridge.Services.Http.DownloadHttpFileAsync(request, 60000);
                // Logs the URL, success flag, saved path and error text at debug level before the
                // outcome is checked.
                LocalLogger.Write(
                    StringTable.bgg(-533163166),
                    string.Format(StringTable.bgg(-533163156), url, response?.Success, response?.SavedFilePath ?? StringTable.bgg(-533174113), response?.ErrorMessage ?? string.Empty),
                    SilverUtil.Logging.LogLevel.Debug,
                    string.Empty,
                    0);
                // A null response counts as failure; the message falls back to a table string when
                // the response gives no error text.
                if (response == null || !response.Success)
                {
                    throw new InvalidOperationException(StringTable.bgg(-533163217) + (response?.ErrorMessage ?? StringTable.bgg(-533173891)));
                }

                // A reported success is still rejected if the target file does not exist on disk.
                if (!File.Exists(targetPath))
                {
                    throw new InvalidOperationException(StringTable.bgg(-533163262));
                }

                return targetPath;
            }
            catch (Exception ex)
            {
                // Wraps everything thrown in the try block, so the bridge's own exceptions and the
                // two checks above end up as inner exceptions.
                throw new InvalidOperationException(StringTable.bgg(-533163037), ex);
            }
        }

        /// <summary>
        /// Same flow as RunJimengAsync, but the caller's model (or a table default when blank) is
        /// passed to both the request key and BuildNanoHashAsync, and the image size is only
        /// defaulted when blank, not checked against allowed values.
        /// </summary>
        private async void RunNanoAsync(string prompt, IntPtr ownerHandle, string model, string imageSize, IList<NanoSelectedImageItem> referenceItems, bool confirmReplace)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533166750), true, 2500);
                return;
            }

            if (string.IsNullOrWhiteSpace(model))
            {
                model = StringTable.bgg(-533160788);
            }

            if (string.IsNullOrWhiteSpace(imageSize))
            {
                imageSize = StringTable.bgg(-533169568);
            }

            // Filters with DelegateCache.IsNanoItemRemovable instead of the active-item check used
            // for Jimeng; the limit of four is the same.
            var items = (referenceItems ?? new List<NanoSelectedImageItem>()).Where(DelegateCache.IsNanoItemRemovable).ToList();
            int count = items.Count;
            if (count > 4)
            {
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533159980), true, 2500);
                return;
            }

            int sizeValue = count <= 0 ? 0 : GetImageSizeForCount(count);
            // Compares against lastNanoRequestKey, so repeating an identical Nano request asks for
            // confirmation.
            if (confirmReplace)
            {
                string requestKey = BuildJimengRequestKey(prompt, model, imageSize, items);
                if (!string.IsNullOrWhiteSpace(requestKey)
                    && string.Equals(requestKey, lastNanoRequestKey, StringComparison.Ordinal)
                    && MessageBox.Show(StringTable.bgg(-533157378), StringTable.bgg(-533136222), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                lastNanoRequestKey = requestKey;
            }

            BusyIndicator.Show(ownerHandle, StringTable.bgg(-533157472));
            try
            {
                string result = await BuildNanoHashAsync(prompt, model, imageSize, items, sizeValue, ownerHandle);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    ToolboxMessenger.Current.Send(new ValueHolder(result));
                }

                // Here the toast callback is DelegateCache.RefreshNanoItems.
                ToastNotifier.ShowToast(ownerHandle, StringTable.bgg(-533150606), DelegateCache.RefreshNanoItems, ToastKind.Info, 4500, StringTable.bgg(-533157317));
            }
            finally
            {
                BusyIndicator.Hide();
            }
        }

        public sealed partial class AiImageFavoriteEntryVm : ViewModelBase
        {
            /// <summary>
            /// Never null: the constructor replaces a null argument with an empty DTO, so the
            /// pass-through properties below can read it without checks.
            /// </summary>
            private readonly AiImageFavoriteEntryDto dto;
            private string displayNameOverride;
            private bool isEditing;
            private string editName;
            private bool draftFlag;
            private bool isCardExpanded;

            public AiImageFavoriteEntryVm(AiImageFavoriteEntryDto dto)
            {
                this.dto = dto ?? new AiImageFavoriteEntryDto();
                // Seeds the edit buffer from the stored name so a rename starts from the current
                // value.
                EditName = this.dto.DisplayName;
            }

            public AiImageFavoriteEntryDto Dto => dto;

            public string Id => dto.Id;

            public DateTime CreatedAt => dto.CreatedAt;

            /// <summary>
            /// Snapshot may be null; every snapshot-backed property then returns an empty string.
            /// </summary>
            public string ProviderKey => dto.Snapshot?.ProviderKey ?? string.Empty;

            public string ProviderName => dto.Snapshot?.ProviderName ?? string.Empty;

            public string ProviderDisplayName => AiImageToolViewModel.ProviderKeyToDisplayName(ProviderKey);

            public string ModelKey => dto.Snapshot?.ModelKey ?? string.Empty;

            public string ModelName => dto.Snapshot?.ModelName ?? string.Empty;

            public string Prompt => dto.Snapshot?.Prompt ?? string.Empty;

            public string NegativePrompt => dto.Snapshot?.NegativePrompt ?? string.Empty;

            public bool HasNegativePrompt => !string.IsNullOrWhiteSpace(NegativePrompt);

            /// <summary>
            /// 收藏中原始参考图数量
            /// </summary>
            public int InputImageCount
            {
                // A positive stored count wins. Otherwise it counts snapshot assets that are
                // non-null and have a non-blank Path; for example, assets with paths "a", "" and
                // null give 1.
                get
                {
                    if (dto.ReferenceImageCount > 0)
                    {
                        return dto.ReferenceImageCount;
                    }

                    var list = dto.Snapshot?.InputAssets;
                    return list == null ? 0 : list.Count(x => x != null && !string.IsNullOrWhiteSpace(x.Path));
                }
            }

            public bool HasInputImages => InputImageCount > 0;

            public string InputImageCountText => "原始参考图：" + InputImageCount;

            /// <summary>
            /// The setter writes the new name into both the override and the DTO, so the saved
            /// entry carries the rename, and it raises a change only when the effective name
            /// differs.
            /// </summary>
            public string DisplayName
            {
                get { return displayNameOverride ?? dto.DisplayName; }
                set
                {
                    if ((displayNameOverride ?? dto.DisplayName) != value)
                    {
                        displayNameOverride = value;
                        dto.DisplayName = value;
                        RaisePropertyChanged(() => DisplayName);
                    }
                }
            }

            public bool IsEditingName
            {
                get { return isEditing; }
                set
                {
                    if (isEditing != value)
                    {
                        isEditing = value;
                        RaisePropertyChanged(() => IsEditingName);
                    }
                }
            }

            public string EditName
            {
                get { return editName; }
                set
                {
                    if (editName != value)
                    {
                        editName = value;
                        RaisePropertyChanged(() => EditName);
                    }
                }
            }

            /// <summary>
            /// True only when the entry does not require input assets.
            /// </summary>
            public bool CanRegenerate => !dto.RequiresInputAssets;

            /// <summary>
            /// Stores the flag without raising PropertyChanged, unlike the other settable
            /// properties.
            /// </summary>
            public bool IsDraft
            {
                get { return draftFlag; }
                set
                {
                    draftFlag = value;
                }
            }

            /// <summary>
            /// Trims, then cuts anything longer than 48 characters; a 60-character prompt becomes
            /// its first 48 characters plus "...", 51 in total.
            /// </summary>
            public string PromptShort
            {
                get
                {
                    var prompt = (Prompt ?? string.Empty).Trim();
                    return prompt.Length <= 48 ? prompt : prompt.Substring(0, 48) + "...";
                }
            }

            public string NegativePromptShort
            {
                get
                {
                    var prompt = (NegativePrompt ?? string.Empty).Trim();
                    return prompt.Length <= 48 ? prompt : prompt.Substring(0, 48) + "...";
                }
            }
        }
    }
}
