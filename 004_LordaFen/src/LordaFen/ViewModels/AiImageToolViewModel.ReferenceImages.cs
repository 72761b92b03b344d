/*
 * Manages the AI image tool's provider choice, per-provider reference-image lists, GPT option
 * selection and the start of Nano and Jimeng generation requests. Each provider's file picker
 * opens a multi-select dialog and passes the chosen paths to its Add…FromFilePaths method. That
 * method filters the paths and appends them to the provider's shared collection, which is capped
 * at four images. The generate methods check the feature, the reuse count and the prompt, then
 * hash the request into a fingerprint and compare it with the fingerprint stored for the previous
 * request. If they match, the user must confirm before the fingerprint is saved, the request is
 * recorded and the asynchronous run starts. Toasts and dialogs are routed to a host window handle
 * that is resolved from the CDR bridge and the service locator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using LordaFen.Common;
using LordaFen.Common.Models;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Changing the provider keeps the IsSelected flags in step, so only items equal to the new
        /// value are flagged. It raises two change notifications and rebuilds the provider view.
        /// The reuse template is cleared only outside initialization and only when the key really
        /// differs, ignoring case. For example, going from no provider (null key) to any provider
        /// with a key clears it, while null to null does not.
        /// </summary>
        public AiImageProviderOption SelectedAiImageProvider
        {
            get => selectedAiImageProvider;
            set
            {
                if (selectedAiImageProvider != value)
                {
                    // The old key has to be read before the field is overwritten, because it is
                    // compared with the new key further down.
                    var previousKey = selectedAiImageProvider?.Key;
                    selectedAiImageProvider = value;
                    if (AiImageProviders != null)
                    {
                        foreach (var item in AiImageProviders)
                        {
                            // If the value is null, every provider's flag becomes false.
                            item.IsSelected = item == value;
                        }
                    }

                    RaisePropertyChanged(StringTable.bgg(-533156341));
                    RaisePropertyChanged(StringTable.bgg(-533156123));
                    // This runs on every real change, including during initialization, so the
                    // shown view always matches the provider.
                    ApplyProviderView();
                    // While initializing, a provider switch leaves any reuse template in place.
                    if (!isInitializing)
                    {
                        var newKey = selectedAiImageProvider?.Key;
                        if (!string.Equals(previousKey, newKey, StringComparison.OrdinalIgnoreCase))
                        {
                            ClearReuseTemplate();
                        }
                    }
                }
            }
        }

        public RelayCommand<AiImageProviderOption> SelectProviderCommand => selectProviderCommand;

        public string SelectedProviderKey => SelectedAiImageProvider?.Key;

        /// <summary>
        /// The setter is private and raises a notification only when the reference changes.
        /// </summary>
        public object SelectedProviderView
        {
            get => selectedProviderView;
            private set
            {
                if (selectedProviderView != value)
                {
                    selectedProviderView = value;
                    RaisePropertyChanged(StringTable.bgg(-533156157));
                }
            }
        }

        public ObservableCollection<AiImageApiVersionOption> JimengApiVersions
        {
            get => jimengApiVersions;
            private set
            {
                if (jimengApiVersions != value)
                {
                    jimengApiVersions = value;
                    RaisePropertyChanged(StringTable.bgg(-533161009));
                }
            }
        }

        /// <summary>
        /// A change raises three notifications. The cost text below is computed on each read, so
        /// bindings only refresh it through a notification.
        /// </summary>
        public AiImageApiVersionOption SelectedJimengApiVersion
        {
            get => selectedJimengApiVersion;
            private set
            {
                if (selectedJimengApiVersion != value)
                {
                    selectedJimengApiVersion = value;
                    RaisePropertyChanged(StringTable.bgg(-533160978));
                    RaisePropertyChanged(StringTable.bgg(-533161200));
                    RaisePropertyChanged(StringTable.bgg(-533161049));
                }
            }
        }

        /// <summary>
        /// The cost is inserted into a format string from the string table, and the result is empty
        /// when no version is selected.
        /// </summary>
        public string JimengApiCostDisplay
        {
            get
            {
                var version = SelectedJimengApiVersion;
                return version != null ? string.Format(StringTable.bgg(-533156168), version.Cost) : string.Empty;
            }
        }

        public ObservableCollection<AiImageApiVersionOption> NanoModelOptions
        {
            get => nanoModelOptions;
            private set
            {
                if (nanoModelOptions != value)
                {
                    nanoModelOptions = value;
                    RaisePropertyChanged(StringTable.bgg(-533156186));
                }
            }
        }

        public AiImageApiVersionOption SelectedNanoModel
        {
            get => selectedNanoModel;
            private set
            {
                if (selectedNanoModel != value)
                {
                    selectedNanoModel = value;
                    RaisePropertyChanged(StringTable.bgg(-533156193));
                    RaisePropertyChanged(StringTable.bgg(-533155977));
                    RaisePropertyChanged(StringTable.bgg(-533155988));
                }
            }
        }

        /// <summary>
        /// The null-conditional turns a missing model into null, and the ?? turns that into an
        /// empty string. The number is formatted with ToString() under the current culture.
        /// </summary>
        public string NanoModelCostDisplay
        {
            get
            {
                var model = SelectedNanoModel;
                return model?.Cost.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// This returns true unconditionally, so any command bound to this check is always enabled;
        /// the three similar checks below behave the same way.
        /// </summary>
        private bool CanEditNanoImages()
        {
            return true;
        }

        private bool CanGenerateNano()
        {
            return true;
        }

        private bool CanEditJimengImages()
        {
            return true;
        }

        private bool CanGenerateJimeng()
        {
            return true;
        }

        private void ClearNanoHint()
        {
            NanoImagesHintText = string.Empty;
        }

        private void ClearJimengHint()
        {
            Jimeng45ImagesHintText = string.Empty;
        }

        /// <summary>
        /// Cancelling or closing the dialog leaves the list untouched. Any exception, including one
        /// raised by the dialog, becomes an error toast instead of propagating.
        /// </summary>
        private void PickJimengFiles()
        {
            try
            {
                var dialog = new OpenFileDialog();
                dialog.Title = StringTable.bgg(-533156018);
                dialog.Multiselect = true;
                dialog.Filter = StringTable.bgg(-533156049);
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                AddJimeng45ImagesFromFilePaths(dialog.FileNames);
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        /// <summary>
        /// Appends up to the free slots of the four-image limit. For example, with 3 images already
        /// selected and the paths {"", missing.jpg, a valid file, another valid file}: remaining =
        /// 1, candidates = 3 after dropping the blank entry, and accepted = 1. One image is added,
        /// and because 3 &gt; 1 a warning toast follows.
        /// </summary>
        public void AddJimeng45ImagesFromFilePaths(IEnumerable<string> filePaths)
        {
            try
            {
                if (filePaths == null)
                {
                    return;
                }

                // Math.Max keeps remaining at zero even if the list somehow holds more than four.
                var remaining = Math.Max(0, 4 - jimengSelectedImages.Count);
                if (remaining <= 0)
                {
                    ShowToastForError(StringTable.bgg(-533159980), true);
                    return;
                }

                // Blank entries are removed before counting, so they never trigger the
                // partial-acceptance warning.
                var candidates = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
                // Existence and extension are checked before Take, so rejected files do not use up
                // a slot. Because Take stops the lazy chain, paths after the last free slot are
                // never checked on disk.
                var accepted = candidates.Where(path => File.Exists(path)).Where(IsSupportedImageFile).Take(remaining).ToList();
                if (accepted.Count == 0)
                {
                    ShowToastForError(StringTable.bgg(-533155890), true);
                    return;
                }

                foreach (var path in accepted)
                {
                    jimengSelectedImages.Add(NanoSelectedImageItem.FromFile(path, null));
                }

                // The warning covers every non-blank path that was dropped, whether the file was
                // missing, had an unsupported extension or was over the cap.
                if (candidates.Count > accepted.Count)
                {
                    ShowToast(StringTable.bgg(-533159811), ToastKind.Warning);
                }
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        /// <summary>
        /// Maps the reference count to a size: zero or one (and any negative value) gives 2048, two
        /// or three gives 1536, and four or more gives 1024.
        /// </summary>
        private static int GetImageSizeForCount(int count)
        {
            if (count <= 1)
            {
                return 2048;
            }

            if (count <= 3)
            {
                return 1536;
            }

            return 1024;
        }

        /// <summary>
        /// Same flow as the Jimeng picker, but it feeds the Nano list.
        /// </summary>
        private void PickNanoFiles()
        {
            try
            {
                var dialog = new OpenFileDialog();
                dialog.Title = StringTable.bgg(-533156018);
                dialog.Multiselect = true;
                dialog.Filter = StringTable.bgg(-533156049);
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                AddNanoImagesFromFilePaths(dialog.FileNames);
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        /// <summary>
        /// Same filtering and four-image cap as the Jimeng method, applied to nanoSelectedImages.
        /// Only the target collection differs.
        /// </summary>
        public void AddNanoImagesFromFilePaths(IEnumerable<string> filePaths)
        {
            try
            {
                if (filePaths == null)
                {
                    return;
                }

                var remaining = Math.Max(0, 4 - nanoSelectedImages.Count);
                if (remaining <= 0)
                {
                    ShowToastForError(StringTable.bgg(-533159980), true);
                    return;
                }

                var candidates = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
                var accepted = candidates.Where(path => File.Exists(path)).Where(IsSupportedImageFile).Take(remaining).ToList();
                if (accepted.Count == 0)
                {
                    ShowToastForError(StringTable.bgg(-533155890), true);
                    return;
                }

                foreach (var path in accepted)
                {
                    nanoSelectedImages.Add(NanoSelectedImageItem.FromFile(path, null));
                }

                if (candidates.Count > accepted.Count)
                {
                    ShowToast(StringTable.bgg(-533159811), ToastKind.Warning);
                }
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        /// <summary>
        /// The extension is trimmed and lower-cased before being compared with five string-table
        /// entries, so differences in letter case do not matter.
        /// </summary>
        private static bool IsSupportedImageFile(string path)
        {
            var extension = Path.GetExtension(path) ?? string.Empty;
            extension = extension.Trim().ToLowerInvariant();
            return extension == StringTable.bgg(-533181684) || extension == StringTable.bgg(-533178277) || extension == StringTable.bgg(-533159862) || extension == StringTable.bgg(-533173874) || extension == StringTable.bgg(-533173652);
        }

        private void ClearNanoSelection()
        {
            nanoSelectedImages.Clear();
        }

        private void ClearJimengSelection()
        {
            jimengSelectedImages.Clear();
        }

        /// <summary>
        /// A null item is ignored. Removing an item that is not in the list leaves the list
        /// unchanged.
        /// </summary>
        private void RemoveNanoImage(NanoSelectedImageItem item)
        {
            if (item == null)
            {
                return;
            }

            nanoSelectedImages.Remove(item);
        }

        private void RemoveJimengImage(NanoSelectedImageItem item)
        {
            if (item == null)
            {
                return;
            }

            jimengSelectedImages.Remove(item);
        }

        private bool CanEditGptImages()
        {
            return true;
        }

        private bool CanGenerateGpt()
        {
            return true;
        }

        private void ClearGptHint()
        {
            GptImagesHintText = string.Empty;
        }

        /// <summary>
        /// Same dialog flow as the other pickers, feeding the GPT list.
        /// </summary>
        private void PickGptFiles()
        {
            try
            {
                var dialog = new OpenFileDialog();
                dialog.Title = StringTable.bgg(-533156018);
                dialog.Multiselect = true;
                dialog.Filter = StringTable.bgg(-533156049);
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                AddGptImagesFromFilePaths(dialog.FileNames);
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        /// <summary>
        /// Same filtering and four-image cap as the other Add methods, applied to
        /// gptSelectedImages.
        /// </summary>
        public void AddGptImagesFromFilePaths(IEnumerable<string> filePaths)
        {
            try
            {
                if (filePaths == null)
                {
                    return;
                }

                var remaining = Math.Max(0, 4 - gptSelectedImages.Count);
                if (remaining <= 0)
                {
                    ShowToastForError(StringTable.bgg(-533159980), true);
                    return;
                }

                var candidates = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
                var accepted = candidates.Where(path => File.Exists(path)).Where(IsSupportedImageFile).Take(remaining).ToList();
                if (accepted.Count == 0)
                {
                    ShowToastForError(StringTable.bgg(-533155890), true);
                    return;
                }

                foreach (var path in accepted)
                {
                    gptSelectedImages.Add(NanoSelectedImageItem.FromFile(path, null));
                }

                if (candidates.Count > accepted.Count)
                {
                    ShowToast(StringTable.bgg(-533159811), ToastKind.Warning);
                }
            }
            catch (Exception ex)
            {
                ShowToastForError(ex.Message, true);
            }
        }

        private void ClearGptImages()
        {
            gptSelectedImages.Clear();
        }

        private void RemoveGptImage(NanoSelectedImageItem item)
        {
            if (item == null)
            {
                return;
            }

            gptSelectedImages.Remove(item);
        }

        /// <summary>
        /// Does nothing for null, for the current model, or when no options are loaded. Otherwise
        /// it clears every option's flag, marks the chosen option (even one outside the list),
        /// stores it and then runs the model-change handler with its key.
        /// </summary>
        private void SelectGptModel(AiImageApiVersionOption option)
        {
            if (option == null || option == SelectedGptModel || gptModelOptions == null)
            {
                return;
            }

            foreach (var model in gptModelOptions)
            {
                model.IsSelected = false;
            }

            option.IsSelected = true;
            SelectedGptModel = option;
            OnGptModelChanged(option.Key);
        }

        /// <summary>
        /// Writes the backing field directly, then pushes the option's Value into GptSelectedSize
        /// so that later requests use it.
        /// </summary>
        private void SelectGptSize(AiImageSizeOption option)
        {
            if (option == null || option == selectedGptSize || gptSizeOptions == null)
            {
                return;
            }

            foreach (var size in gptSizeOptions)
            {
                size.IsSelected = false;
            }

            option.IsSelected = true;
            selectedGptSize = option;
            GptSelectedSize = option.Value;
        }

        /// <summary>
        /// Besides selecting the option, this remembers the quality per model key and overwrites
        /// any earlier entry for that model. Nothing is remembered when the model key or the value
        /// is blank.
        /// </summary>
        private void SelectGptQuality(AiImageSizeOption option)
        {
            if (option == null || option == selectedGptQuality || gptQualityOptions == null)
            {
                return;
            }

            foreach (var quality in gptQualityOptions)
            {
                quality.IsSelected = false;
            }

            option.IsSelected = true;
            SelectedGptQuality = option;
            var modelKey = SelectedGptModel?.Key;
            if (!string.IsNullOrWhiteSpace(modelKey) && !string.IsNullOrWhiteSpace(option.Value))
            {
                gptQualityByModel[modelKey] = option.Value;
            }
        }

        /// <summary>
        /// Missing model, name or size values fall back to string-table defaults. Style and
        /// background are filled only when the draft reports an extended model, and that check runs
        /// after the model key is set, so it depends on that key.
        /// </summary>
        private DraftValues BuildGptRequest()
        {
            var model = SelectedGptModel;
            var draft = new DraftValues();
            draft.ModelKey(model?.Key ?? StringTable.bgg(-533170163));
            draft.ModelName(model?.Label ?? StringTable.bgg(-533169949));
            draft.Size(string.IsNullOrWhiteSpace(gptSelectedSize) ? StringTable.bgg(-533169873) : gptSelectedSize);
            draft.Quality(selectedGptSize?.Label ?? string.Empty);
            draft.Ratio(gptResolution);
            if (draft.IsV25ExtendedModel())
            {
                draft.Style(selectedGptQuality?.Value);
                draft.Background = string.IsNullOrWhiteSpace(gptBackground) ? StringTable.bgg(-533169873) : gptBackground;
            }

            return draft;
        }

        /// <summary>
        /// Returns empty only when the prompt is blank and there are no images; a blank prompt with
        /// one image is still hashed. The fields are joined with '|' after a fixed prefix. Image
        /// paths are appended in list order, so reordering the images changes the hash. Items
        /// without a source path are skipped, so lists that differ only by such items hash the
        /// same.
        /// </summary>
        private static string ComputeGptRequestHash(string prompt, DraftValues settings, IList<NanoSelectedImageItem> images)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                if (images == null || images.Count == 0)
                {
                    return string.Empty;
                }
            }

            // The using block disposes the SHA-256 instance once the hash is computed.
            using (var sha = SHA256.Create())
            {
                var builder = new StringBuilder(StringTable.bgg(-533159882));
                builder.Append(prompt?.Trim() ?? string.Empty);
                builder.Append('|');
                builder.Append(settings?.ModelKey() ?? string.Empty);
                builder.Append('|');
                builder.Append(settings?.ComputeAspectRatio() ?? string.Empty);
                builder.Append('|');
                builder.Append(settings?.Style() ?? string.Empty);
                builder.Append('|');
                builder.Append(settings?.Background ?? string.Empty);
                builder.Append('|');
                if (images != null)
                {
                    foreach (var item in images)
                    {
                        if (item != null && !string.IsNullOrWhiteSpace(item.SourcePath))
                        {
                            builder.Append(item.SourcePath);
                            builder.Append('|');
                        }
                    }
                }

                var text = builder.ToString();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // The hex text from BitConverter is cleaned by a table-defined replacement and
                // then lower-cased.
                return BitConverter.ToString(hash).Replace(StringTable.bgg(-533198111), string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// The checks run in order: feature, reuse count, then the host window handle used for
        /// every message that follows. After that come the prompt, the image count, defaults for
        /// model and size, and a duplicate check against the last Nano fingerprint before the
        /// request is recorded and run.
        /// </summary>
        private void GenerateNanoImages()
        {
            if (!HasAiPaintingFeature())
            {
                return;
            }

            if (!ValidateReuseReferenceCount())
            {
                return;
            }

            // With no CDR application the handle is zero. With an application, the service's host
            // window is preferred, and the application window is used when no service is
            // registered.
            var app = AttachBridge.CdrApplication;
            IntPtr handle;
            if (app == null)
            {
                handle = IntPtr.Zero;
            }
            else
            {
                ICdrService service = CdrServiceLocator.Current;
                handle = service == null ? (IntPtr)app.AppWindow.Handle : service.GetHostWindowHandle();
            }

            // Trimming first means a prompt made only of whitespace is rejected the same way as a
            // null one.
            var prompt = (AiImagePrompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                AiImageLastError = StringTable.bgg(-533157629);
                ToastNotifier.ShowToast(handle, StringTable.bgg(-533166750), true, 2500);
                return;
            }

            if (nanoSelectedImages.Count > 4)
            {
                ToastNotifier.ShowToast(handle, StringTable.bgg(-533159980), true, 2500);
                return;
            }

            var model = SelectedNanoModel?.Key;
            if (string.IsNullOrWhiteSpace(model))
            {
                model = StringTable.bgg(-533160788);
            }

            var size = string.IsNullOrWhiteSpace(nanoImageSize) ? StringTable.bgg(-533169568) : nanoImageSize;
            // ToList takes a snapshot of the item references, so later edits to the observable
            // collection do not change this request's list.
            var images = nanoSelectedImages.ToList();
            var count = images.Count;
            if (count > 0)
            {
                GetImageSizeForCount(count);
            }

            var fingerprint = BuildJimengRequestKey(prompt, model, size, images);
            // A blank fingerprint never triggers the check. A match asks a Yes/No question, and
            // any answer other than Yes abandons the request.
            if (!string.IsNullOrWhiteSpace(fingerprint) && string.Equals(fingerprint, lastNanoRequestKey, StringComparison.Ordinal))
            {
                if (MessageBox.Show(StringTable.bgg(-533157378), StringTable.bgg(-533136222), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The fingerprint is stored before the run starts, so an identical second click asks
            // for confirmation again.
            lastNanoRequestKey = fingerprint;
            RecordEditedRequest(prompt, model, size, images);
            RunNanoRequestAsync(handle, prompt, model, size, images, false);
        }

        /// <summary>
        /// Follows the same sequence as the Nano generator but with the Jimeng image list and
        /// resolution. The fingerprint is built with a fixed model string, and the previous
        /// fingerprint is kept in jimengDefaultModel.
        /// </summary>
        private void GenerateJimengImages()
        {
            if (!HasAiPaintingFeature())
            {
                return;
            }

            if (!ValidateReuseReferenceCount())
            {
                return;
            }

            var app = AttachBridge.CdrApplication;
            IntPtr handle;
            if (app == null)
            {
                handle = IntPtr.Zero;
            }
            else
            {
                ICdrService service = CdrServiceLocator.Current;
                handle = service == null ? (IntPtr)app.AppWindow.Handle : service.GetHostWindowHandle();
            }

            var prompt = (AiImagePrompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                AiImageLastError = StringTable.bgg(-533157629);
                ToastNotifier.ShowToast(handle, StringTable.bgg(-533166750), true, 2500);
                return;
            }

            if (jimengSelectedImages.Count > 4)
            {
                ToastNotifier.ShowToast(handle, StringTable.bgg(-533159980), true, 2500);
                return;
            }

            // A blank resolution falls back to a default. Any value that does not match one of
            // three accepted string-table values, ignoring case, is also replaced by that default.
            var size = string.IsNullOrWhiteSpace(jimengResolution) ? StringTable.bgg(-533169568) : jimengResolution;
            if (!string.Equals(size, StringTable.bgg(-533169543), StringComparison.OrdinalIgnoreCase) && !string.Equals(size, StringTable.bgg(-533169568), StringComparison.OrdinalIgnoreCase) && !string.Equals(size, StringTable.bgg(-533169553), StringComparison.OrdinalIgnoreCase))
            {
                size = StringTable.bgg(-533169568);
            }

            var images = jimengSelectedImages.ToList();
            var fingerprint = BuildJimengRequestKey(prompt, StringTable.bgg(-533160772), size, images);
            // The new fingerprint is compared with the value held in jimengDefaultModel, and a
            // matching request needs the user's Yes to continue.
            if (!string.IsNullOrWhiteSpace(fingerprint) && string.Equals(fingerprint, jimengDefaultModel, StringComparison.Ordinal))
            {
                if (MessageBox.Show(StringTable.bgg(-533157378), StringTable.bgg(-533136222), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            jimengDefaultModel = fingerprint;
            RecordNanoRequest(prompt, size, images);
            RunJimengRequestAsync(handle, prompt, size, images, false);
        }

        /// <summary>
        /// Builds a labelled text of the trimmed prompt, model, size and image paths, with the
        /// paths joined by ';', then hashes it. Every input is null-safe. A null image still adds
        /// an empty segment, so the positions of the other paths are kept.
        /// </summary>
        private static string BuildJimengRequestKey(string prompt, string model, string size, IList<NanoSelectedImageItem> images)
        {
            var builder = new StringBuilder(StringTable.bgg(-533159901));
            builder.Append((prompt ?? string.Empty).Trim());
            builder.Append(StringTable.bgg(-533159891)).Append(model ?? string.Empty);
            builder.Append(StringTable.bgg(-533159905)).Append(size ?? string.Empty);
            builder.Append(StringTable.bgg(-533159924));
            if (images != null && images.Count > 0)
            {
                for (var i = 0; i < images.Count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(';');
                    }

                    builder.Append(images[i]?.SourcePath ?? string.Empty);
                }
            }

            return ComputeSha256Hex(builder.ToString());
        }

        /// <summary>
        /// Null is hashed as empty text. The input is encoded as UTF-8, and each of SHA-256's 32
        /// bytes is formatted with a string-table format. The builder is pre-sized to 64 characters
        /// because each byte gives two hex digits.
        /// </summary>
        private static string ComputeSha256Hex(string text)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                var hash = sha.ComputeHash(bytes);
                var builder = new StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    builder.Append(hash[i].ToString(StringTable.bgg(-533159683)));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Handle resolution differs from the generate methods here. A registered service wins even
        /// when there is no CDR application, and the application window is used only when there is
        /// no service. Toasts last 3000 ms.
        /// </summary>
        private void ShowToast(string message, ToastKind kind)
        {
            var app = AttachBridge.CdrApplication;
            ICdrService service = CdrServiceLocator.Current;
            IntPtr handle;
            if (service == null)
            {
                handle = app != null ? (IntPtr)app.AppWindow.Handle : IntPtr.Zero;
            }
            else
            {
                handle = service.GetHostWindowHandle();
            }

            ToastNotifier.ShowToast(handle, message, kind, 3000);
        }

        /// <summary>
        /// The bool is converted to a tone through ToastTone.FromIsError and forwarded to
        /// ShowToast, so error toasts get the same handle lookup and duration.
        /// </summary>
        private void ShowToastForError(string message, bool isError)
        {
            ShowToast(message, ToastTone.FromIsError(isError));
        }
    }
}
