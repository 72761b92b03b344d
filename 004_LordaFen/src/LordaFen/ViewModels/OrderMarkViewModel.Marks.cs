using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LordaFen.CdrUtils;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Views;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using Dialogs;
using Newtonsoft.Json.Linq;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// The marking jobs of the quotation page: read and tag the CorelDRAW selection, bind an order
    /// line, scan the document for marks, locate, delete and clear them, add exported products,
    /// and check the documents before submitting.
    /// </summary>
    internal sealed partial class OrderMarkViewModel
    {
        /// <summary>The tag key the quotation marks are written under.</summary>
        private const string MarkTagKey = "mtag";

        internal void OnProductSelected(Product product)
        {
            ApplyMarkProductSelection(product);
        }

        internal void OnMaterialSelected(Material material)
        {
            ApplyMarkMaterialSelection(material);
        }

        internal void OnPageVisibilityChanged(bool isVisible)
        {
            SetIsMiniWindowOpen(isVisible);
        }

        /// <summary>
        /// Reads the selection's size (mm) for the naming preview; a single tagged shape also loads
        /// its product and material into the mark fields.
        /// </summary>
        private async Task RefreshSelection()
        {
            ICdrService svc = CdrServiceLocator.Connected;
            if (svc == null)
            {
                return;
            }
            try
            {
                List<CdrShapeInfo> shapes = await Task.Run(() => svc.GetSelectedInUnit("mm"));
                // This is the selection's bounding box, not the sum of the shapes. For example,
                // shapes at LeftX 10 (width 20) and LeftX 50 (width 30) give 80 − 10 = 70 mm. An
                // empty or null selection gives 0.
                _markWidth = shapes == null || shapes.Count == 0 ? 0 : shapes.Max(s => s.LeftX + s.Width) - shapes.Min(s => s.LeftX);
                _markHeight = shapes == null || shapes.Count == 0 ? 0 : shapes.Max(s => s.BottomY + s.Height) - shapes.Min(s => s.BottomY);
                SelectedTagsResult read = await ReadSelectedTagsAsync(svc);
                // Only one tagged shape with an order payload fills the mark fields. Several tags,
                // or a tag without an order, leave them as they were.
                if (read.hasTags && read.tags.Count == 1 && read.tags[0].HasOrderPayload)
                {
                    CdrSelectedTagInfo tag = read.tags[0];
                    Product product;
                    Material material;
                    // An unknown product type is kept as raw text, so the preview still shows it
                    // without a dictionary entry.
                    if (tag.TagProductType != null && _productDict.TryGetValue(tag.TagProductType, out product))
                        ApplyMarkProductSelection(product);
                    else
                        MarkProductType = tag.TagProductType;
                    if (tag.TagMaterial != null && _materialDict.TryGetValue(tag.TagMaterial, out material))
                        ApplyMarkMaterialSelection(material);
                    else
                        MarkMaterial = tag.TagMaterial;
                }
            }
            catch
            {
            }
            // This also runs after a failed read. The preview then uses whatever sizes were set
            // before the failure.
            RaiseNamingPreview();
        }

        private static async Task<SelectedTagsResult> ReadSelectedTagsAsync(ICdrService svc)
        {
            // Tags starts as an empty list, so callers can read Count even when the extension is
            // missing or parsing fails.
            var result = new SelectedTagsResult { tags = new List<CdrSelectedTagInfo>() };
            var tagExt = svc as ICdrMarkTagExt;
            if (tagExt == null)
            {
                return result;
            }
            string envelope = await Task.Run(() => tagExt.GetSelectedTags(MarkTagKey));
            List<CdrSelectedTagInfo> tags;
            string errorCode;
            if (!CdrMarkResponse.TryParseSelectedTags(envelope, out tags, out errorCode))
            {
                // A cancel in CorelDRAW is kept apart from other errors, so callers can end
                // quietly instead of reporting a failure.
                result.cancelled = string.Equals(errorCode, OssUploadResult.ErrorCdrCancelled, StringComparison.OrdinalIgnoreCase);
                return result;
            }
            result.tags = tags;
            result.hasTags = tags.Count > 0;
            return result;
        }

        /// <summary>
        /// Writes the quotation tag on the selected shapes and builds the registry rows for them.
        /// Several shapes are grouped first or marked one by one, as the user chooses (a line binding
        /// always groups). Shapes that already carry a mark are overwritten only after confirmation.
        /// Null means nothing was tagged; a result without rows means the user cancelled.
        /// </summary>
        private async Task<MarkPreviewResult> TagSelectedShapesAsync(string product, string material,
            string productId, string materialId, string sourceOrderNo, string sourceLineId,
            bool bindToLine, bool groupFirst, double? orderWidth, double? orderHeight)
        {
            ICdrService svc = CdrServiceLocator.Connected;
            var tagExt = svc as ICdrMarkTagExt;
            if (tagExt == null)
            {
                SetStatus("未连接 CorelDRAW", true);
                return null;
            }
            SelectedTagsResult read = await ReadSelectedTagsAsync(svc);
            if (read.cancelled)
            {
                // An empty result rather than null marks a user cancel, which the caller handles
                // without a status message.
                return new MarkPreviewResult();
            }
            if (!read.hasTags)
            {
                SetStatus("请先在 CorelDRAW 中选择要标记的对象", true);
                return null;
            }
            if (read.tags.Count > 1)
            {
                // When groupFirst is set, the dialog is skipped and the shapes are always grouped.
                MultiSelectResult choice = groupFirst
                    ? MultiSelectResult.GroupThenMark
                    : MultiSelectDialog.ShowMultiSelect(CoraToolBoxView.Current, read.tags.Count);
                if (choice == MultiSelectResult.Cancel)
                {
                    return new MarkPreviewResult();
                }
                if (choice == MultiSelectResult.GroupThenMark)
                {
                    var refs = GetMarkRowRefs();
                    // The document id is read before grouping. If the policy blocks any selected
                    // tag, nothing is grouped.
                    string docIdBefore = (await Task.Run(() => svc.GetDocumentInfo()))?.DocId;
                    if (read.tags.Any(t => MarkDuplicatePolicy.ShouldBlockGrouping(t, docIdBefore, refs)))
                    {
                        SetStatus("选区中有已登记的标记，不能编组，请改为逐个标记", true);
                        return null;
                    }
                    await Task.Run(() => svc.GroupSelected());
                    // Grouping replaces the selection with the group, so the earlier tag list no
                    // longer describes it and is read again.
                    read = await ReadSelectedTagsAsync(svc);
                    if (!read.hasTags)
                    {
                        SetStatus("编组失败，请重试", true);
                        return null;
                    }
                }
            }

            // Missing document info becomes an empty doc id. That id is then used for registry
            // matching and stored on each row.
            CdrDocumentInfo doc = await Task.Run(() => svc.GetDocumentInfo()) ?? new CdrDocumentInfo();
            string docId = doc.DocId ?? string.Empty;
            List<MarkRowRef> registry = GetMarkRowRefs();
            if (read.tags.Any(t => MarkDuplicatePolicy.ShouldAskOverwrite(t, docId, registry)))
            {
                StatusMessage prompt = BuildOverwriteMessage(read.tags, read.tags.Count, product, material, docId, bindToLine);
                string text = prompt.HasNote ? prompt.Message + "\n" + prompt.Note : prompt.Message;
                if (!ConfirmAction(text, "覆盖标记", true))
                {
                    return new MarkPreviewResult();
                }
                // The selection must still be the one the user confirmed.
                SelectedTagsResult again = await ReadSelectedTagsAsync(svc);
                // If the re-read selection differs from the confirmed one, nothing is written, so
                // unconfirmed shapes are never overwritten.
                if (!SameSelection(read.tags, again.tags))
                {
                    SetStatus("选区已变化，请重新标记", true);
                    return null;
                }
            }

            // Sizes are read after grouping and confirmation, so their order matches the indices
            // passed to the tag write.
            List<CdrShapeInfo> shapes = await Task.Run(() => svc.GetSelectedInUnit("mm")) ?? new List<CdrShapeInfo>();
            var order = new JObject
            {
                ["ProductType"] = product ?? string.Empty,
                ["ProductId"] = productId,
                ["Material"] = material ?? string.Empty,
                ["MaterialId"] = materialId,
                ["StoreId"] = _quoteStoreId,
                ["Width"] = orderWidth,
                ["Height"] = orderHeight,
                ["Unit"] = "mm",
            };
            var payload = new JObject { ["Order"] = order };
            if (!string.IsNullOrEmpty(sourceOrderNo))
            {
                // The Crm section is written only when the mark comes from a source order.
                payload["Crm"] = new JObject { ["OrderNo"] = sourceOrderNo, ["LineId"] = sourceLineId };
            }
            // Indices are 1-based, 1 to n. The loop maps item.Index back through shapes[item.Index
            // - 1].
            var indices = Enumerable.Range(1, read.tags.Count).ToList();
            string envelope = await Task.Run(() => tagExt.TagSelectedShapes(MarkTagKey, payload.ToString(), null, indices));
            CdrTagWriteResult written;
            // A write that reports no items counts as a failure just like a parse failure.
            if (!CdrMarkResponse.TryParseTagWrite(envelope, out written) || written.Items.Count == 0)
            {
                SetStatus("标记失败: " + (written.Detail ?? written.ErrorCode ?? "CDR 无响应"), true);
                return null;
            }

            Dictionary<string, byte[]> thumbnails = await ExportThumbnailsAsync(tagExt, written.Items.Select(i => i.Guid).ToList());
            var result = new MarkPreviewResult();
            foreach (CdrTagWriteItem item in written.Items)
            {
                // An existing row matches by guid, or by the same document and static id.
                // Re-tagging the same shape therefore replaces its row instead of adding one.
                QuoteLineRowViewModel old = MarkRegistry.FirstOrDefault(m =>
                    string.Equals(m.MarkGuid, item.Guid, StringComparison.Ordinal)
                    || MarkReconcilePolicy.IsSameObject(m.DocId, m.StaticId, docId, item.StaticId));
                // Each old row is recorded once. The limit stays below zero until set, then holds
                // the registry index of the first replaced row only.
                if (old != null && !result.GetReplacedRows().Contains(old))
                {
                    if (result.getLimit() < 0)
                    {
                        result.setLimit(MarkRegistry.IndexOf(old));
                    }
                    result.GetReplacedRows().Add(old);
                }
                // An index outside 1..shapes.Count leaves shape null, so the size then comes only
                // from the order values.
                CdrShapeInfo shape = item.Index >= 1 && item.Index <= shapes.Count ? shapes[item.Index - 1] : null;
                byte[] thumbnail;
                // A null guid is looked up as an empty string, because dictionary keys cannot be
                // null. A mark without an exported preview keeps a null thumbnail.
                thumbnails.TryGetValue(item.Guid ?? string.Empty, out thumbnail);
                var row = new QuoteLineRowViewModel
                {
                    MarkGuid = item.Guid,
                    RowKey = item.Guid,
                    ThumbnailBytes = thumbnail,
                    ProductId = productId,
                    ProductType = product,
                    ProductName = product,
                    ProductState = QuoteLinkState.Manual,
                    MaterialId = materialId,
                    Material = material,
                    MaterialName = material,
                    MaterialState = QuoteLinkState.Manual,
                    TagStoreId = _quoteStoreId,
                };
                // The order size wins. Otherwise the size of this shape alone is used, not the
                // selection's bounding box.
                row.Width = orderWidth ?? (shape != null ? shape.Width : (double?)null);
                row.Height = orderHeight ?? (shape != null ? shape.Height : (double?)null);
                row.Unit = "mm";
                row.Quantity = 1;
                row.Remark = string.Empty;
                row.DocId = docId;
                row.DocumentPath = doc.FullPath ?? string.Empty;
                row.PageIndex = doc.PageIndex;
                row.StaticId = (int)item.StaticId;
                row.CreatedAt = DateTime.Now;
                row.SourceOrderNo = sourceOrderNo;
                row.SourceLineId = sourceLineId;
                RelinkMark(row);
                result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>Exports the marks' previews to a temp folder and reads them back, keyed by mark guid.</summary>
        private static async Task<Dictionary<string, byte[]>> ExportThumbnailsAsync(ICdrMarkTagExt tagExt, List<string> guids)
        {
            string directory = GetThumbnailTempDirectory();
            var files = new List<CdrTaggedImageItem>();
            await ExportTaggedImagesAsync(tagExt, guids, directory, files);
            // Only files that CorelDRAW reported are read back. Marks whose export failed are
            // simply absent from the map.
            return MarkThumbnailPolicy.BuildMap(files, directory, File.ReadAllBytes);
        }

        /// <summary>Exports the marks' previews into the directory and adds the files CorelDRAW reports to files.</summary>
        private static async Task ExportTaggedImagesAsync(ICdrMarkTagExt tagExt, List<string> guids, string directory, List<CdrTaggedImageItem> files)
        {
            string envelope = await Task.Run(() => tagExt.ExportTaggedImages(MarkTagKey, guids, directory, 256));
            List<CdrTaggedImageItem> items;
            string errorCode;
            // A failed parse adds nothing, which leaves those marks without previews rather than
            // stopping the caller.
            if (CdrMarkResponse.TryParseTaggedImages(envelope, out items, out errorCode))
            {
                files.AddRange(items);
            }
        }

        private async Task BindLineToSelectionAsync(OrderLineSummary line)
        {
            if (!HasSelectedOrder || line == null)
            {
                return;
            }
            ICdrService svc = CdrServiceLocator.RequireConnected();
            if (svc == null)
            {
                return;
            }
            // Sizes are compared either way round, since a design may be placed rotated.
            List<CdrShapeInfo> shapes = await Task.Run(() => svc.GetSelectedInUnit("mm")) ?? new List<CdrShapeInfo>();
            // The size check is skipped when nothing is selected or the line lacks a width or
            // height.
            if (shapes.Count > 0 && line.Width.HasValue && line.Height.HasValue)
            {
                // This is the bounding box of the whole selection, measured as in
                // RefreshSelection.
                double w = shapes.Max(s => s.LeftX + s.Width) - shapes.Min(s => s.LeftX);
                double h = shapes.Max(s => s.BottomY + s.Height) - shapes.Min(s => s.BottomY);
                double lw = ConvertToMm(line.Width.Value, line.Unit);
                double lh = ConvertToMm(line.Height.Value, line.Unit);
                // For example, a 600×400 selection fits a 400×600 line through the swapped
                // comparison.
                bool fits = (SizesMatch(w, lw) && SizesMatch(h, lh)) || (SizesMatch(w, lh) && SizesMatch(h, lw));
                if (!fits && !ConfirmAction(string.Format("选中对象尺寸（{0:0.#}×{1:0.#}mm）与订单行（{2}）不一致，是否继续绑定？",
                        w, h, line.SizeDisplay), "绑定订单", true))
                {
                    return;
                }
            }
            // Display names are preferred, with the type or material code as fallback.
            string product = string.IsNullOrWhiteSpace(line.ProductName) ? line.ProductType : line.ProductName;
            string material = string.IsNullOrWhiteSpace(line.MaterialName) ? line.Material : line.MaterialName;
            // Binding always groups first, so a multi-shape selection becomes a single group and a
            // single mark.
            MarkPreviewResult result = await TagSelectedShapesAsync(product, material, line.ProductId, line.MaterialId,
                SelectedOrder.OrderNo, line.LineId, true, true,
                line.Width.HasValue ? ConvertToMm(line.Width.Value, line.Unit) : (double?)null,
                line.Height.HasValue ? ConvertToMm(line.Height.Value, line.Unit) : (double?)null);
            if (result == null || result.Rows.Count == 0)
            {
                return;
            }
            ApplyMarkPreview(result);
            // The line takes the first row's guid. With grouping, the write normally produces one
            // row.
            line.MarkGuid = result.Rows[0].MarkGuid;
            line.IsMarked = true;
            RaiseSelectedLineActionState();
            ShowToast("已绑定订单行 " + line.SeqNo + " · " + result.Rows[0].SizeDisplay, ToastKind.Success);
        }

        /// <summary>
        /// Reads every mark of the active document; the ones with an order that are not in the
        /// registry yet are offered with their previews, and the checked ones are added.
        /// </summary>
        private async Task ScanDocumentTagsAsync()
        {
            ICdrService svc = CdrServiceLocator.Connected;
            var tagExt = svc as ICdrMarkTagExt;
            if (tagExt == null)
            {
                SetStatus("未连接 CorelDRAW", true);
                return;
            }
            string envelope = await Task.Run(() => tagExt.GetDocumentTags(MarkTagKey));
            CdrDocumentTagScan scan;
            string errorCode;
            if (!CdrMarkResponse.TryParseDocumentTags(envelope, out scan, out errorCode))
            {
                SetStatus(MarkScanPolicy.ErrorText(errorCode), true);
                return;
            }
            // Only marks not already in the registry become candidates. When none are left, the
            // toast still reports how many quotation marks exist.
            List<CdrDocumentTagInfo> candidates = MarkScanPolicy.FilterForImport(scan.Items, scan.DocId, GetMarkRowRefs());
            if (candidates.Count == 0)
            {
                int found = MarkScanPolicy.CountQuotationMarks(scan.Items);
                ShowToast(found > 0 ? "文档中的 " + found + " 个标记均已登记" : "文档中没有找到报价标记", ToastKind.Info);
                return;
            }

            string directory = GetThumbnailTempDirectory();
            var files = new List<CdrTaggedImageItem>();
            // Previews are exported in the batches the policy builds, all into one temp folder,
            // and collected into one list.
            foreach (ThumbnailPageBatch batch in MarkThumbnailPolicy.BuildExportBatches(candidates))
            {
                await ExportTaggedImagesAsync(tagExt, batch.Guids, directory, files);
            }
            Dictionary<string, byte[]> byGuid = MarkThumbnailPolicy.BuildMap(files, directory, File.ReadAllBytes);
            var previews = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (CdrDocumentTagInfo info in candidates)
            {
                // If a guid was exported more than once, the last successful file is used.
                CdrTaggedImageItem file = files.LastOrDefault(f => f != null && f.Ok && f.Guid == info.Guid);
                byte[] bytes;
                if (file != null && byGuid.TryGetValue(info.Guid, out bytes))
                {
                    // A source path and preview are set only when both the reported file and its
                    // bytes exist. Previews are keyed by file path, ignoring case.
                    info.SourcePath = file.FilePath;
                    previews[file.FilePath] = bytes;
                }
            }

            var picker = new TagSelectionViewModel(candidates, string.Format("发现 {0} 个未登记的标记", candidates.Count), previews);
            List<ScanTagItem> picked = ItemPickerDialog.SelectItems(CoraToolBoxView.Current, picker);
            if (picked == null || picked.Count == 0)
            {
                return;
            }
            foreach (ScanTagItem item in picked)
            {
                QuoteLineRowViewModel row = CreateMarkRow(item, scan);
                RelinkMark(row);
                MarkRegistry.Add(row);
            }
            // Imported rows are reconciled with the selected order only after all of them are
            // added.
            ReconcileMarksWithSelectedOrder();
            ShowToast(string.Format("已导入 {0} 个标记", picked.Count), ToastKind.Success);
        }

        /// <summary>Brings the mark's document and page forward and selects the marked shape.</summary>
        private async void LocateMark(QuoteLineRowViewModel mark)
        {
            if (mark == null || !mark.CanLocate || string.IsNullOrEmpty(mark.MarkGuid))
            {
                return;
            }
            ICdrService svc = CdrServiceLocator.RequireConnected();
            if (svc == null)
            {
                return;
            }
            bool found = await Task.Run(() =>
            {
                // This runs off the UI thread. The document is activated first, then the page,
                // then the mark is selected and fitted.
                if (!string.IsNullOrEmpty(mark.DocId))
                {
                    svc.ActivateDocument(mark.DocId);
                }
                if (mark.PageIndex > 0)
                {
                    svc.ActivatePage(mark.PageIndex);
                }
                string reply = svc.SelectShapesByGuid(mark.MarkGuid, new List<string>());
                // The mark counts as found only when the select call replied, something is
                // selected and the view could fit it.
                return reply != null && svc.GetSelectionCount() > 0 && svc.FitViewToSelection();
            });
            if (!found)
            {
                SetStatus("在文档中找不到该标记，可能已被删除", true);
            }
        }

        /// <summary>Removes one row from the registry, with its order-line mark and temp export files.</summary>
        private void DeleteMark(QuoteLineRowViewModel mark)
        {
            if (mark == null || !MarkRegistry.Contains(mark))
            {
                return;
            }
            // The line mark is cleared while the row is still in the registry.
            ClearLineMark(mark);
            // Only export rows carry exported files, and each path goes with its own temp flag.
            if (mark.IsExportRow)
            {
                DeleteTempFile(mark.ExportedImagePath, mark.ExportedImageIsTemp);
                DeleteTempFile(mark.ExportedLineImagePath, mark.ExportedLineImageIsTemp);
            }
            MarkRegistry.Remove(mark);
        }

        private void ClearAllMarks()
        {
            if (MarkRegistry.Count == 0)
            {
                return;
            }
            string what = IsExportMode ? "导出记录" : "标记";
            if (!ConfirmAction(string.Format("确定清空全部 {0} 个{1}？", MarkRegistry.Count, what), "清空" + what, true))
            {
                return;
            }
            ClearAllLineMarks();
            // The export rows are copied to a list first, because the registry is cleared right
            // after.
            foreach (QuoteLineRowViewModel mark in MarkRegistry.Where(m => m.IsExportRow).ToList())
            {
                DeleteTempFile(mark.ExportedImagePath, mark.ExportedImageIsTemp);
                DeleteTempFile(mark.ExportedLineImagePath, mark.ExportedLineImageIsTemp);
            }
            MarkRegistry.Clear();
        }

        /// <summary>
        /// Finds which of the rows' documents have unsaved changes; the result is ready only when the
        /// open documents could be read.
        /// </summary>
        private async Task<ExportPreflightResult> PreflightDocumentsAsync(List<QuoteLineRowViewModel> rows)
        {
            var result = new ExportPreflightResult();
            ICdrService svc = CdrServiceLocator.Connected;
            if (svc == null)
            {
                return result;
            }
            // Doc ids are compared ignoring case. Rows without a doc id are never checked.
            var docIds = new HashSet<string>(rows.Where(r => !string.IsNullOrEmpty(r.DocId)).Select(r => r.DocId), StringComparer.OrdinalIgnoreCase);
            try
            {
                string json = await Task.Run(() => svc.GetOpenDocuments());
                JArray documents = string.IsNullOrWhiteSpace(json) ? new JArray() : JArray.Parse(json);
                foreach (JObject document in documents.OfType<JObject>())
                {
                    string id = (string)document["doc_id"];
                    // A document without a "dirty" value counts as saved.
                    if (!string.IsNullOrEmpty(id) && docIds.Contains(id) && ((bool?)document["dirty"] ?? false))
                    {
                        result.UnsavedDocIds().Add(id);
                    }
                }
                // The result becomes ready only after the whole list is parsed. No connection, or
                // any exception such as invalid JSON, leaves it not ready.
                result.SetReady(true);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Exports the selection with the export settings and naming template, and adds it to the
        /// export table with its preview; without a chosen folder the files go to a temp folder.
        /// </summary>
        private async Task AddExportedProductAsync()
        {
            ICdrService svc = CdrServiceLocator.RequireConnected();
            if (svc == null)
            {
                return;
            }
            if (await Task.Run(() => svc.GetSelectionCount()) <= 0)
            {
                SetStatus("请先在 CorelDRAW 中选择要导出的对象", true);
                return;
            }
            // This refreshes _markWidth, _markHeight and the naming preview that NamingExample is
            // built from.
            await RefreshSelection();
            bool toFolder = ExportSaveToFolder && HasCustomExportPath;
            // The temp folder is used when saving to a folder is off or no custom path is set.
            string directory = toFolder ? ExportSaveDirectory : Path.Combine(Path.GetTempPath(), "LordaFenExport");
            Directory.CreateDirectory(directory);
            string fileName = Path.GetFileNameWithoutExtension(NamingExample);
            if (string.IsNullOrEmpty(fileName))
            {
                // If the naming template yields no name, a timestamp is used, for example
                // 导出_20240101120000.
                fileName = "导出_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            }
            string extension = ResolveExportExtension();
            string imagePath = Path.Combine(directory, fileName + extension);
            // An existing name gets a counter. For example, if "a.png" exists, the next is "a
            // (2).png", then "a (3).png".
            for (int n = 2; File.Exists(imagePath); n++)
            {
                imagePath = Path.Combine(directory, fileName + " (" + n + ")" + extension);
            }
            string exportName = Path.GetFileNameWithoutExtension(imagePath);
            // The name is passed without its extension.
            ExportItemOutcome outcome = await Task.Run(() => svc.ExportSelectionItem(0, directory, ResolveExportContainer(),
                exportName, ResolveExportColorMode(), ResolveExportMaxEdge(), 300));
            // A reported success still fails unless the file exists at the expected path.
            if (outcome == null || !outcome.IsSuccess || !File.Exists(imagePath))
            {
                SetStatus("导出失败: " + (outcome?.Message ?? "未生成图片"), true);
                return;
            }
            string previewPath;
            // A null thumbnail means no preview was made. The row then points its line image at
            // the full export.
            byte[] thumbnail = CreatePreviewImage(imagePath, ResolveExportDirectory(imagePath), exportName, out previewPath);
            // Export rows get a random key, since they have no mark guid.
            var row = new QuoteLineRowViewModel
            {
                RowKey = Guid.NewGuid().ToString("N"),
                IsExportRow = true,
                ExportedImagePath = imagePath,
                ExportedImageIsTemp = !toFolder,
                ExportedLineImagePath = thumbnail != null ? previewPath : imagePath,
                ExportedLineImageIsTemp = thumbnail != null && !toFolder,
                ThumbnailBytes = thumbnail,
                ProductType = MarkProductType,
                ProductName = MarkProductType,
                ProductId = MarkSelectedProduct?.ProductId,
                ProductState = QuoteLinkState.Manual,
                Material = MarkMaterial,
                MaterialName = MarkMaterial,
                MaterialId = MarkSelectedMaterial?.MaterialId,
                MaterialState = QuoteLinkState.Manual,
                TagStoreId = _quoteStoreId,
            };
            // A size of zero means nothing was measured, and is stored as null rather than 0.
            row.Width = _markWidth > 0 ? _markWidth : (double?)null;
            row.Height = _markHeight > 0 ? _markHeight : (double?)null;
            row.Unit = "mm";
            row.Quantity = 1;
            row.Remark = string.Empty;
            row.CreatedAt = DateTime.Now;
            RelinkMark(row);
            MarkRegistry.Add(row);
            ShowToast("已添加到导出表: " + Path.GetFileName(imagePath), ToastKind.Success);
        }
    }
}
