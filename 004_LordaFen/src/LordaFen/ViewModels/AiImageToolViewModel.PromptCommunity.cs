/*
 * Captures the AI image tool's current settings into request snapshots, exposes the history and
 * favorites filters, paging and commands, and opens the prompt community window, whose chosen
 * template is applied back as a snapshot. BuildRequestSnapshot branches on the selected provider
 * key ("nanobanana", "jimeng", "bailian" or any other) to fill the model, resolution and reference
 * input assets. SaveHistoryEntry then overlays captured draft values and reference items before
 * passing an entry to ReplayHistoryDto. Applying a template records a reuse context (provider key,
 * expected reference image count, name), which ValidateReuseReferenceCount compares with the
 * selected images, asking through a dialog when they differ.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Interop;
using DrareriaInterface.Cdr.Models;
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Common.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.Views;
using LordaFen.Services;
using SilverUtil.Logging;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Overlays model, size and quality values from a DraftValues onto an existing snapshot,
        /// storing each null value as an empty string. A null snapshot or null state leaves
        /// everything unchanged.
        /// </summary>
        private void CopySettingsToSnapshot(AiImageRequestSnapshot snapshot, DraftValues state)
        {
            if (snapshot == null || state == null)
            {
                return;
            }

            snapshot.ModelKey = state.ModelKey() ?? string.Empty;
            snapshot.ModelName = state.ModelName() ?? string.Empty;
            snapshot.SizeValue = state.Size() ?? string.Empty;
            snapshot.SizeLabel = state.Quality() ?? string.Empty;
            // For models that are not V25-extended, Resolution is cleared to empty, so any value
            // already on the snapshot is dropped.
            snapshot.Resolution = state.IsV25ExtendedModel() ? (state.Ratio() ?? string.Empty) : string.Empty;
            if (state.IsV25ExtendedModel())
            {
                // An existing Extras dictionary is kept and only these two keys are overwritten. A
                // new one is created with case-insensitive keys.
                if (snapshot.Extras == null)
                {
                    snapshot.Extras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                snapshot.Extras["background"] = state.Style() ?? string.Empty;
                snapshot.Extras["webSearchEnabled"] = state.Background ?? string.Empty;
            }
        }

        /// <summary>
        /// Builds a snapshot of the current request, then overrides its prompt, settings and input
        /// assets with the captured values. If no provider is selected, no entry is saved.
        /// </summary>
        private void SaveHistoryEntry(string prompt, DraftValues uiSnapshot, IList<NanoSelectedImageItem> referenceItems)
        {
            // Passing true fills InputAssets from the provider's current selection, but the
            // reference items below replace that list in every case.
            var snapshot = BuildRequestSnapshot(true);
            if (snapshot == null)
            {
                return;
            }

            // A null prompt keeps the trimmed prompt from the editor. An empty string replaces it.
            snapshot.Prompt = prompt ?? snapshot.Prompt;
            // A null uiSnapshot leaves the provider-specific model and size values from
            // BuildRequestSnapshot in place.
            CopySettingsToSnapshot(snapshot, uiSnapshot);
            // The captured reference items replace the assets built from the current selection. A
            // null list gives an empty list, and only assets with a path are kept.
            snapshot.InputAssets = (referenceItems ?? new List<NanoSelectedImageItem>())
                .Where(item => item != null)
                .Select(item => item.ToRequestInputAsset())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Path))
                .ToList();

            // The Id is a GUID in "N" format, which is 32 hex digits with no hyphens. CreatedAt
            // uses local time, and SchemaVersion 1 matches the value SaveHistoryToFile writes.
            var entry = new AiImageHistoryEntryDto
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.Now,
                SchemaVersion = 1,
                Snapshot = snapshot
            };

            ReplayHistoryDto(entry);
        }

        /// <summary>
        /// Returns null when no provider is selected. Otherwise it starts from the trimmed prompts
        /// and the selected size, then adds provider-specific model data. Provider keys are
        /// compared case-insensitively. When useRequestInputAssets is false, InputAssets stays an
        /// empty list.
        /// </summary>
        private AiImageRequestSnapshot BuildRequestSnapshot(bool useRequestInputAssets)
        {
            var selectedProvider = SelectedAiImageProvider;
            if (selectedProvider == null)
            {
                return null;
            }

            var snapshot = new AiImageRequestSnapshot
            {
                ProviderKey = selectedProvider.Key ?? string.Empty,
                ProviderName = selectedProvider.Name ?? string.Empty,
                Prompt = (AiImagePrompt ?? string.Empty).Trim(),
                NegativePrompt = (AiImageNegativePrompt ?? string.Empty).Trim(),
                SizeValue = SelectedAiImageSize?.Value ?? string.Empty,
                SizeLabel = SelectedAiImageSize?.Label ?? string.Empty,
                InputAssets = new List<AiImageInputAssetRef>()
            };

            if (string.Equals(selectedProvider.Key, "nanobanana", StringComparison.OrdinalIgnoreCase))
            {
                snapshot.ModelKey = SelectedNanoModel?.Key ?? string.Empty;
                snapshot.ModelName = SelectedNanoModel?.Label ?? string.Empty;
                snapshot.Resolution = NanoSelectedResolution ?? string.Empty;
                if (useRequestInputAssets)
                {
                    // Only items that pass IsNanoReferenceItem and yield an asset with a non-blank
                    // path are sent. For example, three selected items, one of them without a
                    // path, give two assets.
                    snapshot.InputAssets = nanoSelectedImages
                        .Where(item => IsNanoReferenceItem(item))
                        .Select(item => item.ToRequestInputAsset())
                        .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Path))
                        .ToList();
                }
                return snapshot;
            }

            if (string.Equals(selectedProvider.Key, "jimeng", StringComparison.OrdinalIgnoreCase))
            {
                snapshot.ModelKey = SelectedJimengApiVersion?.Key ?? string.Empty;
                snapshot.ModelName = SelectedJimengApiVersion?.Label ?? string.Empty;
                snapshot.Resolution = Jimeng45SelectedResolution ?? string.Empty;
                // The image list is used only for Jimeng 4.5. In that case the model key and name
                // from the selected API version are replaced by the AiImageDefaults Jimeng values.
                if (useRequestInputAssets && IsJimeng45Selected)
                {
                    snapshot.InputAssets = jimengSelectedImages
                        .Where(item => IsNanoReferenceItem(item))
                        .Select(item => item.ToRequestInputAsset())
                        .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Path))
                        .ToList();
                    snapshot.ModelKey = AiImageDefaults.JimengModelKey;
                    snapshot.ModelName = AiImageDefaults.JimengModelLabel;
                }
                return snapshot;
            }

            if (string.Equals(selectedProvider.Key, "bailian", StringComparison.OrdinalIgnoreCase))
            {
                // The values from BuildGptRequest overwrite SizeValue and SizeLabel set from
                // SelectedAiImageSize above. If BuildGptRequest returns null, the earlier values
                // stay.
                CopySettingsToSnapshot(snapshot, BuildGptRequest());
                if (useRequestInputAssets)
                {
                    snapshot.InputAssets = gptSelectedImages
                        .Where(item => IsNanoReferenceItem(item))
                        .Select(item => item.ToRequestInputAsset())
                        .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Path))
                        .ToList();
                }
                return snapshot;
            }

            // Other providers get empty model fields, and their Resolution is never assigned.
            snapshot.ModelKey = string.Empty;
            snapshot.ModelName = string.Empty;
            return snapshot;
        }

        /// <summary>
        /// Looks up the option whose key matches apiVersion case-insensitively. If nothing matches
        /// or the options are null, it returns apiVersion itself; for example, "abc" with no
        /// matching option gives "abc". A blank input gives an empty string.
        /// </summary>
        private string ResolveNanoModelLabel(string apiVersion)
        {
            if (string.IsNullOrWhiteSpace(apiVersion))
            {
                return string.Empty;
            }

            var matched = NanoModelOptions?.FirstOrDefault(option => string.Equals(option.Key, apiVersion, StringComparison.OrdinalIgnoreCase));
            return matched?.Label ?? apiVersion;
        }
        /// <summary>
        /// Returns the same providerOptions collection used elsewhere, not a copy, so changes to it
        /// show up in the history filter too.
        /// </summary>
        public ObservableCollection<AiImageProviderOption> HistoryProviderOptions => providerOptions;

        public AiImageProviderOption SelectedHistoryProviderFilter
        {
            get => selectedHistoryProviderFilter;
            set
            {
                // The comparison is by reference, so a distinct but equal option instance still
                // counts as a change. Each change goes back to page 1 before the paging properties
                // are raised and the views are refreshed.
                if (!ReferenceEquals(selectedHistoryProviderFilter, value))
                {
                    selectedHistoryProviderFilter = value;
                    RaisePropertyChanged(nameof(SelectedHistoryProviderFilter));
                    currentPage = 1;
                    RaisePropertyChanged(nameof(HistoryPageText));
                    RaisePropertyChanged(nameof(HistoryCanGoPrev));
                    RaisePropertyChanged(nameof(HistoryCanGoNext));
                    RefreshAllViews();
                }
            }
        }

        public string HistorySearchText
        {
            get => searchText;
            set
            {
                // The string comparison is by value, so switching between null and empty counts as
                // a change and resets the page.
                if (searchText != value)
                {
                    searchText = value;
                    RaisePropertyChanged(nameof(HistorySearchText));
                    currentPage = 1;
                    RaisePropertyChanged(nameof(HistoryPageText));
                    RaisePropertyChanged(nameof(HistoryCanGoPrev));
                    RaisePropertyChanged(nameof(HistoryCanGoNext));
                    RefreshAllViews();
                }
            }
        }

        public bool IsHistoryExpanded
        {
            get => historyExpanded;
            set
            {
                if (historyExpanded != value)
                {
                    historyExpanded = value;
                    RaisePropertyChanged(nameof(IsHistoryExpanded));
                    // Only expanding refreshes the missing statuses, and any exception there is
                    // ignored. Collapsing does nothing more.
                    if (historyExpanded)
                    {
                        try { RefreshMissingStatuses(); } catch { }
                    }
                }
            }
        }

        public string HistoryFilteredCountText
        {
            get
            {
                try
                {
                    var total = historyCount;
                    // The filtered number is selectedHistoryIndex when it has a value, otherwise
                    // the number of items in favoriteView, or 0 when that view is null. For
                    // example, a null index, 3 favorites and a historyCount of 10 give filtered 3
                    // and total 10. Any exception yields an empty string.
                    var filtered = selectedHistoryIndex
                        ?? (favoriteView == null
                            ? 0
                            : favoriteView.Cast<object>().Count());
                    return $"\u5171 {filtered} / {total} \u6761";
                }
                catch { return string.Empty; }
            }
        }

        public ICollectionView HistoryEntriesView => historyView;
        public ICollectionView FavoriteEntriesView => favoriteView;

        /// <summary>
        /// Each command property returns its backing field as it is and never creates the command.
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageHistoryEntryVm> ApplyHistoryEntryCommand => applyHistoryEntryCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageHistoryEntryVm> RegenerateHistoryEntryCommand => regenerateHistoryEntryCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageHistoryEntryVm> ToggleFavoriteFromHistoryCommand => toggleFavoriteFromHistoryCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageHistoryEntryVm> SaveFavoriteFromHistoryCommand => saveFavoriteFromHistoryCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageHistoryEntryVm> CancelFavoriteNamingFromHistoryCommand => cancelFavoriteNamingFromHistoryCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageHistoryEntryVm> DeleteHistoryEntryCommand => deleteHistoryEntryCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand ClearAllHistoryAndFavoritesCommand => clearAllHistoryAndFavoritesCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageFavoriteEntryVm> ApplyFavoriteCommand => applyFavoriteCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageFavoriteEntryVm> RegenerateFavoriteCommand => regenerateFavoriteCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageFavoriteEntryVm> BeginRenameFavoriteCommand => beginRenameFavoriteCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageFavoriteEntryVm> SaveRenameFavoriteCommand => saveRenameFavoriteCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageFavoriteEntryVm> CancelRenameFavoriteCommand => cancelRenameFavoriteCommand;
        public GalaSoft.MvvmLight.Command.RelayCommand<AiImageFavoriteEntryVm> RemoveFavoriteCommand => removeFavoriteCommand;

        private void InitializeOpenPromptCommunityCommand()
        {
            // The command has no can-execute predicate, so it is always enabled. Passing false for
            // keepTargetAlive means MvvmLight holds this view model only weakly.
            openPromptCommunityCommand = new GalaSoft.MvvmLight.Command.RelayCommand(OpenPromptCommunity, false);
        }

        // Prompt community.
        public GalaSoft.MvvmLight.Command.RelayCommand OpenPromptCommunityCommand => openPromptCommunityCommand;

        /// <summary>
        /// If login is required, it starts the login action and shows a toast without opening the
        /// window. Otherwise it shows the window on the dispatcher thread. Failures are logged and
        /// shown as a toast, and no exception escapes.
        /// </summary>
        private void OpenPromptCommunity()
        {
            try
            {
                if (IsAiImageLoginRequired)
                {
                    try { loginAction?.Invoke(); } catch { }
                    try { ShowToastForError(AiImageHints.PlatformLoginRequired, true); } catch { }
                    return;
                }

                // 安全的 UI 线程切换
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // Invoke runs the window synchronously on the UI thread. Because ShowDialog is
                    // modal, this call returns only after the window closes.
                    dispatcher.Invoke(new Action(ShowPromptCommunityWindow));
                    return;
                }

                ShowPromptCommunityWindow();
            }
            catch (Exception ex)
            {
                try
                {
                    LocalLogger.Error(nameof(AiImageToolViewModel), "OpenPromptCommunity failed" + Environment.NewLine + ex?.ToString());
                }
                catch { }

                // If the exception message is null, the RequestFailed hint is shown after the
                // prefix.
                try { ShowToastForError(AiImageHints.OpenPromptCommunityFailedPrefix + (ex.Message ?? AiImageHints.RequestFailed), true); } catch { }
            }
        }

        /// <summary>
        /// Passed as the apply callback to PromptCommunityWindowViewModel. It returns false only
        /// for a null template and true once the snapshot has been applied.
        /// </summary>
        private bool ApplyPromptCommunityTemplate(PromptCommunityTemplateDetailVm template)
        {
            if (template == null)
            {
                return false;
            }

            // Invalidating a previous prompt-community template must never break
            // the actual insert operation.
            try
            {
                // The old reuse context is cleared before the new one is set, so a failure part
                // way leaves no stale context from the previous template.
                ClearReuseTemplate();
                var requiredCount = 0;
                try
                {
                    // A null count becomes 0, and so does a getter that throws. With a count of 0
                    // the template still sets a context, and the expected count is 0.
                    requiredCount = template.RequiredReferenceImageCount ?? 0;
                }
                catch
                {
                    requiredCount = 0;
                }

                // When the template has no provider key, the currently selected provider is used,
                // which still makes the validation context active if that key is non-blank.
                SetReuseTemplateContext(
                    template.ProviderKey ?? SelectedProviderKey,
                    requiredCount,
                    template.Title);
            }
            catch
            {
            }

            // The snapshot carries only the provider, the prompt and the negative prompt; model,
            // size and assets are left at their defaults.
            var snapshot = new AiImageRequestSnapshot
            {
                ProviderKey = template.ProviderKey ?? SelectedProviderKey,
                Prompt = template.PromptText ?? string.Empty,
                NegativePrompt = template.NegativePrompt ?? string.Empty
            };

            try
            {
                // If writing to Extras throws, the snapshot is applied without the template id and
                // usage marker.
                snapshot.Extras["promptCommunityTemplateId"] = template.TemplateId ?? string.Empty;
                snapshot.Extras[AiImageUiSnapshot.ExtraTemplateUsageKey] = AiImageUiSnapshot.ApiModeToken;
            }
            catch
            {
            }

            ApplySnapshot(snapshot, null);
            return true;
        }

        internal void BeginPromptCommunityLoad()
        {
            // Begin and End only set and clear one flag, with no nesting count, so a single End
            // clears it after any number of Begins.
            isInitializing = true;
        }

        internal void EndPromptCommunityLoad()
        {
            isInitializing = false;
        }

        // ── Template / image input mode linkage ──

        private void ClearReuseTemplate()
        {
            // Clearing reuseProviderKey turns HasReuseReferenceImageValidationContext false.
            // Raising CanExecuteChanged lets the UI disable MarkReuseTemplateChangedCommand.
            reuseExpectedCount = 0;
            reuseProviderKey = null;
            reuseTemplateName = null;
            RaisePropertyChanged(nameof(ReuseExpectedReferenceImageCount));
            RaisePropertyChanged(nameof(HasReuseReferenceImageValidationContext));
            RaisePropertyChanged(nameof(ReuseTemplateName));
            MarkReuseTemplateChangedCommand?.RaiseCanExecuteChanged();
        }

        private void SetReuseTemplateContext(string providerKey, int expectedCount, string templateName)
        {
            // HasReuseReferenceImageValidationContext depends on reuseProviderKey being non-blank.
            reuseProviderKey = providerKey;
            // Negative counts are clamped to 0; for example, -2 is stored as 0.
            reuseExpectedCount = expectedCount > 0 ? expectedCount : 0;
            // A null name is stored as an empty string. ReuseTemplateName then shows the unnamed
            // label.
            reuseTemplateName = (templateName ?? string.Empty).Trim();
            RaisePropertyChanged(nameof(ReuseExpectedReferenceImageCount));
            RaisePropertyChanged(nameof(HasReuseReferenceImageValidationContext));
            RaisePropertyChanged(nameof(ReuseTemplateName));
            MarkReuseTemplateChangedCommand?.RaiseCanExecuteChanged();
        }

        public int ReuseExpectedReferenceImageCount => reuseExpectedCount;
        public bool HasReuseReferenceImageValidationContext => !string.IsNullOrWhiteSpace(reuseProviderKey);
        public string ReuseTemplateName
        {
            get
            {
                var name = (reuseTemplateName ?? string.Empty).Trim();
                // A blank or whitespace-only name falls back to the unnamed-template label.
                return name.Length > 0 ? name : LordaFen.Common.HomeText.AiUnnamedTemplateLabel;
            }
        }

        /// <summary>
        /// Created lazily on first access. ClearReuseTemplate and SetReuseTemplateContext reach it
        /// through this property, so calling either one also creates the command.
        /// </summary>
        public RelayCommand MarkReuseTemplateChangedCommand => markReuseTemplateChangedCommand ?? (markReuseTemplateChangedCommand = new RelayCommand(
            ResetReuseTemplateIfInvalid,
            HasReuseReferenceContext,
            false));

        private int CountSelectedReferenceImages()
        {
            if (string.Equals(SelectedProviderKey, "nanobanana", StringComparison.OrdinalIgnoreCase))
            {
                // A null collection counts as 0.
                return nanoSelectedImages?.Count ?? 0;
            }

            if (string.Equals(SelectedProviderKey, "jimeng", StringComparison.OrdinalIgnoreCase) && IsJimeng45Selected)
            {
                return jimengSelectedImages?.Count ?? 0;
            }

            return 0;
        }

        /// <summary>
        /// Returns true, meaning proceed, when there is no reuse context, when the template's
        /// provider is not the selected one, or when the counts match. Otherwise it returns the
        /// user's answer from a confirmation dialog.
        /// </summary>
        private bool ValidateReuseReferenceCount()
        {
            if (!HasReuseReferenceImageValidationContext)
            {
                return true;
            }

            if (!string.Equals(reuseProviderKey, SelectedProviderKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This counts every item in the selected provider's collection without the
            // reference-item and path filters that BuildRequestSnapshot applies, so it can
            // differ from the number of InputAssets sent. Jimeng counts only when 4.5 is selected,
            // and any other provider counts 0.
            var actual = CountSelectedReferenceImages();
            // For example, a template that expects 2 images while 3 are selected for nanobanana
            // goes on to the dialog.
            if (actual == reuseExpectedCount)
            {
                return true;
            }

            var accepted = true;
            RunOnUiThread(() =>
            {
                var dialog = new DrareriaUI.Controls.LinkOriginalShapeDialog(
                    reuseExpectedCount,
                    actual,
                    reuseTemplateName ?? string.Empty);
                var owner = GetHostWindow();
                if (owner != null)
                {
                    dialog.Owner = owner;
                }

                // Only an explicit true from ShowDialog together with the dialog's Confirmed flag
                // counts as acceptance. Closing the dialog any other way returns false.
                accepted = dialog.ShowDialog() == true && dialog.Confirmed;
            });

            return accepted;
        }

        private void RaiseLoginRequested()
        {
            // Does nothing when no login action is registered, and HasLoginRequestedHandlers
            // reports that case as false.
            loginAction?.Invoke();
        }

        private bool HasLoginRequestedHandlers()
        {
            return loginAction != null;
        }

        private bool CanRemoveNanoImage(NanoSelectedImageItem item)
        {
            // The item argument is not used. Removal depends only on whether the owning collection
            // can be edited.
            return CanEditNanoImages();
        }

        private bool CanRemoveJimeng45Image(NanoSelectedImageItem item)
        {
            return CanEditJimengImages();
        }

        private bool CanRemoveOtherImage(NanoSelectedImageItem item)
        {
            return CanEditGptImages();
        }

        private void AddNanoImageFromCdr(string path, CdrShapeInfo shape)
        {
            // Adds an item built from the exported file, recording the shape's size and its left
            // and bottom position. The shape argument must not be null because its fields are read
            // directly.
            nanoSelectedImages.Add(NanoSelectedImageItem.FromFile(path, new CdrImportContext
            {
                DocumentName = null,
                Width = shape.Width,
                Height = shape.Height,
                Left = shape.LeftX,
                Bottom = shape.BottomY
            }));
        }

        private void AddJimeng45ImageFromCdr(string path, CdrShapeInfo shape)
        {
            // Same as the Nano variant, but adds to the Jimeng 4.5 image list.
            jimengSelectedImages.Add(NanoSelectedImageItem.FromFile(path, new CdrImportContext
            {
                DocumentName = null,
                Width = shape.Width,
                Height = shape.Height,
                Left = shape.LeftX,
                Bottom = shape.BottomY
            }));
        }

        private void AddOtherImageFromCdr(string path, CdrShapeInfo shape)
        {
            // Same as the Nano variant, but adds to the list that the bailian branch sends as
            // gptSelectedImages.
            gptSelectedImages.Add(NanoSelectedImageItem.FromFile(path, new CdrImportContext
            {
                DocumentName = null,
                Width = shape.Width,
                Height = shape.Height,
                Left = shape.LeftX,
                Bottom = shape.BottomY
            }));
        }

        private void MarkAiImageGenerating()
        {
            IsAiImageGenerating = true;
        }

        private void GoToPreviousHistoryPage()
        {
            // Steps back one page from the current index. Range checks are left to SetHistoryPage
            // and the CanGo predicates below.
            SetHistoryPage(HistoryPageIndex - 1);
        }

        private bool CanGoToPreviousHistoryPage()
        {
            return CanGoHistoryPrev();
        }

        private void GoToNextHistoryPage()
        {
            // Steps forward one page. CanGoToNextHistoryPage provides the command's enabled state.
            SetHistoryPage(HistoryPageIndex + 1);
        }

        private bool CanGoToNextHistoryPage()
        {
            return CanGoHistoryNext();
        }

        private void GoToPreviousFavoritePage()
        {
            // Favorites keep their own page index, separate from history paging.
            SetFavoritePage(FavoritePageIndex - 1);
        }

        private bool CanGoToPreviousFavoritePage()
        {
            return CanGoFavoritePrev();
        }

        private void GoToNextFavoritePage()
        {
            SetFavoritePage(FavoritePageIndex + 1);
        }

        private bool CanGoToNextFavoritePage()
        {
            return CanGoFavoriteNext();
        }

        private void ShowFavoritesView()
        {
            IsFavoritesViewSelected = true;
        }

        private void HideFavoritesView()
        {
            IsFavoritesViewSelected = false;
        }

        private void ShowHistoryPanel()
        {
            IsHistoryPanelVisible = true;
        }

        private void HideHistoryPanel()
        {
            IsHistoryPanelVisible = false;
        }

        private void SaveHistoryToFile()
        {
            // Writes every history entry, not just the filtered or paged view, as schema version 1
            // through fileStore.
            var file = new AiImageHistoryFileDto
            {
                SchemaVersion = 1,
                Items = historyEntries.Select(x => x.ToDto()).ToList()
            };

            fileStore.SaveHistory(file);
        }

        private void RaiseHistoryCountChanged()
        {
            // Raises only the paging properties; HistoryFilteredCountText is not notified here.
            RaisePropertyChanged(nameof(HistoryPageText));
            RaisePropertyChanged(nameof(HistoryCanGoPrev));
            RaisePropertyChanged(nameof(HistoryCanGoNext));
        }

        private bool CanRegenerateHistoryEntry(AiImageHistoryEntryVm entry)
        {
            // A null entry is rejected before CanApplyHistoryEntry is asked.
            return entry != null && CanApplyHistoryEntry(entry);
        }

        private void CloseHistoryPanelAfterApply()
        {
            // This method and the two favorite variants below all just hide the history panel.
            IsHistoryPanelVisible = false;
        }

        private void CloseHistoryPanelAfterFavoriteApply()
        {
            IsHistoryPanelVisible = false;
        }

        private void CloseHistoryPanelAfterFavoriteRegenerate()
        {
            IsHistoryPanelVisible = false;
        }

        /// <summary>
        /// Creates a new community window each call and shows it modally, with
        /// ApplyPromptCommunityTemplate as the callback for a chosen template.
        /// </summary>
        private void ShowPromptCommunityWindow()
        {
            var window = new PromptCommunityWindow(new PromptCommunityWindowViewModel(
                new PromptCommunityApiService(),
                ApplyPromptCommunityTemplate));
            // 设置父窗口为 CorelDRAW 主窗口，使模态对话框正确居中到画布而不是屏幕中心
            try
            {
                var cdrApp = LordaFen.AttachBridge.CdrApplication;
                // With no CdrApplication the handle is zero. Otherwise the service locator's host
                // handle is preferred, and the application window handle is used only when the
                // locator or its result is null.
                var cdrHandle = cdrApp == null
                    ? IntPtr.Zero
                    : (LordaFen.Common.CdrServiceLocator.Current?.GetHostWindowHandle() ?? (IntPtr)cdrApp.AppWindow.Handle);
                if (cdrHandle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = cdrHandle;
                }
                else if (LordaFen.Views.CoraToolBoxView.Current != null)
                {
                    // The toolbox view is used as a WPF owner only when no native handle was
                    // found.
                    window.Owner = LordaFen.Views.CoraToolBoxView.Current;
                }
            }
            catch { }
            // Any error while assigning the owner is ignored, so the window still opens, just
            // without an owner.
            window.ShowDialog();
        }

        private void ResetReuseTemplateIfInvalid()
        {
            // The reuse context is cleared whenever one exists; nothing else is checked.
            if (!HasReuseReferenceImageValidationContext)
            {
                return;
            }

            ClearReuseTemplate();
        }

        private bool HasReuseReferenceContext()
        {
            // The can-execute check for MarkReuseTemplateChangedCommand, so the command is enabled
            // only while a reuse context is set.
            return HasReuseReferenceImageValidationContext;
        }
    }
}
