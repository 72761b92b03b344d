/*
 * Holds helper types and flows for the AI image tool view model. Draft value accessors pass the
 * model key, size and ratio to GptImageCatalog. Small closure classes carry the state for
 * confirmation dialogs and for proxy calls that post or delete favorites and then reload the
 * favorites page. One flow exports selected bitmap shapes from the drawing host into the Jimeng
 * image list, and another posts a prompt and turns the returned image into a string result. Every
 * server call reads the same response code: 20001 raises AiImageToolException, and any code other
 * than 10000 raises InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Corel.Interop.VGCore;
using LordaFen.Common;
using LordaFen.Common.Models;
using LordaFen.Services.AiImage;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        private sealed partial class DraftValues
        {
            /// <summary>
            /// Reading and writing are method overloads rather than a property. Size() returns
            /// sizeText and Size(value) replaces it with no checks, so null is stored as given.
            /// Quality, Ratio and Style follow the same pattern.
            /// </summary>
            public string Size()
            {
                return sizeText;
            }

            public void Size(string value)
            {
                sizeText = value;
            }

            public string Quality()
            {
                return quality;
            }

            public void Quality(string value)
            {
                quality = value;
            }

            public string Ratio()
            {
                return ratio;
            }

            public void Ratio(string value)
            {
                ratio = value;
            }

            public string Style()
            {
                return style;
            }

            public void Style(string value)
            {
                style = value;
            }

            /// <summary>
            /// Background is the only value here exposed as a real property, so it is read and
            /// written with property syntax instead of call syntax.
            /// </summary>
            public string Background
            {
                get { return background; }
                set { background = value; }
            }

            /// <summary>
            /// Both model checks forward ModelKey() to GptImageCatalog, so they track whatever key
            /// the draft currently holds.
            /// </summary>
            public bool IsV25Model()
            {
                return GptImageCatalog.IsV25Model(ModelKey());
            }

            public bool IsV25ExtendedModel()
            {
                return GptImageCatalog.IsV25ExtendedModel(ModelKey());
            }

            /// <summary>
            /// The result depends on whether the model key names an extended model as well as on
            /// the size and ratio.
            /// </summary>
            public string ComputeAspectRatio()
            {
                // Size and ratio are read through the accessors at call time, so a value set with
                // Size(value) or Ratio(value) affects the very next result.
                return GptImageCatalog.ResolveAspectRatio(Size(), Ratio(), IsV25ExtendedModel());
            }

            public string ResolveEndpointUrl()
            {
                // The endpoint depends only on the model key, not on size, ratio or quality.
                return GptImageCatalog.ResolveEndpoint(ModelKey());
            }
        }

        /// <summary>
        /// Captures a service and a file path for a deferred import. Both fields must be set before
        /// RunImport runs, because cdrService is dereferenced there without a null check.
        /// </summary>
        private sealed class CdrImportFileContext
        {
            public ICdrService cdrService;
            public string filePath;

            internal bool RunImport()
            {
                return cdrService.ImportFile(filePath);
            }
        }

        private sealed class FavoriteRenameContext
        {
            public AiImageFavoriteEntryVm favoriteEntry;
            public string prompt;
            public AiImageToolViewModel owner;

            /// <summary>
            /// Posts the favorite's provider key, the given name and its serialized request
            /// snapshot, then reloads the favorites from page 1. Server failures are reported as
            /// toasts and never rethrown.
            /// </summary>
            internal void SubmitGeneration()
            {
                try
                {
                    // The same table string serves as the initial value and as the fallback when
                    // serialization throws, so Parameters is never left null.
                    string snapshotJson = StringTable.Get(-533183909);
                    try
                    {
                        // A null snapshot is replaced by a new empty AiImageRequestSnapshot, so an
                        // object is always serialized.
                        snapshotJson = JsonConvert.SerializeObject(favoriteEntry.Dto.Snapshot ?? new AiImageRequestSnapshot());
                    }
                    catch
                    {
                        snapshotJson = StringTable.Get(-533183909);
                    }

                    var payload = new { InterfaceProvider = favoriteEntry.ProviderKey, Name = prompt, Parameters = snapshotJson, ReferenceImageCount = favoriteEntry.Dto.ReferenceImageCount, SchemaVersion = 1 };
                    // The call is given a 30000 ms limit and an accepted-status list that holds
                    // only 200.
                    JObject response = SendProxyRequest(StringTable.Get(-533177776), StringTable.Get(-533144366), payload, 30000, new[] { 200 });
                    // A null response or a missing code becomes 0. Since 0 is not 10000, that case
                    // ends in InvalidOperationException.
                    int code = (response?.Value<int?>(StringTable.Get(-533180142))).GetValueOrDefault();
                    if (code == 20001)
                    {
                        // The message of this exception is shown unprefixed at the first catch,
                        // while other failures get a prefix at the second catch.
                        throw new AiImageToolException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160534));
                    }
                    if (code != 10000)
                    {
                        throw new InvalidOperationException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160363));
                    }

                    // The page index is reset to 1 before reloading, unlike the removal and delete
                    // paths, which reload the page already shown.
                    owner.favoritePageIndex = 1;
                    owner.LoadHistoryPage(owner.favoritePageIndex, owner.favoritePageSize);
                }
                catch (AiImageToolException ex)
                {
                    owner.ShowToastForError(ex.Message ?? StringTable.Get(-533160534), true);
                }
                catch (Exception ex)
                {
                    owner.ShowToastForError(string.Concat(StringTable.Get(-533160378), ex.Message ?? StringTable.Get(-533182466)), true);
                }
            }

            /// <summary>
            /// Sends the favorite's Id as TaskID together with the given name, then reloads the
            /// current favorites page, using the same code checks and toasts as SubmitGeneration.
            /// </summary>
            internal void SubmitRemoval()
            {
                try
                {
                    var payload = new { TaskID = favoriteEntry.Id, Name = prompt };
                    JObject response = SendProxyRequest(StringTable.Get(-533177776), StringTable.Get(-533160395), payload, 30000, new[] { 200 });
                    int code = (response?.Value<int?>(StringTable.Get(-533180142))).GetValueOrDefault();
                    if (code == 20001)
                    {
                        throw new AiImageToolException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160534));
                    }
                    if (code != 10000)
                    {
                        throw new InvalidOperationException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160428));
                    }

                    // favoritePageIndex is left unchanged, so the user stays on the page they were
                    // viewing.
                    owner.LoadHistoryPage(owner.favoritePageIndex, owner.favoritePageSize);
                }
                catch (AiImageToolException ex)
                {
                    owner.ShowToastForError(ex.Message ?? StringTable.Get(-533160534), true);
                }
                catch (Exception ex)
                {
                    owner.ShowToastForError(string.Concat(StringTable.Get(-533160437), ex.Message ?? StringTable.Get(-533182466)), true);
                }
            }
        }

        private sealed class ConfirmClearClosure
        {
            public string message;
            public bool confirmed;
            public AiImageToolViewModel owner;

            /// <summary>
            /// confirmed becomes true only when the user answers Yes. It stays false until this
            /// method has run.
            /// </summary>
            internal void ShowConfirmation()
            {
                MessageBoxResult result = MessageBox.Show(message, StringTable.Get(-533160684), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                confirmed = result == MessageBoxResult.Yes;
            }

            /// <summary>
            /// Resets only local state; no server call is made here. currentPage returns to 1 and
            /// hasMorePages to false so paging starts over, and historyIdFilter is cleared along
            /// with the entries so the two stay in step. The refresh calls then update the views.
            /// </summary>
            internal void ClearHistory()
            {
                owner.historyEntries.Clear();
                owner.currentPage = 1;
                owner.hasMorePages = false;
                owner.historyCount = 0;
                owner.historyIdFilter.Clear();
                owner.RefreshAll();
                owner.RefreshAllViews();
            }
        }

        private sealed class JimengSizeContext
        {
            public string sizeValue;

            /// <summary>
            /// Compares ignoring case, so an option value of "1024X1024" matches a sizeValue of
            /// "1024x1024". A null option throws.
            /// </summary>
            internal bool MatchesValue(AiImageSizeOption option)
            {
                return string.Equals(option.Value, sizeValue, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The window handle for toasts comes from the service when one exists, otherwise from the
        /// application window, and otherwise is IntPtr.Zero.
        /// </summary>
        private async void ImportSelectedBitmapsToJimeng()
        {
            Corel.Interop.VGCore.Application application = AttachBridge.CdrApplication;
            ICdrService cdrService = CdrServiceLocator.Current;
            IntPtr windowHandle = cdrService != null
                ? cdrService.GetHostWindowHandle()
                : application != null ? (IntPtr)application.AppWindow.Handle : IntPtr.Zero;

            // With no application object but a service, the work goes to ProcessCdrShapesAsync
            // with a limit argument of 10 and the current image count. The direct path below caps
            // the list at 4.
            if (application == null && cdrService != null)
            {
                await ProcessCdrShapesAsync(cdrService, windowHandle, StringTable.Get(-533163926), AddJimeng45ImageFromCdr, 10, jimengSelectedImages.Count);
                return;
            }

            Document document = application != null ? application.ActiveDocument : null;
            if (application == null)
            {
                ToastNotifier.ShowToast(windowHandle, StringTable.Get(-533178312), true, 3000);
                return;
            }
            if (document == null)
            {
                ToastNotifier.ShowToast(windowHandle, StringTable.Get(-533178363), true, 3000);
                return;
            }

            ShapeRange selection = application.ActiveSelectionRange;
            if (selection == null || selection.Count == 0)
            {
                ToastNotifier.ShowToast(windowHandle, StringTable.Get(-533159947), true, 3000);
                return;
            }

            // Counts the free slots. With 3 images, remaining is 1; with 4 or more, Math.Max
            // clamps it to 0 and the toast below ends the call.
            int remaining = Math.Max(0, 4 - jimengSelectedImages.Count);
            if (remaining <= 0)
            {
                ToastNotifier.ShowToast(windowHandle, StringTable.Get(-533159980), true, 3000);
                return;
            }

            int imported = 0;
            bool commandGroupStarted = false;
            try
            {
                // The exports run inside one document command group with Optimization switched on.
                // The finally block turns Optimization off and ends the group only if it was
                // begun.
                document.BeginCommandGroup(StringTable.Get(-533163939));
                commandGroupStarted = true;
                application.Optimization = true;

                Shapes shapes = selection.Shapes;
                if (shapes == null)
                {
                    ToastNotifier.ShowToast(windowHandle, StringTable.Get(-533160042), true, 3000);
                    // Returning from inside the try still runs the finally block, so Optimization
                    // is reset here too.
                    return;
                }

                // The shape collection is indexed from 1. The loop ends once imported reaches
                // remaining. For example, with remaining 2 and bitmaps at positions 1, 3 and 4,
                // only 1 and 3 are taken.
                for (int i = 1; i <= shapes.Count && imported < remaining; i++)
                {
                    Shape shape = shapes[i];
                    // Non-bitmap shapes are skipped and do not use a slot.
                    if (shape == null || shape.Type != cdrShapeType.cdrBitmapShape)
                    {
                        continue;
                    }

                    // Exports as PNG with 2048 passed twice. A blank path or a missing file skips
                    // the shape without a message.
                    string path = ReservedMarker2.ExportShapeToFile(application, shape, StringTable.Get(-533163974), ReservedMarker2.ExportFormat.Png, 2048, 2048);
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        continue;
                    }

                    // Records the source document, page and layer names along with the shape's
                    // size and lower-left position. A shape with no layer or page gives null
                    // names.
                    var context = new CdrImportContext
                    {
                        DocumentName = document != null ? document.Name : null,
                        PageName = shape.Layer?.Page?.Name,
                        LayerName = shape.Layer?.Name,
                        Width = shape.SizeWidth,
                        Height = shape.SizeHeight,
                        Left = shape.LeftX,
                        Bottom = shape.BottomY
                    };
                    jimengSelectedImages.Add(NanoSelectedImageItem.FromFile(path, context));
                    imported++;
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message and returns, so the summary toast is skipped. The
                // finally block still runs first.
                ToastNotifier.ShowToast(windowHandle, ex.Message, true, 3500);
                return;
            }
            finally
            {
                application.Optimization = false;
                if (commandGroupStarted)
                {
                    try
                    {
                        // Any error from EndCommandGroup is swallowed so that the window refresh
                        // after it still happens.
                        if (document != null)
                        {
                            document.EndCommandGroup();
                        }
                    }
                    catch
                    {
                    }
                }
                application.ActiveWindow?.Refresh();
            }

            // With nothing imported, an error toast is shown for 3500 ms. Otherwise the count is
            // formatted into a non-error toast shown for 2000 ms.
            if (imported <= 0)
            {
                ToastNotifier.ShowToast(windowHandle, StringTable.Get(-533164013), true, 3500);
            }
            else
            {
                ToastNotifier.ShowToast(windowHandle, string.Format(StringTable.Get(-533163808), imported), false, 2000);
            }
        }

        /// <summary>
        /// The prompts are trimmed, and size falls back to index 0 when no option is selected. The
        /// parameters are logged before a 120000 ms post. Every failure throws to the caller, since
        /// nothing is caught here.
        /// </summary>
        private async Task<string> GenerateAndUploadAsync()
        {
            var parameters = new { prompt = AiImagePrompt?.Trim(), negativePrompt = AiImageNegativePrompt?.Trim(), size = SelectedAiImageSize?.Index ?? 0 };
            LocalLogger.Write(StringTable.Get(-533162757), string.Concat(StringTable.Get(-533157557), JsonConvert.SerializeObject(parameters)), LogLevel.Info, string.Empty, 0);

            JObject response = await PostJsonAsync(StringTable.Get(-533157593), parameters, 120000);
            if (response == null)
            {
                throw new InvalidOperationException(StringTable.Get(-533162859));
            }

            // A missing code reads as 0 and falls through to the non-10000 check, which uses the
            // server message or a fallback text.
            int? code = response.Value<int?>(StringTable.Get(-533180142));
            if (code.GetValueOrDefault() == 20001)
            {
                throw new AiImageToolException(StringTable.Get(-533162557));
            }
            if (code.GetValueOrDefault() != 10000)
            {
                throw new InvalidOperationException(response.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533162570));
            }

            JToken data = response[StringTable.Get(-533177420)];
            if (data == null)
            {
                throw new InvalidOperationException(StringTable.Get(-533162585));
            }

            // ExtractImageData pulls the image text out of the data token. An empty result is
            // rejected before LoadImageBase64Async runs.
            string image = ExtractImageData(data);
            if (string.IsNullOrEmpty(image))
            {
                throw new InvalidOperationException(StringTable.Get(-533162981));
            }

            return await LoadImageBase64Async(image);
        }

        private sealed class FavoriteDeleteClosure
        {
            public AiImageFavoriteEntryVm favoriteEntry;
            public bool confirmed;
            public AiImageToolViewModel owner;

            internal void ShowDeleteConfirmation()
            {
                // A null DisplayName is treated as empty. A blank name gives a generic prompt;
                // otherwise the trimmed name is placed between two table fragments.
                string name = (favoriteEntry.DisplayName ?? string.Empty).Trim();
                MessageBoxResult result = MessageBox.Show(
                    string.IsNullOrWhiteSpace(name) ? StringTable.Get(-533160228) : StringTable.Get(-533160200) + name + StringTable.Get(-533160239),
                    StringTable.Get(-533160486),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                confirmed = result == MessageBoxResult.Yes;
            }

            internal void RemoveFromFavorites()
            {
                // Removes the entry only from the local collection. The server is not contacted
                // here.
                owner.favoriteEntries.Remove(favoriteEntry);
                owner.RefreshAllViews();
            }

            internal void DeleteFavoriteOnServer()
            {
                try
                {
                    // The server expects an ids array, so the single Id is wrapped in a
                    // one-element array.
                    var payload = new { ids = new[] { favoriteEntry.Id } };
                    JObject response = SendProxyRequest(StringTable.Get(-533177776), StringTable.Get(-533160501), payload, 30000, new[] { 200 });
                    int code = (response?.Value<int?>(StringTable.Get(-533180142))).GetValueOrDefault();
                    if (code == 20001)
                    {
                        throw new AiImageToolException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160534));
                    }
                    if (code != 10000)
                    {
                        throw new InvalidOperationException(response?.Value<string>(StringTable.Get(-533177389)) ?? StringTable.Get(-533160263));
                    }

                    // Reloads the page already shown so the list reflects the deletion.
                    owner.LoadHistoryPage(owner.favoritePageIndex, owner.favoritePageSize);
                }
                catch (AiImageToolException ex)
                {
                    owner.ShowToastForError(ex.Message ?? StringTable.Get(-533160534), true);
                }
                catch (Exception ex)
                {
                    owner.ShowToastForError(string.Concat(StringTable.Get(-533160274), ex.Message ?? StringTable.Get(-533182466)), true);
                }
            }
        }

        private sealed class HistoryPanelCloseClosure
        {
            public bool confirmed;
            public AiImageToolViewModel owner;

            internal void ShowClosePrompt()
            {
                MessageBoxResult result = MessageBox.Show(StringTable.Get(-533160699), StringTable.Get(-533160486), MessageBoxButton.YesNo, MessageBoxImage.Question);
                confirmed = result == MessageBoxResult.Yes;
            }

            /// <summary>
            /// Only hides the panel; the history entries themselves are kept.
            /// </summary>
            internal void HideHistoryPanel()
            {
                owner.IsHistoryPanelVisible = false;
            }
        }

        /// <summary>
        /// Blank text throws. The text is trimmed first so leading spaces cannot defeat the prefix
        /// check. Text that starts with the table prefix, compared ignoring case, goes to
        /// ConvertBase64Async; anything else goes to SaveBase64ToTempFile.
        /// </summary>
        private static async Task<string> LoadImageBase64Async(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidOperationException(StringTable.Get(-533162981));
            }

            text = text.Trim();
            if (text.StartsWith(StringTable.Get(-533162994), StringComparison.OrdinalIgnoreCase))
            {
                return await ConvertBase64Async(text);
            }

            return SaveBase64ToTempFile(text);
        }

        private sealed class GptSizeContext
        {
            public string sizeValue;

            /// <summary>
            /// Works the same as the Jimeng size match: compares ignoring case and throws on a null
            /// option.
            /// </summary>
            internal bool MatchesValue(AiImageSizeOption option)
            {
                return string.Equals(option.Value, sizeValue, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed partial class DraftState
        {
            /// <summary>
            /// None of these draft fields has an initializer, so all of them, the reference name
            /// list included, start as null.
            /// </summary>
            private string draftPrompt;
            private string draftNegativePrompt;
            private string draftSecondaryText;
            private List<string> draftReferenceNames;
        }
    }
}
