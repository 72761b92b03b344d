/*
 * Forwards CDR service calls to whatever instance the supplied factory returns at the moment of
 * each call, so callers can hold one proxy while the underlying service comes and goes. Each
 * forwarding member calls GetService afresh and then either delegates or returns a fixed fallback.
 * The fallbacks are false for bool results, null for strings, lists and info objects, 0 or -1 for
 * counts, and an aborted outcome for the export-item methods. The tag-extension members also
 * require the current instance to implement ICdrMarkTagExt. No state is kept apart from the
 * factory.
 */
using System;
using System.Collections.Generic;
using LordaFen.Services;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;

/// <summary>
/// 转发到当前可用的 CDR 服务实例;服务不可用时返回默认值。
/// </summary>
internal sealed class CdrServiceProxy : ICdrService, ICdrMarkTagExt
{
    /// <summary>
    /// Queried on each forwarded call rather than once. It may be null, in which case the proxy
    /// behaves as if no service were available.
    /// </summary>
    private readonly Func<ICdrService> serviceFactory;

    public CdrServiceProxy(Func<ICdrService> serviceFactory)
    {
        // No null check here: a null factory is accepted and makes each forwarded member return
        // its fallback value.
        this.serviceFactory = serviceFactory;
    }

    /// <summary>
    /// Returns whatever the factory yields, which may itself be null. Callers treat both a missing
    /// factory and a null result as no service. An exception thrown by the factory is not caught
    /// here and reaches the caller.
    /// </summary>
    private ICdrService GetService()
    {
        if (serviceFactory != null)
        {
            return serviceFactory();
        }
        return null;
    }

    /// <summary>
    /// Does not consult the service, so the handle comes from the attach bridge even when no CDR
    /// instance is available.
    /// </summary>
    public IntPtr GetHostWindowHandle()
    {
        return LordaFen.AttachBridge.HostWindowHandle;
    }

    public bool IsConnected
    {
        get
        {
            // Two conditions must hold: an instance exists and it reports itself connected. A
            // present but disconnected service gives false.
            ICdrService service = GetService();
            return service != null && service.IsConnected;
        }
    }

    public int CdrPid
    {
        get
        {
            ICdrService service = GetService();
            // When no service exists this returns 0, so callers cannot tell a missing service from
            // a zero process id.
            if (service != null)
            {
                return service.CdrPid;
            }
            return 0;
        }
    }

    public string GetCdrVersion()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetCdrVersion();
        }
        return null;
    }

    /// <summary>
    /// With no service this returns null rather than an empty list, so a caller that iterates the
    /// result needs a null check.
    /// </summary>
    public List<CdrShapeInfo> GetSelection()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetSelection();
        }
        return null;
    }

    /// <summary>
    /// The unit string, "mm" by default, is passed through unchanged. The proxy does not check it
    /// against any set of units.
    /// </summary>
    public List<CdrShapeInfo> GetSelectedInUnit(string unit = "mm")
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetSelectedInUnit(unit);
        }
        return null;
    }

    public CdrPagesInfo GetPages(string unit = "mm")
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetPages(unit);
        }
        return null;
    }

    /// <summary>
    /// The page index is forwarded without range checking. Any validation happens in the service.
    /// </summary>
    public List<CdrShapeInfo> GetPageShapes(int pageIndex, string unit = "mm")
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetPageShapes(pageIndex, unit);
        }
        return null;
    }

    public CdrDocumentInfo GetDocumentInfo()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetDocumentInfo();
        }
        return null;
    }

    /// <summary>
    /// A result of 0 means either nothing is selected or no service is present; the proxy does not
    /// distinguish the two.
    /// </summary>
    public int GetSelectionCount()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetSelectionCount();
        }
        return 0;
    }

    public CdrBitmapPixelInfo GetBitmapPixelInfo()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetBitmapPixelInfo();
        }
        return null;
    }

    /// <summary>
    /// Without a service this returns 0, the same value as a call that deleted nothing.
    /// </summary>
    public int DeleteSelected()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.DeleteSelected();
        }
        return 0;
    }

    public int DuplicateSelected()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.DuplicateSelected();
        }
        return 0;
    }

    public bool MoveSelected(double dx, double dy)
    {
        ICdrService service = GetService();
        // The && short-circuits, so a null service is never dereferenced and the result is simply
        // false.
        return service != null && service.MoveSelected(dx, dy);
    }

    /// <summary>
    /// The four colour components are forwarded as given, without range checking.
    /// </summary>
    public int SetFillColor(int color_c, int color_m, int color_y, int color_k)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.SetFillColor(color_c, color_m, color_y, color_k);
        }
        return 0;
    }

    public bool ResizeSelected(double width, double height)
    {
        ICdrService service = GetService();
        return service != null && service.ResizeSelected(width, height);
    }

    public bool ClearSelection()
    {
        ICdrService service = GetService();
        return service != null && service.ClearSelection();
    }

    public bool StretchSelected(double factor)
    {
        ICdrService service = GetService();
        return service != null && service.StretchSelected(factor);
    }

    public bool GroupSelected()
    {
        ICdrService service = GetService();
        return service != null && service.GroupSelected();
    }

    public bool ConvertToCurves()
    {
        ICdrService service = GetService();
        return service != null && service.ConvertToCurves();
    }

    public int BreakApart()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.BreakApart();
        }
        return 0;
    }

    public int BrokenElements()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.BrokenElements();
        }
        return 0;
    }

    public int WeldBridges()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.WeldBridges();
        }
        return 0;
    }

    /// <summary>
    /// Under C# rules, the defaults of 3 and 0.25 apply only when the call is made through the
    /// proxy type. A call through the interface uses the interface's own defaults.
    /// </summary>
    public int NudgeSelected(string direction, double distance = 3d, double step = 0.25)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.NudgeSelected(direction, distance, step);
        }
        return 0;
    }

    /// <summary>
    /// The fallback here is -1 rather than 0, so a caller can tell no service apart from a service
    /// result of 0.
    /// </summary>
    public int FixInnerHoles(string options)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.FixInnerHoles(options);
        }
        return -1;
    }

    public string MarkBridges(string options)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.MarkBridges(options);
        }
        return null;
    }

    public bool SetManualBridgeMode(bool enabled, double width)
    {
        ICdrService service = GetService();
        return service != null && service.SetManualBridgeMode(enabled, width);
    }

    public bool StartManualBridgeGetArea(double width, int count)
    {
        ICdrService service = GetService();
        return service != null && service.StartManualBridgeGetArea(width, count);
    }

    /// <summary>
    /// The prepare and apply halves each fetch the service separately. If the factory's result
    /// changes between the two calls, they can reach different instances.
    /// </summary>
    public string CharSplitPrepare()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.CharSplitPrepare();
        }
        return null;
    }

    /// <summary>
    /// The plan string is passed through opaque. The proxy does not parse or check it.
    /// </summary>
    public bool CharSplitApply(string plan)
    {
        ICdrService service = GetService();
        return service != null && service.CharSplitApply(plan);
    }

    /// <summary>
    /// Like FixInnerHoles, this falls back to -1 rather than 0 when no service is present.
    /// </summary>
    public int SmartGroup(double tolerance)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.SmartGroup(tolerance);
        }
        return -1;
    }

    public int SetTextFont(string fontName)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.SetTextFont(fontName);
        }
        return -1;
    }

    public bool CreateText(string text, double x, double y, string fontName, double fontSize,
        bool bold = false, double rotation = 0d, double spacing = 0d)
    {
        ICdrService service = GetService();
        return service != null && service.CreateText(text, x, y, fontName, fontSize, bold, rotation, spacing);
    }

    public string ExportForOcr(string outputPath)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ExportForOcr(outputPath);
        }
        return null;
    }

    /// <summary>
    /// ContourPrepare, ContourApply and ContourTrace each resolve the service on their own. Nothing
    /// ties one call to the instance used by the previous one.
    /// </summary>
    public string ContourPrepare()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ContourPrepare();
        }
        return null;
    }

    public bool ContourApply(string options)
    {
        ICdrService service = GetService();
        return service != null && service.ContourApply(options);
    }

    public string ContourTrace(string options)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ContourTrace(options);
        }
        return null;
    }

    public bool BreakPngApply(string options)
    {
        ICdrService service = GetService();
        return service != null && service.BreakPngApply(options);
    }

    public int DeleteShapesByName(string name)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.DeleteShapesByName(name);
        }
        return 0;
    }

    /// <summary>
    /// The two ImportFile overloads forward to the matching overload on the service. The context
    /// argument is passed through unchanged.
    /// </summary>
    public bool ImportFile(string path)
    {
        ICdrService service = GetService();
        return service != null && service.ImportFile(path);
    }

    public bool ImportFile(string path, CdrImportContext context)
    {
        ICdrService service = GetService();
        return service != null && service.ImportFile(path, context);
    }

    public string CreateDocument(string name = null)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.CreateDocument(name);
        }
        return null;
    }

    public string OpenDocument(string path)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.OpenDocument(path);
        }
        return null;
    }

    /// <summary>
    /// The overwrite flag defaults to false at this level, and format defaults to null.
    /// </summary>
    public bool SaveDocumentAs(string path, string format = null, bool overwrite = false)
    {
        ICdrService service = GetService();
        return service != null && service.SaveDocumentAs(path, format, overwrite);
    }

    public bool SaveDocument()
    {
        ICdrService service = GetService();
        return service != null && service.SaveDocument();
    }

    public bool ReplaceSelection(string source, string mode = "exact")
    {
        ICdrService service = GetService();
        return service != null && service.ReplaceSelection(source, mode);
    }

    public bool FitViewToSelection()
    {
        ICdrService service = GetService();
        return service != null && service.FitViewToSelection();
    }

    /// <summary>
    /// Goes through the base interface, unlike TagSelectedShapes below, which needs the extension
    /// interface.
    /// </summary>
    public string TagSelectedShape(string lineAndValue, string charEncoding,
        string font = null, List<string> cadTags = null)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.TagSelectedShape(lineAndValue, charEncoding, font, cadTags);
        }
        return null;
    }

    public string GetSelectedTags(string options)
    {
        // The as cast yields null both when no service exists and when the current instance lacks
        // the extension. Either case returns null.
        ICdrMarkTagExt markTag = GetService() as ICdrMarkTagExt;
        if (markTag != null)
        {
            return markTag.GetSelectedTags(options);
        }
        return null;
    }

    public string GetDocumentTags(string options)
    {
        ICdrMarkTagExt markTag = GetService() as ICdrMarkTagExt;
        if (markTag != null)
        {
            return markTag.GetDocumentTags(options);
        }
        return null;
    }

    /// <summary>
    /// The size defaults to 256 when the caller omits it, and the tag list is forwarded as given.
    /// </summary>
    public string ExportTaggedImages(string outputDirectory, List<string> tags, string format, int size = 256)
    {
        ICdrMarkTagExt markTag = GetService() as ICdrMarkTagExt;
        if (markTag != null)
        {
            return markTag.ExportTaggedImages(outputDirectory, tags, format, size);
        }
        return null;
    }

    public string TagSelectedShapes(string lineAndValue, string charEncoding,
        List<string> cdrTags, List<int> charValues)
    {
        // Uses the same cast-and-fallback pattern as GetSelectedTags.
        ICdrMarkTagExt markTag = GetService() as ICdrMarkTagExt;
        if (markTag != null)
        {
            return markTag.TagSelectedShapes(lineAndValue, charEncoding, cdrTags, charValues);
        }
        return null;
    }

    public string FindTaggedShape(string uuid, string markSeed)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.FindTaggedShape(uuid, markSeed);
        }
        return null;
    }

    /// <summary>
    /// Returns 0 with no service, the same value as a call that deleted no shape.
    /// </summary>
    public int DeleteTaggedShape(string uuid, string markSeed)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.DeleteTaggedShape(uuid, markSeed);
        }
        return 0;
    }

    public string SelectShapesByGuid(string uuid, List<string> cadTags, bool replaceSelection = true)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.SelectShapesByGuid(uuid, cadTags, replaceSelection);
        }
        return null;
    }

    /// <summary>
    /// Optional arguments keep their proxy-side defaults: match-all true, scope "all", and null
    /// lists.
    /// </summary>
    public string ClearTagsByGuid(string uuid, List<string> cdrTags = null,
        bool isMatchAll = true, string scope = "all", List<string> cleanKeys = null)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ClearTagsByGuid(uuid, cdrTags, isMatchAll, scope, cleanKeys);
        }
        return null;
    }

    public bool ActivatePage(int pageNo)
    {
        ICdrService service = GetService();
        return service != null && service.ActivatePage(pageNo);
    }

    public bool ActivateDocument(string tmpdocument)
    {
        ICdrService service = GetService();
        return service != null && service.ActivateDocument(tmpdocument);
    }

    public string GetOpenDocuments()
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.GetOpenDocuments();
        }
        return null;
    }

    /// <summary>
    /// The export defaults are width 2048 and dpi 300, applied when the caller omits them through
    /// this type.
    /// </summary>
    public bool ExportAsImage(string tmpfile, string fileExt = "auto", int imageWidth = 2048, int imageDpi = 300)
    {
        ICdrService service = GetService();
        return service != null && service.ExportAsImage(tmpfile, fileExt, imageWidth, imageDpi);
    }

    public int ExportSelectionBatch(string outputDirectory, string format, string namePattern,
        string background, int width, int dpi, string[] names = null)
    {
        // Falls back to -1, so a caller can tell no service from a batch that exported 0 items.
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ExportSelectionBatch(outputDirectory, format, namePattern, background, width, dpi, names);
        }
        return -1;
    }

    public ExportItemOutcome ExportSelectionItem(int index, string outputDirectory, string format,
        string fileName, string background, int width, int dpi)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ExportSelectionItem(index, outputDirectory, format, fileName, background, width, dpi);
        }
        // Returns an aborted outcome carrying a resource message instead of null, so callers can
        // always read an outcome. The same message is used by the three export-item methods.
        return ExportItemOutcome.Abort(ResourceStrings.fqv(-1226094892));
    }

    public ExportItemOutcome ExportPageWhole(int pageIndex, string outputDirectory, string format,
        string fileName, string background, int width, int dpi)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ExportPageWhole(pageIndex, outputDirectory, format, fileName, background, width, dpi);
        }
        return ExportItemOutcome.Abort(ResourceStrings.fqv(-1226094892));
    }

    public ExportItemOutcome ExportPageItem(int pageIndex, int itemIndex, string outputDirectory,
        string format, string fileName, string background, int width, int dpi)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ExportPageItem(pageIndex, itemIndex, outputDirectory, format, fileName, background, width, dpi);
        }
        return ExportItemOutcome.Abort(ResourceStrings.fqv(-1226094892));
    }

    /// <summary>
    /// Falls back to -1 when no service is present.
    /// </summary>
    public int AnnotateDimensions(DimensionRequest request)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.AnnotateDimensions(request);
        }
        return -1;
    }

    /// <summary>
    /// Undo and Redo report false both when the service refuses the step and when no service
    /// exists.
    /// </summary>
    public bool Undo()
    {
        ICdrService service = GetService();
        return service != null && service.Undo();
    }

    public bool Redo()
    {
        ICdrService service = GetService();
        return service != null && service.Redo();
    }

    public string EcutNesting(string options, int copies = 1, int mode = 0)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.EcutNesting(options, copies, mode);
        }
        return null;
    }

    /// <summary>
    /// If this returns false because no service is present, the matching EndCdrBatch call will also
    /// return false. The two calls need not reach the same instance.
    /// </summary>
    public bool BeginCdrBatch(string name = null, bool suppressRedraw = true)
    {
        ICdrService service = GetService();
        return service != null && service.BeginCdrBatch(name, suppressRedraw);
    }

    public bool EndCdrBatch()
    {
        ICdrService service = GetService();
        return service != null && service.EndCdrBatch();
    }

    /// <summary>
    /// The command and optional args are forwarded verbatim. The proxy does not inspect them, and
    /// it returns null when no service is present.
    /// </summary>
    public string ExecuteRawCommand(string command, string args = null)
    {
        ICdrService service = GetService();
        if (service != null)
        {
            return service.ExecuteRawCommand(command, args);
        }
        return null;
    }
}
