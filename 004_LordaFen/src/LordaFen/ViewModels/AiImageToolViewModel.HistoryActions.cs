/*
 * Manages the AI image tool's history and favorites panels. It pages and filters history cards,
 * reuses or regenerates a past request, and favorites, names, renames and deletes entries. New
 * requests are recorded by building a request snapshot and wrapping it in a history DTO with a
 * fresh id and the current time. A small context object then adds that DTO on the UI thread. On
 * reuse, a template context is set first; then ApplySnapshot switches provider and restores
 * prompts, provider settings and reference images, and regeneration then submits through the
 * provider's command. Closure objects hold the entry and this view model; UI work goes through
 * RunOnUiThread and server calls through Task.Run.
 */
using DrareriaCdrConvert;
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Services.AiImage;
using DrareriaInterface.Cdr;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverInvokeCppLib;
using SilverUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 专业 AI 制图：提示词 + 生成，列表展示历史卡片。
    /// </summary>
    public partial class AiImageToolViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// 刷新分页数据并同步当前页可见 ID。
        /// </summary>
        private void RefreshHistoryPage(bool a)
        {
            // Only entries accepted by CanRegenerateHistoryEntry are paged, newest first. For
            // example, with 23 entries and a page size of 10 there are (23 + 9) / 10 = 3 pages.
            // Page 2 skips 10 and takes 10, and 20 < 23 sets hasMorePages. Page 3 skips 20 and
            // takes 3, and 23 < 23 is false.
            try
            {
                if (a) { currentPage = 1; this.RaisePropertyChanged(nameof(HistoryCurrentPage)); }
                // Clamping the page size to at least 1 keeps the ceiling division and Skip
                // arithmetic from dividing by zero or going negative.
                int b = Math.Max(1, pageSize);
                IEnumerable<AiImageHistoryEntryVm> c = historyEntries.Where(CanRegenerateHistoryEntry);
                List<AiImageHistoryEntryVm> d = c.OrderByDescending(i => i.CreatedAt).ToList();
                historyCount = d.Count;
                // With zero entries this still yields one page, so page 1 stays valid and shows an
                // empty list.
                int e = Math.Max(1, (historyCount + b - 1) / b);
                if (currentPage > e) { currentPage = e; this.RaisePropertyChanged(nameof(HistoryCurrentPage)); }
                if (currentPage < 1) { currentPage = 1; this.RaisePropertyChanged(nameof(HistoryCurrentPage)); }
                int f = (currentPage - 1) * b;
                List<AiImageHistoryEntryVm> g = d.Skip(f).Take(b).ToList();
                // The id set is rebuilt from scratch for the current page only. Null entries and
                // entries with blank ids are not added.
                historyIdFilter.Clear();
                foreach (AiImageHistoryEntryVm h in g) { if (h != null && !string.IsNullOrWhiteSpace(h.Id)) historyIdFilter.Add(h.Id); }
                hasMorePages = f + g.Count < historyCount;
                this.RaisePropertyChanged(nameof(VisibleHistoryCount)); this.RaisePropertyChanged(nameof(HistoryHasMore));
            }
            catch { historyCount = 0; hasMorePages = false; historyIdFilter.Clear(); }
            // Runs outside the main try so the previous and next page buttons re-evaluate even
            // after a failure.
            try { historyPrevPageCommand?.RaiseCanExecuteChanged(); historyNextPageCommand?.RaiseCanExecuteChanged(); } catch { }
        }

        /// <summary>
        /// 应用提供商过滤和搜索过滤。
        /// </summary>
        private bool FavoriteMatchesFilter(object a)
        {
            // A favorite passes when the provider filter is null, is "all", or equals its provider
            // key, all compared case-insensitively. The trimmed search text must also appear in
            // its display name, prompt, model name or provider name. For example, "cat" matches
            // the prompt "A Cat on a mat". Objects that are not favorites are rejected. On an
            // exception the item is kept visible.
            try
            {
                AiImageFavoriteEntryVm b = a as AiImageFavoriteEntryVm;
                if (b == null) return false;
                if (SelectedHistoryProviderFilter != null && !string.Equals(SelectedHistoryProviderFilter.Key, "all", StringComparison.OrdinalIgnoreCase) && !string.Equals(b.ProviderKey, SelectedHistoryProviderFilter.Key, StringComparison.OrdinalIgnoreCase)) return false;
                string c = (HistorySearchText ?? string.Empty).Trim();
                if (c.Length > 0) { if ((b.DisplayName ?? string.Empty).IndexOf(c, StringComparison.OrdinalIgnoreCase) < 0) { if ((b.Prompt ?? string.Empty).IndexOf(c, StringComparison.OrdinalIgnoreCase) < 0) { if ((b.ModelName ?? string.Empty).IndexOf(c, StringComparison.OrdinalIgnoreCase) < 0) { if ((b.ProviderName ?? string.Empty).IndexOf(c, StringComparison.OrdinalIgnoreCase) < 0) return false; } } } }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// 刷新历史和收藏视图。
        /// </summary>
        private void RefreshAllViews()
        {
            // Repages without resetting to page 1 before the views refresh, so the page's id set
            // and counts are already current.
            RefreshHistoryPage(false);
            historyView?.Refresh(); favoriteView?.Refresh();
            this.RaisePropertyChanged(nameof(HasHistoryItems)); this.RaisePropertyChanged(nameof(HasFavoriteItems)); this.RaisePropertyChanged(nameof(ActiveHistoryItemCount));
            this.RaisePropertyChanged(StringTable.bgg(-533160617)); this.RaisePropertyChanged(nameof(HistoryHasMore));
        }

        /// <summary>
        /// 刷新所有历史条目的缺失状态。
        /// </summary>
        private void RefreshMissingStatuses()
        {
            // Each entry refreshes inside its own try, so one failing entry does not stop the
            // rest. The regenerate command is re-queried once the statuses change.
            try { foreach (AiImageHistoryEntryVm a in historyEntries) { try { a.RefreshMissingStatus(); } catch { } } } catch { }
            try { regenerateHistoryEntryCommand?.RaiseCanExecuteChanged(); } catch { }
        }

        /// <summary>
        /// 确认后清空历史记录。
        /// </summary>
        private void ConfirmClearHistory()
        {
            ConfirmClearClosure a = new ConfirmClearClosure();
            a.owner = this;
            // In the favorites view the method only shows an error toast and clears nothing.
            if (IsFavoritesViewSelected)
            {
                ShowToastForError("create-favorite-folder", true);
                return;
            }
            a.confirmed = false;
            a.message = StringTable.bgg(-533157924);
            // confirmed is read right after this call, so ClearHistory runs only if
            // ShowConfirmation has set the flag before RunOnUiThread returns.
            RunOnUiThread(a.ShowConfirmation);
            if (!a.confirmed) return;
            RunOnUiThread(a.ClearHistory);
        }

        /// <summary>
        /// 移除单条历史记录。
        /// </summary>
        private void DeleteHistoryEntry(AiImageHistoryEntryVm a)
        {
            // The context carries this view model and the entry so the removal can run later on
            // the UI thread.
            HistoryEntryActionContext b = new HistoryEntryActionContext();
            b.Owner = this;
            b.Entry = a;
            if (b.Entry == null) return;
            RunOnUiThread(b.RemoveHistoryEntry);
        }

        /// <summary>
        /// 复用历史参数到当前输入。
        /// </summary>
        private void ReuseHistoryEntry(AiImageHistoryEntryVm a)
        {
            if (a == null) return;
            // The reference count skips null assets, assets whose role is "copied" (any case), and
            // assets with a blank path. For example, three assets with one copied and one blank
            // path give 1. The provider key falls back from the entry to its snapshot, then to the
            // current selection. A failure in this block does not stop the apply below.
            try { ClearReuseTemplate(); int b = 0; try { b = a.Dto?.Snapshot?.InputAssets == null ? 0 : a.Dto.Snapshot.InputAssets.Count(i => i != null && (i.Role ?? string.Empty).ToLowerInvariant() != "copied" && !string.IsNullOrWhiteSpace(i.Path)); } catch { b = 0; } SetReuseTemplateContext(a.ProviderKey ?? a.Dto?.Snapshot?.ProviderKey ?? SelectedProviderKey, b, a.DisplayName); } catch { }
            // The snapshot's own assets are passed so each provider's selected image list is
            // rebuilt from their paths.
            ApplySnapshot(a.Dto.Snapshot, a.Dto.Snapshot?.InputAssets);
            RunOnUiThread(CloseHistoryPanelAfterApply);
        }

        /// <summary>
        /// 复用历史并触发生成。
        /// </summary>
        private void RegenerateHistoryEntry(AiImageHistoryEntryVm a)
        {
            HistoryPanelCloseClosure c = new HistoryPanelCloseClosure();
            c.owner = this;
            if (a == null) return;
            // The toast uses the entry's missing-file summary when it is non-empty, otherwise a
            // fixed message.
            if (!a.CanRegenerate) { ShowToastForError(a.MissingSummary.Length > 0 ? a.MissingSummary : "原图缺失，无法再生成", true); return; }
            c.confirmed = false;
            RunOnUiThread(c.ShowClosePrompt);
            // Nothing is applied unless ShowClosePrompt set confirmed before RunOnUiThread
            // returned.
            if (!c.confirmed) return;
            try { ClearReuseTemplate(); int b = 0; try { b = a.Dto?.Snapshot?.InputAssets == null ? 0 : a.Dto.Snapshot.InputAssets.Count(i => i != null && (i.Role ?? string.Empty).ToLowerInvariant() != "copied" && !string.IsNullOrWhiteSpace(i.Path)); } catch { b = 0; } SetReuseTemplateContext(a.ProviderKey ?? a.Dto?.Snapshot?.ProviderKey ?? SelectedProviderKey, b, a.DisplayName); } catch { }
            // Apply comes before submit so the generation reads the restored inputs; the panel is
            // hidden last.
            ApplySnapshot(a.Dto.Snapshot, a.Dto.Snapshot?.InputAssets); SubmitCurrentGeneration(); RunOnUiThread(c.HideHistoryPanel);
        }

        /// <summary>
        /// 处理历史条目的收藏操作。
        /// </summary>
        private void ToggleFavoriteFromHistory(AiImageHistoryEntryVm a)
        {
            FavoriteNamingContext b = new FavoriteNamingContext();
            b.Owner = this;
            b.Entry = a;
            if (b.Entry == null) return;
            // Keys in favoritedHistoryIds go through the API path only when favoriteIdByHistoryId holds a
            // non-blank value; otherwise favorites are reloaded and the naming dialog does not
            // open.
            if (favoritedHistoryIds.Contains(b.Entry.Id))
            {
                ApiCallContext c = new ApiCallContext();
                c.Context = b;
                // The stored favorite id is written into the context's ReferenceIds, and the
                // request then runs off the UI thread.
                if (favoriteIdByHistoryId.TryGetValue(c.Context.Entry.Id, out c.ReferenceIds) && !string.IsNullOrWhiteSpace(c.ReferenceIds)) { Task.Run(c.SendRequestAndApply); return; }
                ReloadFavorites(null);
                return;
            }
            // An entry that is not yet a favorite opens the naming dialog instead of calling the
            // API.
            RunOnUiThread(b.OpenFavoriteNaming);
        }

        /// <summary>
        /// 生成历史条目的标题。
        /// </summary>
        private static string BuildHistoryEntryTitle(AiImageHistoryEntryVm a)
        {
            // The prompt is trimmed and, past 18 characters, cut to 18 plus a suffix string, so a
            // 25-character prompt keeps its first 18. The provider part falls back from name to
            // key to a default string. The model part is added only when non-blank, with the same
            // separator between all parts. A null entry still gives a title.
            string b = (a?.Prompt ?? string.Empty).Trim();
            if (b.Length > 18) b = b.Substring(0, 18) + StringTable.bgg(-533156748);
            string c = a?.ProviderName ?? a?.ProviderKey ?? StringTable.bgg(-533153674);
            string d = (a?.ModelName ?? a?.ModelKey ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(d)) return c + StringTable.bgg(-533198111) + d + StringTable.bgg(-533198111) + b;
            return c + StringTable.bgg(-533198111) + b;
        }

        /// <summary>
        /// 清除收藏命名状态。
        /// </summary>
        private void CancelFavoriteNamingFromHistory(AiImageHistoryEntryVm a)
        {
            FavoriteNamingReset b = new FavoriteNamingReset();
            b.Entry = a;
            if (b.Entry == null) return;
            // The naming flags are cleared on the UI thread through the reset object, which holds
            // only the entry.
            RunOnUiThread(b.ClearNamingFlags);
        }

        /// <summary>
        /// 保存收藏名称草稿。
        /// </summary>
        private void SaveFavoriteDraftName(AiImageHistoryEntryVm a)
        {
            FavoriteNameSaveContext b = new FavoriteNameSaveContext();
            b.Entry = a;
            b.Owner = this;
            if (b.Entry == null) return;
            // Returns early while a save for this entry is already in flight, so a second click
            // does not submit twice.
            if (b.Entry.IsFavoriteNamingSaving) return;
            b.Name = TruncatePrompt(b.Entry.FavoriteNameDraft);
            if (b.Name.Length <= 0) { ShowToastForError(StringTable.bgg(-533153667), true); return; }
            // The 24-character limit is checked on the trimmed raw draft, not on the
            // TruncatePrompt result. When the draft is too long, the draft is replaced via
            // ApplyDraftName and nothing is sent.
            if ((b.Entry.FavoriteNameDraft ?? string.Empty).Trim().Length > 24) { ShowToastForError(string.Format("名称最多 {0} 个字符", 24), true); RunOnUiThread(b.ApplyDraftName); return; }
            // The entry is marked as saving on the UI thread before the background submit starts.
            RunOnUiThread(b.MarkSaving);
            Task.Run(b.SubmitFavoriteName);
        }

        /// <summary>
        /// 复用收藏参数到当前输入。
        /// </summary>
        private void ReuseFavoriteEntry(AiImageFavoriteEntryVm a)
        {
            if (a == null) return;
            // Favorites take their reference count from the DTO's stored ReferenceImageCount
            // rather than counting assets.
            try { ClearReuseTemplate(); int b = 0; try { b = a.Dto?.ReferenceImageCount ?? 0; } catch { b = 0; } SetReuseTemplateContext(a.ProviderKey ?? a.Dto?.Snapshot?.ProviderKey ?? SelectedProviderKey, b, a.DisplayName); } catch { }
            // Passing null assets makes ApplyProviderSnapshot clear the provider's selected image
            // list and add nothing back.
            ApplySnapshot(a.Dto.Snapshot, null);
            RunOnUiThread(CloseHistoryPanelAfterFavoriteApply);
        }

        /// <summary>
        /// 复用收藏参数到当前输入并触发生成。
        /// </summary>
        private void RegenerateFavoriteEntry(AiImageFavoriteEntryVm a)
        {
            if (a == null) return;
            // Unlike history regeneration, this path shows no close prompt and sets no reuse
            // template before submitting.
            if (!a.CanRegenerate) { ShowToastForError("收藏参数不完整，无法再生成。", true); return; }
            ApplySnapshot(a.Dto.Snapshot, null); SubmitCurrentGeneration(); RunOnUiThread(CloseHistoryPanelAfterFavoriteRegenerate);
        }

        /// <summary>
        /// 进入收藏名称编辑状态。
        /// </summary>
        private void BeginFavoriteRename(AiImageFavoriteEntryVm a)
        {
            if (a == null) return;
            // The edit box starts from the display name as passed through TruncatePrompt.
            a.EditName = TruncatePrompt(a.DisplayName); a.IsEditingName = true;
        }

        /// <summary>
        /// 提交收藏名称编辑。
        /// </summary>
        private void CommitFavoriteRename(AiImageFavoriteEntryVm a)
        {
            FavoriteRenameContext b = new FavoriteRenameContext();
            b.favoriteEntry = a;
            b.owner = this;
            if (b.favoriteEntry == null) return;
            // Validation matches SaveFavoriteDraftName: an empty name gives a toast, and over 24
            // trimmed characters gives a toast and resets the edit text to the shortened name.
            b.prompt = TruncatePrompt(b.favoriteEntry.EditName);
            if (b.prompt.Length <= 0) { ShowToastForError(StringTable.bgg(-533153667), true); return; }
            if ((b.favoriteEntry.EditName ?? string.Empty).Trim().Length > 24) { ShowToastForError(string.Format("名称最多 {0} 个字符", 24), true); b.favoriteEntry.EditName = b.prompt; return; }
            // Drafts go through SubmitGeneration and saved favorites through SubmitRemoval. In
            // both cases the display name and editing flag change at once, without waiting for the
            // background task.
            if (b.favoriteEntry.IsDraft) { Task.Run(b.SubmitGeneration); b.favoriteEntry.DisplayName = b.prompt; b.favoriteEntry.IsEditingName = false; return; }
            Task.Run(b.SubmitRemoval); b.favoriteEntry.DisplayName = b.prompt; b.favoriteEntry.IsEditingName = false;
        }

        /// <summary>
        /// 取消收藏名称编辑。
        /// </summary>
        private void CancelFavoriteRename(AiImageFavoriteEntryVm a)
        {
            FavoriteCancelRenameContext b = new FavoriteCancelRenameContext();
            b.Owner = this;
            b.Entry = a;
            if (b.Entry == null) return;
            // Cancelling a draft removes the whole entry on the UI thread. A saved favorite just
            // leaves edit mode and restores its edit text.
            if (b.Entry.IsDraft) { RunOnUiThread(b.RemoveFavoriteEntry); return; }
            b.Entry.IsEditingName = false; b.Entry.EditName = b.Entry.DisplayName;
        }

        /// <summary>
        /// 删除收藏记录。
        /// </summary>
        private void DeleteFavoriteEntry(AiImageFavoriteEntryVm a)
        {
            FavoriteDeleteClosure b = new FavoriteDeleteClosure();
            b.favoriteEntry = a;
            b.owner = this;
            if (b.favoriteEntry == null) return;
            b.confirmed = false;
            // Nothing happens unless ShowDeleteConfirmation set confirmed. A draft is then removed
            // locally only, and any other favorite is deleted through a background call.
            RunOnUiThread(b.ShowDeleteConfirmation);
            if (!b.confirmed) return;
            if (b.favoriteEntry.IsDraft) { RunOnUiThread(b.RemoveFromFavorites); return; }
            Task.Run(b.DeleteFavoriteOnServer);
        }

        /// <summary>
        /// 按提供商应用历史参数状态。
        /// </summary>
        private void ApplySnapshot(AiImageRequestSnapshot a, IList<AiImageInputAssetRef> b)
        {
            // A null snapshot changes nothing. The Begin and End prompt-community-load calls are
            // paired in try/finally, so the End call runs even if applying throws.
            if (a == null) return;
            BeginPromptCommunityLoad();
            try
            {
                // The provider changes only when the snapshot key is non-blank, differs from the
                // current one, and matches an available option. An unknown key leaves the current
                // provider selected.
                if (!string.IsNullOrWhiteSpace(a.ProviderKey) && !string.Equals(SelectedProviderKey, a.ProviderKey, StringComparison.OrdinalIgnoreCase)) { AiImageProviderOption c = AiImageProviders?.FirstOrDefault(i => string.Equals(i.Key, a.ProviderKey, StringComparison.OrdinalIgnoreCase)); if (c != null) SelectedAiImageProvider = c; }
                AiImagePrompt = a.Prompt ?? string.Empty; AiImageNegativePrompt = a.NegativePrompt ?? string.Empty; ApplyProviderSnapshot(a, b);
            }
            finally { EndPromptCommunityLoad(); }
        }

        /// <summary>
        /// 应用历史快照中的提供商特定参数。
        /// </summary>
        private void ApplyProviderSnapshot(AiImageRequestSnapshot a, IList<AiImageInputAssetRef> b)
        {
            // The snapshot's provider key, or the current one when the snapshot has none, picks
            // one of three branches by case-insensitive comparison with string-table keys. Any
            // other key only restores the size through SelectQwenSize.
            string d = a?.ProviderKey ?? SelectedProviderKey;
            if (string.Equals(d, StringTable.bgg(-533183497), StringComparison.OrdinalIgnoreCase))
            {
                SelectNanoModel(a.ModelKey);
                if (!string.IsNullOrWhiteSpace(a.Resolution)) NanoSelectedResolution = a.Resolution;
                nanoSelectedImages.Clear();
                // Only paths that exist on disk right now are added back; missing files are
                // dropped without notice.
                if (b != null) foreach (AiImageInputAssetRef e in b) { if (e != null && !string.IsNullOrWhiteSpace(e.Path) && File.Exists(e.Path)) nanoSelectedImages.Add(NanoSelectedImageItem.FromFile(e.Path, null)); }
                return;
            }
            if (string.Equals(d, StringTable.bgg(-533183740), StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(a.ModelKey)) SelectJimengModel(a.ModelKey);
                if (!string.IsNullOrWhiteSpace(a.Resolution)) Jimeng45SelectedResolution = a.Resolution;
                jimengSelectedImages.Clear();
                // Jimeng restores its image list before the size, and its model only when the key
                // is non-blank.
                if (b != null) foreach (AiImageInputAssetRef e in b) { if (e != null && !string.IsNullOrWhiteSpace(e.Path) && File.Exists(e.Path)) jimengSelectedImages.Add(NanoSelectedImageItem.FromFile(e.Path, null)); }
                SelectJimengSize(a.SizeValue);
                return;
            }
            if (string.Equals(d, StringTable.bgg(-533183511), StringComparison.OrdinalIgnoreCase))
            {
                SelectGptModel(a.ModelKey); SelectGptSize(a.SizeValue);
                // A resolution outside GptImageCatalog.Resolutions is ignored and the current one
                // is kept.
                if (GptImageCatalog.Resolutions.Contains(a.Resolution, StringComparer.OrdinalIgnoreCase)) GptSelectedResolution = a.Resolution;
                // Quality and background come from the Extras dictionary and are applied only when
                // present and non-blank.
                if (a.Extras != null) { if (a.Extras.TryGetValue("quality", out string f) && !string.IsNullOrWhiteSpace(f)) SelectGptQuality(f); if (a.Extras.TryGetValue("background", out string h) && !string.IsNullOrWhiteSpace(h)) GptSelectedBackground = h; }
                gptSelectedImages.Clear();
                if (b != null) foreach (AiImageInputAssetRef e in b) { if (e != null && !string.IsNullOrWhiteSpace(e.Path) && File.Exists(e.Path)) gptSelectedImages.Add(NanoSelectedImageItem.FromFile(e.Path, null)); }
                return;
            }
            // Providers that match no branch keep their images and other settings; only the size
            // is applied.
            SelectQwenSize(a.SizeValue);
        }

        /// <summary>
        /// 根据当前提供商触发生成。
        /// </summary>
        private void SubmitCurrentGeneration()
        {
            // The provider that matches the first string-table key submits through
            // SubmitNanoTaskCommand; every other provider uses GenerateAiImageCommand. A thrown
            // exception becomes an error toast.
            try { if (string.Equals(SelectedProviderKey, StringTable.bgg(-533183497), StringComparison.OrdinalIgnoreCase)) { SubmitNanoTaskCommand?.Execute(null); return; } GenerateAiImageCommand?.Execute(null); } catch (Exception ex) { ShowToastForError(ex.Message, true); }
        }

        /// <summary>
        /// 应用 Nano 版本。
        /// </summary>
        private void SelectNanoModel(string a)
        {
            // A blank key or a missing option list changes nothing. The option is matched
            // case-insensitively on Key, and when nothing matches the current model stays
            // selected.
            if (string.IsNullOrWhiteSpace(a) || NanoModelOptions == null) return;
            LordaFen.Common.Models.AiImageApiVersionOption b = NanoModelOptions.FirstOrDefault(i => string.Equals(i.Key, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectNanoModel(b);
        }

        /// <summary>
        /// 应用 Jimeng 版本。
        /// </summary>
        private void SelectJimengModel(string a)
        {
            // Same lookup rules as SelectNanoModel, applied to the Jimeng version list.
            if (string.IsNullOrWhiteSpace(a) || JimengApiVersions == null) return;
            LordaFen.Common.Models.AiImageApiVersionOption b = JimengApiVersions.FirstOrDefault(i => string.Equals(i.Key, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectJimengVersion(b);
        }

        /// <summary>
        /// 应用通义比例。
        /// </summary>
        private void SelectQwenSize(string a)
        {
            if (string.IsNullOrWhiteSpace(a) || QwenAiImageSizeOptions == null) return;
            // Size options are matched on Value rather than Key; an unmatched value keeps the
            // current size.
            LordaFen.Common.Models.AiImageSizeOption b = QwenAiImageSizeOptions.FirstOrDefault(i => string.Equals(i.Value, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectQwenSize(b);
        }

        /// <summary>
        /// 应用 Jimeng 比例。
        /// </summary>
        private void SelectJimengSize(string a)
        {
            if (string.IsNullOrWhiteSpace(a) || JimengAiImageSizeOptions == null) return;
            // Same Value-based lookup as SelectQwenSize, applied to the Jimeng size list.
            LordaFen.Common.Models.AiImageSizeOption b = JimengAiImageSizeOptions.FirstOrDefault(i => string.Equals(i.Value, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectJimengSize(b);
        }

        /// <summary>
        /// 应用 GPT 版本。
        /// </summary>
        private void SelectGptModel(string a)
        {
            if (string.IsNullOrWhiteSpace(a) || GptModelOptions == null) return;
            // Same Key-based lookup as SelectNanoModel, applied to the GPT model list.
            LordaFen.Common.Models.AiImageApiVersionOption b = GptModelOptions.FirstOrDefault(i => string.Equals(i.Key, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectGptModel(b);
        }

        /// <summary>
        /// 应用 GPT 比例。
        /// </summary>
        private void SelectGptSize(string a)
        {
            if (string.IsNullOrWhiteSpace(a) || GptSizeOptions == null) return;
            // Same Value-based lookup as SelectQwenSize, applied to the GPT size list.
            LordaFen.Common.Models.AiImageSizeOption b = GptSizeOptions.FirstOrDefault(i => string.Equals(i.Value, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectGptSize(b);
        }

        /// <summary>
        /// 应用 GPT 质量。
        /// </summary>
        private void SelectGptQuality(string a)
        {
            if (string.IsNullOrWhiteSpace(a) || GptQualityOptions == null) return;
            // Quality options share the size option type and are also matched on Value.
            LordaFen.Common.Models.AiImageSizeOption b = GptQualityOptions.FirstOrDefault(i => string.Equals(i.Value, a, StringComparison.OrdinalIgnoreCase));
            if (b != null) SelectGptQuality(b);
        }

        /// <summary>
        /// 深拷贝生成快照。
        /// </summary>
        private static AiImageRequestSnapshot CloneSnapshot(AiImageRequestSnapshot a)
        {
            // A null input gives an empty snapshot. Extras are copied into a new dictionary that
            // ignores key case. InputAssets is always a new empty list, so the clone carries no
            // assets.
            if (a == null) return new AiImageRequestSnapshot();
            return new AiImageRequestSnapshot { ProviderKey = a.ProviderKey, ProviderName = a.ProviderName, ModelKey = a.ModelKey, ModelName = a.ModelName, Prompt = a.Prompt, NegativePrompt = a.NegativePrompt, SizeValue = a.SizeValue, SizeLabel = a.SizeLabel, Resolution = a.Resolution, Extras = a.Extras != null ? new Dictionary<string, string>(a.Extras, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), InputAssets = new List<AiImageInputAssetRef>() };
        }

        /// <summary>
        /// 添加一条制图历史。
        /// </summary>
        private void ReplayHistoryDto(AiImageHistoryEntryDto a)
        {
            HistoryDtoReplayContext b = new HistoryDtoReplayContext();
            b.HistoryDto = a;
            b.Owner = this;
            // A DTO without a snapshot is ignored; otherwise the entry is added on the UI thread.
            if (b.HistoryDto?.Snapshot == null) return;
            RunOnUiThread(b.AddHistoryEntry);
        }

        /// <summary>
        /// 从当前输入参数构建并持久化历史快照。
        /// </summary>
        private void SaveCurrentRequestToHistory()
        {
            // A null snapshot means nothing is recorded. The id is the Guid as 32 hex digits with
            // no hyphens, CreatedAt uses local time, and the schema version is 1.
            AiImageRequestSnapshot a = BuildRequestSnapshot(false);
            if (a == null) return;
            ReplayHistoryDto(new AiImageHistoryEntryDto { Id = Guid.NewGuid().ToString("N"), CreatedAt = DateTime.Now, SchemaVersion = 1, Snapshot = a });
        }

        /// <summary>
        /// 从 Nano 快照持久化历史。
        /// </summary>
        private void RecordEditedRequest(string a, string b, string e, IList<NanoSelectedImageItem> h)
        {
            // Null arguments keep the values already in the snapshot. ModelName is always
            // overwritten by ResolveNanoModelLabel(b), even when b is null and ModelKey is kept.
            AiImageRequestSnapshot i = BuildRequestSnapshot(true);
            if (i == null) return;
            i.Prompt = a ?? i.Prompt;
            i.ModelKey = b ?? i.ModelKey;
            i.ModelName = ResolveNanoModelLabel(b);
            i.Resolution = e ?? i.Resolution;
            // Only items with a non-blank OriginalPath are kept, with the file name as display
            // name and role "reference". Because the role is not "copied", these assets are
            // counted as reference images when the entry is reused.
            i.InputAssets = (h ?? new List<NanoSelectedImageItem>()).Where(j => j != null && !string.IsNullOrWhiteSpace(j.OriginalPath)).Select(j => new AiImageInputAssetRef { Path = j.OriginalPath, DisplayName = j.FileName, Role = "reference" }).Where(j => !string.IsNullOrWhiteSpace(j.Path)).ToList();
            ReplayHistoryDto(new AiImageHistoryEntryDto { Id = Guid.NewGuid().ToString("N"), CreatedAt = DateTime.Now, SchemaVersion = 1, Snapshot = i });
        }

        /// <summary>
        /// 按固定模型持久化历史。
        /// </summary>
        private void RecordNanoRequest(string a, string b, IList<NanoSelectedImageItem> e)
        {
            AiImageRequestSnapshot h = BuildRequestSnapshot(true);
            if (h == null) return;
            h.Prompt = a ?? h.Prompt;
            // Model key and name are fixed string-table values, whatever model is currently
            // selected.
            h.ModelKey = StringTable.bgg(-533160772);
            h.ModelName = StringTable.bgg(-533159745);
            h.Resolution = b ?? h.Resolution;
            h.InputAssets = (e ?? new List<NanoSelectedImageItem>()).Where(i => i != null && !string.IsNullOrWhiteSpace(i.OriginalPath)).Select(i => new AiImageInputAssetRef { Path = i.OriginalPath, DisplayName = i.FileName, Role = "reference" }).Where(i => !string.IsNullOrWhiteSpace(i.Path)).ToList();
            ReplayHistoryDto(new AiImageHistoryEntryDto { Id = Guid.NewGuid().ToString("N"), CreatedAt = DateTime.Now, SchemaVersion = 1, Snapshot = h });
        }
    }
}
