using System.Collections.Generic;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using LordaFen.Services;
using Newtonsoft.Json.Linq;

internal static partial class CommandRouter
{
    /// <summary>
    /// The handlers follow the bridge actions in the order CdrServiceClient sends them (its
    /// second "img.import" is the one with an import context); each reads the arguments under the
    /// keys that client writes and calls the same ICdrService member. The tag actions that are not
    /// on ICdrService go to ICdrMarkTagExt.
    /// </summary>
    private sealed partial class HandlerRegistry
    {
        private static T Arg<T>(JObject data, string key, T fallback = default(T))
        {
            JToken token = data?[key];
            return token == null || token.Type == JTokenType.Null ? fallback : token.ToObject<T>();
        }

        private static ICdrMarkTagExt TagExt(ICdrService cdr)
        {
            return cdr as ICdrMarkTagExt ?? throw new System.NotSupportedException("tag actions are not supported by this editor service");
        }

        public object GetCdrVersion(ICdrService cdr, JObject data) => cdr.GetCdrVersion();

        public object GetSelection(ICdrService cdr, JObject data) => cdr.GetSelection();

        public object GetSelectedInUnit(ICdrService cdr, JObject data) => cdr.GetSelectedInUnit(Arg(data, "unit", "mm"));

        public object GetPages(ICdrService cdr, JObject data) => cdr.GetPages(Arg(data, "unit", "mm"));

        public object GetPageShapes(ICdrService cdr, JObject data) => cdr.GetPageShapes(Arg<int>(data, "page"), Arg(data, "unit", "mm"));

        public object GetDocumentInfo(ICdrService cdr, JObject data) => cdr.GetDocumentInfo();

        public object GetSelectionCount(ICdrService cdr, JObject data) => cdr.GetSelectionCount();

        public object GetBitmapPixelInfo(ICdrService cdr, JObject data) => cdr.GetBitmapPixelInfo();

        public object DeleteSelected(ICdrService cdr, JObject data) => cdr.DeleteSelected();

        public object DuplicateSelected(ICdrService cdr, JObject data) => cdr.DuplicateSelected();

        public object MoveSelected(ICdrService cdr, JObject data) => cdr.MoveSelected(Arg<double>(data, "dx"), Arg<double>(data, "dy"));

        public object SetFillColor(ICdrService cdr, JObject data) => cdr.SetFillColor(Arg<int>(data, "r"), Arg<int>(data, "g"), Arg<int>(data, "b"), Arg<int>(data, "a"));

        public object ResizeSelected(ICdrService cdr, JObject data) => cdr.ResizeSelected(Arg<double>(data, "width"), Arg<double>(data, "height"));

        public object ClearSelection(ICdrService cdr, JObject data) => cdr.ClearSelection();

        public object StretchSelected(ICdrService cdr, JObject data) => cdr.StretchSelected(Arg<double>(data, "percent"));

        public object GroupSelected(ICdrService cdr, JObject data) => cdr.GroupSelected();

        public object ConvertToCurves(ICdrService cdr, JObject data) => cdr.ConvertToCurves();

        public object BreakApart(ICdrService cdr, JObject data) => cdr.BreakApart();

        public object BrokenElements(ICdrService cdr, JObject data) => cdr.BrokenElements();

        public object WeldBridges(ICdrService cdr, JObject data) => cdr.WeldBridges();

        public object NudgeSelected(ICdrService cdr, JObject data) => cdr.NudgeSelected(Arg<string>(data, "direction"), Arg(data, "distanceMm", 3d), Arg(data, "gapMm", 0.25));

        public object SetManualBridgeMode(ICdrService cdr, JObject data) => cdr.SetManualBridgeMode(Arg<bool>(data, "enabled"), Arg<double>(data, "tol_mm"));

        public object StartManualBridgeGetArea(ICdrService cdr, JObject data) => cdr.StartManualBridgeGetArea(Arg<double>(data, "tol_mm"), Arg<int>(data, "direction"));

        public object MarkBridges(ICdrService cdr, JObject data) => cdr.MarkBridges((data ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None));

        public object FixInnerHoles(ICdrService cdr, JObject data) => cdr.FixInnerHoles(Arg<string>(data, "layerName"));

        public object CharSplitPrepare(ICdrService cdr, JObject data) => cdr.CharSplitPrepare();

        public object CharSplitApply(ICdrService cdr, JObject data) => cdr.CharSplitApply(Arg<string>(data, "json"));

        public object SmartGroup(ICdrService cdr, JObject data) => cdr.SmartGroup(Arg<double>(data, "toleranceDegrees"));

        public object SetTextFont(ICdrService cdr, JObject data) => cdr.SetTextFont(Arg<string>(data, "name"));

        public object CreateText(ICdrService cdr, JObject data) => cdr.CreateText(Arg<string>(data, "Content"), Arg<double>(data, "X"), Arg<double>(data, "Y"), Arg<string>(data, "FontName"),
            Arg<double>(data, "FontSize"), Arg<bool>(data, "Bold"), Arg<double>(data, "RotationDeg"), Arg<double>(data, "LineSpacingPct"));

        public object ExportForOcr(ICdrService cdr, JObject data) => cdr.ExportForOcr(Arg<string>(data, "tempFolder"));

        public object ContourPrepare(ICdrService cdr, JObject data) => cdr.ContourPrepare();

        public object ContourApply(ICdrService cdr, JObject data) => cdr.ContourApply(Arg<string>(data, "json"));

        public object ContourTrace(ICdrService cdr, JObject data) => cdr.ContourTrace(Arg<string>(data, "json"));

        public object BreakPngApply(ICdrService cdr, JObject data) => cdr.BreakPngApply(Arg<string>(data, "json"));

        public object DeleteShapesByName(ICdrService cdr, JObject data) => cdr.DeleteShapesByName(Arg<string>(data, "name"));

        public object ImportFile(ICdrService cdr, JObject data) => cdr.ImportFile(Arg<string>(data, "path"));

        public object ImportFileWithContext(ICdrService cdr, JObject data)
        {
            JToken context = data?["context"];
            return context == null || context.Type == JTokenType.Null
                ? cdr.ImportFile(Arg<string>(data, "path"))
                : cdr.ImportFile(Arg<string>(data, "path"), context.ToObject<CdrImportContext>(SnakeCaseJson.SnakeCaseSerializer));
        }

        public object CreateDocument(ICdrService cdr, JObject data) => cdr.CreateDocument(Arg<string>(data, "templateName"));

        public object OpenDocument(ICdrService cdr, JObject data) => cdr.OpenDocument(Arg<string>(data, "filePath"));

        public object SaveDocumentAs(ICdrService cdr, JObject data) => cdr.SaveDocumentAs(Arg<string>(data, "filePath"), Arg<string>(data, "formatType"), Arg<bool>(data, "forceOverwrite"));

        public object SaveDocument(ICdrService cdr, JObject data) => cdr.SaveDocument();

        public object ReplaceSelection(ICdrService cdr, JObject data) => cdr.ReplaceSelection(Arg<string>(data, "path"), Arg(data, "anchor", "exact"));

        public object FitViewToSelection(ICdrService cdr, JObject data) => cdr.FitViewToSelection();

        public object TagSelectedShape(ICdrService cdr, JObject data) => cdr.TagSelectedShape(Arg<string>(data, "FilePath"), Arg(data, "Tag", string.Empty), Arg<string>(data, "BuildGroup"), Arg<List<string>>(data, "PackGroups"));

        public object FindTaggedShape(ICdrService cdr, JObject data) => cdr.FindTaggedShape(Arg<string>(data, "PackGroup"), Arg<string>(data, "Tag"));

        public object DeleteTaggedShape(ICdrService cdr, JObject data) => cdr.DeleteTaggedShape(Arg<string>(data, "PackGroup"), Arg<string>(data, "Tag"));

        public object SelectShapesByGuid(ICdrService cdr, JObject data) => cdr.SelectShapesByGuid(Arg<string>(data, "PackGroup"), Arg<List<string>>(data, "GUIDs"), Arg(data, "ClearFirst", true));

        public object GetSelectedTags(ICdrService cdr, JObject data) => TagExt(cdr).GetSelectedTags(Arg(data, "PackGroup", string.Empty));

        public object GetDocumentTags(ICdrService cdr, JObject data) => TagExt(cdr).GetDocumentTags(Arg(data, "PackGroup", string.Empty));

        public object ExportTaggedImages(ICdrService cdr, JObject data) => TagExt(cdr).ExportTaggedImages(Arg(data, "PackGroup", string.Empty), Arg<List<string>>(data, "Tags"), Arg<string>(data, "ExportDir"), Arg(data, "ExportSize", 256));

        public object TagSelectedShapes(ICdrService cdr, JObject data) => TagExt(cdr).TagSelectedShapes(Arg(data, "PackGroup", string.Empty), Arg<string>(data, "Tag"), Arg<List<string>>(data, "GUIDs"), Arg<List<int>>(data, "OrderIndices"));

        public object ClearTagsByGuid(ICdrService cdr, JObject data) => cdr.ClearTagsByGuid(Arg<string>(data, "PackGroup"), Arg<List<string>>(data, "GUIDs"), Arg(data, "DeleteShapes", true), Arg(data, "Mode", "all"), Arg<List<string>>(data, "Tags"));

        public object ActivatePage(ICdrService cdr, JObject data) => cdr.ActivatePage(Arg<int>(data, "pageNum"));

        public object ActivateDocument(ICdrService cdr, JObject data) => cdr.ActivateDocument(Arg<string>(data, "FilePath"));

        public object GetOpenDocuments(ICdrService cdr, JObject data) => cdr.GetOpenDocuments();

        public object ExportAsImage(ICdrService cdr, JObject data) => cdr.ExportAsImage(Arg<string>(data, "path"), Arg(data, "format", "auto"), Arg(data, "width", 2048), Arg(data, "dpi", 300));

        public object ExportSelectionBatch(ICdrService cdr, JObject data) => cdr.ExportSelectionBatch(Arg<string>(data, "Folder"), Arg<string>(data, "NamePrefix"), Arg<string>(data, "Format"), Arg<string>(data, "Quality"),
            Arg<int>(data, "Nudge"), Arg<int>(data, "MaxDim"), Arg<string[]>(data, "NamesList"));

        public object ExportSelectionItem(ICdrService cdr, JObject data) => cdr.ExportSelectionItem(Arg<int>(data, "oneBasedIndex"), Arg<string>(data, "Name"), Arg<string>(data, "Folder"), Arg<string>(data, "Format"),
            Arg<string>(data, "ExpectedAbsolutePath"), Arg<int>(data, "Quality"), Arg<int>(data, "Nudge"));

        public object ExportPageWhole(ICdrService cdr, JObject data) => cdr.ExportPageWhole(Arg<int>(data, "pageIndex"), Arg<string>(data, "Name"), Arg<string>(data, "Folder"), Arg<string>(data, "Format"),
            Arg<string>(data, "ExpectedAbsolutePath"), Arg<int>(data, "Quality"), Arg<int>(data, "Nudge"));

        public object ExportPageItem(ICdrService cdr, JObject data) => cdr.ExportPageItem(Arg<int>(data, "pageIndex"), Arg<int>(data, "oneBasedIndex"), Arg<string>(data, "Name"), Arg<string>(data, "Folder"),
            Arg<string>(data, "Format"), Arg<string>(data, "ExpectedAbsolutePath"), Arg<int>(data, "Quality"), Arg<int>(data, "Nudge"));

        public object AnnotateDimensions(ICdrService cdr, JObject data) => cdr.AnnotateDimensions(data?["Request"]?.ToObject<DimensionRequest>(SnakeCaseJson.SnakeCaseSerializer));

        public object Undo(ICdrService cdr, JObject data) => cdr.Undo();

        public object Redo(ICdrService cdr, JObject data) => cdr.Redo();

        public object EcutNesting(ICdrService cdr, JObject data) => cdr.EcutNesting(Arg<string>(data, "OptionsJson"), Arg(data, "Mode", 1), Arg<int>(data, "BatchSize"));

        public object BeginCdrBatch(ICdrService cdr, JObject data) => cdr.BeginCdrBatch(Arg(data, "label", string.Empty), Arg(data, "optimizeCanvasDrawing", true));

        public object EndCdrBatch(ICdrService cdr, JObject data) => cdr.EndCdrBatch();
    }
}
