/*
 * Drives one CorelDRAW process through a local HTTP command server, exposing each server command
 * as a typed method. Most public methods put their arguments in a small JObject, pass it with a
 * command name to SendCommand, and turn the returned CallResult into a plain value. SendCommand
 * posts the PID and arguments to the loopback address on the configured port and turns every
 * exception into a failed CallResult. Most methods therefore report failure as a default value
 * (null, 0, -1, false or an empty object), while some throw InvalidOperationException instead. The
 * only state is the port, PID and window handle fixed at construction, and no call order is
 * enforced here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using LordaFen.Services;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Implementation of <see cref="ICdrService"/> that forwards every operation
/// as a JSON command to a local command server, tagged with the PID of the
/// CorelDRAW process this instance is bound to.
/// </summary>
internal sealed class CdrServiceClient : ICdrService, ICdrMarkTagExt
{
    private readonly int pipeServerPort;  // local command server port
    private readonly int cdrPid;          // OS PID of the CorelDRAW process this service is bound to
    private readonly IntPtr cdrHwnd;      // main CorelDRAW window handle for this PID

    /// <summary>
    /// Win32 IsWindow, used only by IsConnected to test the stored handle without contacting the
    /// command server.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(IntPtr hWnd);

    /// <summary>
    /// Stores the values as given, with no validation. The PID is sent with every command and the
    /// port selects the server, so an instance always targets the same process through the same
    /// server.
    /// </summary>
    public CdrServiceClient(int pipePort, int pid, IntPtr hwnd)
    {
        pipeServerPort = pipePort;
        cdrPid = pid;
        cdrHwnd = hwnd;
    }

    /// <summary>The local CorelDRAW PID this service is bound to.</summary>
    public int CdrPid => cdrPid;

    /// <summary>The HWND of the local CorelDRAW main window.</summary>
    public IntPtr GetHostWindowHandle() => cdrHwnd;

    /// <summary>
    /// True when the bound CorelDRAW window handle still refers to a live window.
    /// </summary>
    public bool IsConnected
    {
        // Checks only the window handle, so this can be true while the command server is
        // unreachable. A false value does not stop other methods from sending commands.
        get
        {
            return IsWindow(cdrHwnd);
        }
    }

    /// <summary>
    /// Always throws, so no command name passed here reaches the server.
    /// </summary>
    public string ExecuteRawCommand(string name, string argsJson = null)
    {
        throw new NotSupportedException("Raw CorelDRAW command execution is disabled for legitimate client integrations.");
    }

    /// <summary>
    /// Returns null both for a failed call and for a JSON null result, so callers cannot tell these
    /// apart. The string cast runs outside SendCommand's try block, so a token that cannot convert
    /// throws to the caller.
    /// </summary>
    public string GetCdrVersion()
    {
        var resp = SendCommand("corel.version", null);
        // Both tests are needed: a missing "result" key gives a C# null, while a JSON null arrives
        // as a JValue whose Type is Null.
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public List<CdrShapeInfo> GetSelection()
    {
        // An empty list stands for both failure and an empty selection. The snake-case serializer
        // binds snake_case JSON names to the model's properties.
        var resp = SendCommand("select.selection", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return new List<CdrShapeInfo>();
        return resp.Result.ToObject<List<CdrShapeInfo>>(SnakeCaseJson.SnakeCaseSerializer);
    }

    /// <summary>
    /// Selected shapes with geometry expressed in <paramref name="unit"/>.
    /// </summary>
    public List<CdrShapeInfo> GetSelectedInUnit(string unit = "mm")
    {
        // The unit is sent as text, with "mm" as the default.
        var resp = SendCommand("select.selectedInUnit", new JObject { ["unit"] = unit });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return new List<CdrShapeInfo>();
        return resp.Result.ToObject<List<CdrShapeInfo>>(SnakeCaseJson.SnakeCaseSerializer);
    }

    public CdrPagesInfo GetPages(string unit = "mm")
    {
        // Unlike GetSelection, a deserialized null is also replaced with an empty CdrPagesInfo, so
        // callers always receive a non-null object.
        var resp = SendCommand("select.pages", new JObject { ["unit"] = unit });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return new CdrPagesInfo();
        return resp.Result.ToObject<CdrPagesInfo>(SnakeCaseJson.SnakeCaseSerializer) ?? new CdrPagesInfo();
    }

    public List<CdrShapeInfo> GetPageShapes(int pageIndex, string unit = "mm")
    {
        // pageIndex is sent under the key "page" without any adjustment to its base.
        var resp = SendCommand("select.pageShapes", new JObject { ["page"] = pageIndex, ["unit"] = unit });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return new List<CdrShapeInfo>();
        return resp.Result.ToObject<List<CdrShapeInfo>>(SnakeCaseJson.SnakeCaseSerializer) ?? new List<CdrShapeInfo>();
    }

    public CdrDocumentInfo GetDocumentInfo()
    {
        // Failure yields a default-constructed CdrDocumentInfo rather than null.
        var resp = SendCommand("select.documentInfo", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return new CdrDocumentInfo();
        return resp.Result.ToObject<CdrDocumentInfo>(SnakeCaseJson.SnakeCaseSerializer);
    }

    public int GetSelectionCount()
    {
        // Zero covers both an empty selection and a failed call. The int cast throws if the token
        // is not numeric.
        var resp = SendCommand("select.count", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public CdrBitmapPixelInfo GetBitmapPixelInfo()
    {
        // Returns null on failure, unlike the object-returning methods above, which fall back to
        // an empty instance.
        var resp = SendCommand("select.bitmapPixelInfo", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return resp.Result.ToObject<CdrBitmapPixelInfo>(SnakeCaseJson.SnakeCaseSerializer);
    }

    public int DeleteSelected()
    {
        // The integer result is returned as sent, and 0 doubles as the failure value.
        var resp = SendCommand("select.delete", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public int DuplicateSelected()
    {
        var resp = SendCommand("select.duplicate", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public bool MoveSelected(double dx, double dy)
    {
        var resp = SendCommand("select.move", new JObject { ["dx"] = dx, ["dy"] = dy });
        // Short-circuiting ensures the bool cast runs only on a real, non-null token. The result
        // is true only when the call succeeded and the server returned true.
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public int SetFillColor(int r, int g, int b, int a)
    {
        // Channel values are forwarded unchecked, so any range rules belong to the server.
        var resp = SendCommand("select.setFill", new JObject { ["r"] = r, ["g"] = g, ["b"] = b, ["a"] = a });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public bool ResizeSelected(double width, double height)
    {
        var resp = SendCommand("select.resize", new JObject { ["width"] = width, ["height"] = height });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool ClearSelection()
    {
        var resp = SendCommand("select.clear", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool StretchSelected(double percent)
    {
        // The percentage is sent as given, with no scaling applied here.
        var resp = SendCommand("select.stretch", new JObject { ["percent"] = percent });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool GroupSelected()
    {
        var resp = SendCommand("select.group", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool ConvertToCurves()
    {
        var resp = SendCommand("shape.convertToCurves", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    /// <summary>
    /// Returns 0 on failure, unlike BrokenElements below, which throws.
    /// </summary>
    public int BreakApart()
    {
        var resp = SendCommand("shape.breakApart", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public int BrokenElements()
    {
        var resp = SendCommand("shape.brokenElements", null);
        // This method and the other throwing methods keep failure separate from results: a failed
        // call throws with the server or exception message, while a successful call with no result
        // returns 0.
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.brokenElements failed.");
        if (resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public int WeldBridges()
    {
        var resp = SendCommand("shape.weldBridges", null);
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.weldBridges failed.");
        if (resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public int NudgeSelected(string direction, double distanceMm = 3.0, double gapMm = 0.25)
    {
        // The defaults send a 3.0 mm distance and a 0.25 mm gap. The direction string is passed
        // through unchecked.
        var resp = SendCommand("shape.nudge", new JObject
        {
            ["direction"] = direction,
            ["distanceMm"] = distanceMm,
            ["gapMm"] = gapMm
        });
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.nudge failed.");
        if (resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public bool SetManualBridgeMode(bool enabled, double tolMm)
    {
        var args = new JObject
        {
            ["enabled"] = enabled,
            ["tol_mm"] = tolMm
        };
        var resp = SendCommand("shape.manualBridge", args);
        // Any successful call returns true regardless of the result token, so false is never
        // returned and every failure throws.
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.manualBridge failed.");
        return true;
    }

    public bool StartManualBridgeGetArea(double distanceMm, int direction)
    {
        var args = new JObject
        {
            ["tol_mm"] = distanceMm,
            ["direction"] = direction
        };
        // As in SetManualBridgeMode, success always yields true and failure throws. distanceMm
        // travels under the key tol_mm.
        var resp = SendCommand("shape.manualBridgeGetArea", args);
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.manualBridgeGetArea failed.");
        return true;
    }

    public string MarkBridges(string options)
    {
        JObject args;
        // Blank options become an empty object, and malformed JSON is swallowed and also replaced
        // by an empty object, so the command still runs with no options.
        try { args = string.IsNullOrWhiteSpace(options) ? new JObject() : JObject.Parse(options); }
        catch { args = new JObject(); }

        var resp = SendCommand("shape.markBridges", args);
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.markBridges failed.");
        // A missing result is replaced with "{}", so callers always get non-null text. Otherwise
        // the result token's text is returned.
        if (resp.Result == null || resp.Result.Type == JTokenType.Null)
            return "{}";
        return resp.Result.ToString();
    }

    public int FixInnerHoles(string layerName)
    {
        // A null layer name falls back to a fixed default name, while an empty string is sent
        // unchanged.
        var args = new JObject { ["layerName"] = layerName ?? "文1" };
        var resp = SendCommand("shape.fixInnerHoles", args);
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "shape.fixInnerHoles failed.");
        // Here -1 means success with no result, because failure throws instead.
        if (resp.Result == null || resp.Result.Type == JTokenType.Null)
            return -1;
        return (int)resp.Result;
    }

    public string CharSplitPrepare()
    {
        var resp = SendCommand("shape.charSplitPrepare", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        // Returns the server's text result, or null on failure.
        return (string)resp.Result;
    }

    public bool CharSplitApply(string json)
    {
        // The json argument is embedded as an escaped string value under "json", not merged into
        // the arguments as an object.
        var resp = SendCommand("shape.charSplitApply", new JObject { ["json"] = json });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public int SmartGroup(double toleranceDegrees)
    {
        var resp = SendCommand("shape.smartGroup", new JObject { ["toleranceDegrees"] = toleranceDegrees });
        // -1 marks failure so that 0 stays a usable result.
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return -1;
        return (int)resp.Result;
    }

    public int SetTextFont(string fontName)
    {
        var args = new JObject { ["name"] = fontName };
        var resp = SendCommand("text.font", args);
        // As in SmartGroup, -1 is the failure value.
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return -1;
        return (int)resp.Result;
    }

    public bool CreateText(string content, double x, double y, string fontName,
                           double fontSizeMm, bool bold = false, double rotationDeg = 0.0,
                           double lineSpacingPct = 0.0)
    {
        // fontSizeMm is sent under FontSize. Bold, rotation and line spacing are always included,
        // even at their defaults of false, 0.0 and 0.0.
        var args = new JObject
        {
            ["Content"]        = content,
            ["X"]              = x,
            ["Y"]              = y,
            ["FontName"]       = fontName,
            ["FontSize"]       = fontSizeMm,
            ["Bold"]           = bold,
            ["RotationDeg"]    = rotationDeg,
            ["LineSpacingPct"] = lineSpacingPct
        };
        var resp = SendCommand("text.create", args);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public string ExportForOcr(string tempFolder)
    {
        // The folder path is forwarded unchanged, and the returned string is passed back as is, or
        // null on failure.
        var resp = SendCommand("img.exportForOcr", new JObject { ["tempFolder"] = tempFolder });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string ContourPrepare()
    {
        var resp = SendCommand("img.contourPrepare", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public bool ContourApply(string json)
    {
        var resp = SendCommand("img.contourApply", new JObject { ["json"] = json });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public string ContourTrace(string json)
    {
        // Unlike ContourApply, this returns text. Both wrap their JSON argument as a string under
        // "json".
        var resp = SendCommand("img.contourTrace", new JObject { ["json"] = json });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public bool BreakPngApply(string json)
    {
        var resp = SendCommand("img.breakPngApply", new JObject { ["json"] = json });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public int DeleteShapesByName(string name)
    {
        // Returns 0 for failure as well as for a zero result.
        var resp = SendCommand("img.deleteShapesByName", new JObject { ["name"] = name });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    public bool ImportFile(string path)
    {
        var resp = SendCommand("img.import", new JObject { ["path"] = path });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool ImportFile(string path, CdrImportContext context)
    {
        var args = new JObject { ["path"] = path };
        // With a null context no "context" key is added, so the request equals the one-argument
        // overload. Otherwise the context is serialized with the snake-case serializer.
        if (context != null)
            args["context"] = JToken.FromObject(context, SnakeCaseJson.SnakeCaseSerializer);
        var resp = SendCommand("img.import", args);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public string CreateDocument(string templateName = null)
    {
        // Without a template the message has no "args" key at all, whereas SaveDocument sends an
        // empty args object.
        var args = templateName != null
            ? new JObject { ["templateName"] = templateName }
            : null;
        var resp = SendCommand("img.createDocument", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string OpenDocument(string filePath)
    {
        var resp = SendCommand("img.openDocument", new JObject { ["filePath"] = filePath });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public bool SaveDocumentAs(string filePath, string formatType = null, bool forceOverwrite = false)
    {
        // Optional settings are added only when set: a null formatType and a false forceOverwrite
        // leave their keys out of the request.
        var args = new JObject { ["filePath"] = filePath };
        if (formatType != null)
            args["formatType"] = formatType;
        if (forceOverwrite)
            args["forceOverwrite"] = true;
        var resp = SendCommand("img.saveDocumentAs", args);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool SaveDocument()
    {
        var resp = SendCommand("img.saveDocument", new JObject());
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool ReplaceSelection(string path, string anchor = "exact")
    {
        // anchor is passed as text, with "exact" as the default.
        var resp = SendCommand("img.replaceSelection", new JObject { ["path"] = path, ["anchor"] = anchor });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool FitViewToSelection()
    {
        var resp = SendCommand("img.fitViewToSelection", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public string TagSelectedShape(string filePath, string tag, string buildGroup = null, List<string> packGroups = null)
    {
        // A null tag becomes an empty string, while filePath is sent as given.
        var args = new JObject
        {
            ["FilePath"] = filePath,
            ["Tag"]      = tag ?? string.Empty
        };
        // A null or empty packGroups list is left out entirely, and so is a null or empty
        // buildGroup.
        if (packGroups != null && packGroups.Count > 0)
            args["PackGroups"] = JArray.FromObject(packGroups);
        if (!string.IsNullOrEmpty(buildGroup))
            args["BuildGroup"] = buildGroup;

        var resp = SendCommand("shape.tag", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string FindTaggedShape(string packGroup, string tag)
    {
        var resp = SendCommand("shape.findTagged", new JObject
        {
            ["PackGroup"] = packGroup,
            ["Tag"]       = tag
        });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public int DeleteTaggedShape(string packGroup, string tag)
    {
        var resp = SendCommand("shape.deleteTagged", new JObject
        {
            ["PackGroup"] = packGroup,
            ["Tag"]       = tag
        });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return 0;
        return (int)resp.Result;
    }

    // ── Batch GUID-targeted tag operations ─────────────────────────

    public string SelectShapesByGuid(string packGroup, List<string> guids, bool clearFirst = true)
    {
        var args = new JObject
        {
            ["PackGroup"] = packGroup,
            ["ClearFirst"] = clearFirst,
        };
        // A null list leaves out "GUIDs", but an empty list is sent as an empty array, so the
        // server receives two different requests.
        if (guids != null) args["GUIDs"] = JArray.FromObject(guids);
        var resp = SendCommand("shape.selectByGuid", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string GetSelectedTags(string packGroup)
    {
        // A null pack group is sent as an empty string.
        var resp = SendCommand("shape.getSelectedTags", new JObject
        {
            ["PackGroup"] = packGroup ?? string.Empty
        });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string GetDocumentTags(string packGroup)
    {
        var resp = SendCommand("shape.getDocumentTags", new JObject
        {
            ["PackGroup"] = packGroup ?? string.Empty
        });
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string ExportTaggedImages(
        string packGroup, List<string> tags,
        string exportDir, int exportSize = 256)
    {
        // exportSize defaults to 256 and is passed unchanged. A null tags list is left out, but an
        // empty one is sent.
        var args = new JObject
        {
            ["PackGroup"] = packGroup ?? string.Empty,
            ["ExportDir"] = exportDir,
            ["ExportSize"] = exportSize,
        };
        if (tags != null) args["Tags"] = JArray.FromObject(tags);
        var resp = SendCommand("shape.exportByTags", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string TagSelectedShapes(
        string packGroup, string tag,
        List<string> guids, List<int> orderIndices)
    {
        var args = new JObject
        {
            ["PackGroup"] = packGroup ?? string.Empty,
            ["Tag"]       = tag,
        };
        // guids are sent whenever non-null, even if empty, but orderIndices only when they contain
        // at least one value.
        if (guids != null) args["GUIDs"] = JArray.FromObject(guids);
        if (orderIndices != null && orderIndices.Count > 0)
            args["OrderIndices"] = JArray.FromObject(orderIndices);
        var resp = SendCommand("shape.tagSelectedByGuid", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public string ClearTagsByGuid(
        string packGroup, List<string> guids = null,
        bool deleteShapes = true, string mode = "all",
        List<string> tags = null)
    {
        // packGroup is not null-coalesced here, so a null becomes a JSON null. tags are left out
        // when empty, guids only when null.
        var args = new JObject
        {
            ["PackGroup"]  = packGroup,
            ["DeleteShapes"] = deleteShapes,
            ["Mode"]       = mode,
        };
        if (guids != null) args["GUIDs"] = JArray.FromObject(guids);
        if (tags != null && tags.Count > 0) args["Tags"] = JArray.FromObject(tags);
        var resp = SendCommand("shape.clearTags", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public bool ActivatePage(int pageNum)
    {
        // pageNum is sent as given, with no adjustment to its base.
        var resp = SendCommand("img.activatePage", new JObject { ["pageNum"] = pageNum });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool ActivateDocument(string filePath)
    {
        var resp = SendCommand("doc.activate", new JObject { ["FilePath"] = filePath });
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public string GetOpenDocuments()
    {
        var resp = SendCommand("img.getOpenDocuments", null);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public bool ExportAsImage(string path, string format = "auto", int width = 2048, int dpi = 300)
    {
        // The defaults send format "auto", width 2048 and dpi 300.
        var args = new JObject
        {
            ["path"]   = path,
            ["format"] = format,
            ["width"]  = width,
            ["dpi"]    = dpi
        };
        var resp = SendCommand("img.exportAsImage", args);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public int ExportSelectionBatch(
        string folder, string namePrefix,
        string format, string quality, int nudge,
        int maxDim, string[] namesList = null)
    {
        // Quality is a string here, while the single-item export methods below take an int.
        var args = new JObject
        {
            ["Folder"]    = folder,
            ["NamePrefix"] = namePrefix,
            ["Format"]    = format,
            ["Quality"]   = quality,
            ["Nudge"]     = nudge,
            ["MaxDim"]    = maxDim
        };
        // A string[] binds to JArray's params object[] constructor, so each name becomes one array
        // element. Null or empty lists are left out.
        if (namesList != null && namesList.Length > 0)
            args["NamesList"] = new JArray(namesList);
        var resp = SendCommand("io.batchExport", args);
        // -1 marks failure so that 0 stays a usable result.
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return -1;
        return (int)resp.Result;
    }

    public ExportItemOutcome ExportSelectionItem(
        int oneBasedIndex, string name, string folder,
        string format, string expectedAbsolutePath,
        int quality, int nudge)
    {
        // The item index is one-based and is sent under "oneBasedIndex".
        var args = new JObject
        {
            ["oneBasedIndex"]      = oneBasedIndex,
            ["Name"]               = name,
            ["Folder"]             = folder,
            ["Format"]             = format,
            ["ExpectedAbsolutePath"] = expectedAbsolutePath,
            ["Quality"]            = quality,
            ["Nudge"]              = nudge
        };
        var resp = SendCommand("io.exportSelectionItem", args);
        // Failed calls and null results become an abort outcome carrying a reason, so callers
        // always receive a non-null ExportItemOutcome.
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return ExportItemOutcome.Abort("pipe request failed or incoherent response");
        // Deserialized with the default serializer, not the snake-case one used elsewhere, so JSON
        // names bind by Json.NET's default name matching.
        return resp.Result.ToObject<ExportItemOutcome>() ?? ExportItemOutcome.Abort("could not parse response");
    }

    public ExportItemOutcome ExportPageWhole(
        int zeroBasedPageIndex, string name, string folder,
        string format, string expectedAbsolutePath,
        int quality, int nudge)
    {
        // The zero-based page index is sent as "pageIndex", and no item index is included.
        var args = new JObject
        {
            ["pageIndex"]          = zeroBasedPageIndex,
            ["Name"]               = name,
            ["Folder"]             = folder,
            ["Format"]             = format,
            ["ExpectedAbsolutePath"] = expectedAbsolutePath,
            ["Quality"]            = quality,
            ["Nudge"]              = nudge
        };
        var resp = SendCommand("io.exportPageWhole", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return ExportItemOutcome.Abort("pipe request failed or incoherent response");
        return resp.Result.ToObject<ExportItemOutcome>() ?? ExportItemOutcome.Abort("could not parse response");
    }

    public ExportItemOutcome ExportPageItem(
        int zeroBasedPageIndex, int oneBasedIndex, string name, string folder,
        string format, string expectedAbsolutePath, int quality, int nudge)
    {
        // Sends both indexes: for example, the first item on the second page is pageIndex 1 with
        // oneBasedIndex 1.
        var args = new JObject
        {
            ["pageIndex"]          = zeroBasedPageIndex,
            ["oneBasedIndex"]      = oneBasedIndex,
            ["Name"]               = name,
            ["Folder"]             = folder,
            ["Format"]             = format,
            ["ExpectedAbsolutePath"] = expectedAbsolutePath,
            ["Quality"]            = quality,
            ["Nudge"]              = nudge
        };
        var resp = SendCommand("io.exportPageItem", args);
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return ExportItemOutcome.Abort("pipe request failed or incoherent response");
        return resp.Result.ToObject<ExportItemOutcome>() ?? ExportItemOutcome.Abort("could not parse response");
    }

    public int AnnotateDimensions(DimensionRequest request)
    {
        // The request is serialized with the snake-case serializer and nested under "Request".
        var args = new JObject { ["Request"] = JToken.FromObject(request, SnakeCaseJson.SnakeCaseSerializer) };
        var resp = SendCommand("meta.annotateDimensions", args);
        // -1 is the failure value, as in the other int-returning methods.
        if (!resp.Success || resp.Result == null || resp.Result.Type == JTokenType.Null)
            return -1;
        return (int)resp.Result;
    }

    public bool Undo()
    {
        // Undo and Redo return the server's boolean, and false also covers failed calls.
        var resp = SendCommand("edit.undo", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool Redo()
    {
        var resp = SendCommand("edit.redo", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public string EcutNesting(string nestingOptionsJson, int mode = 1, int batchSize = 0)
    {
        // The options JSON travels as a string under OptionsJson. Mode 1 and BatchSize 0 are sent
        // when callers omit them.
        var args = new JObject
        {
            ["OptionsJson"] = nestingOptionsJson,
            ["Mode"] = mode,
            ["BatchSize"] = batchSize
        };
        var resp = SendCommand("cam.ecut.nesting", args);
        // Failure throws, so an error cannot be mistaken for an empty nesting result.
        if (!resp.Success)
            throw new InvalidOperationException(resp.ErrorMessage ?? "cam.ecut.nesting failed.");
        if (resp.Result == null || resp.Result.Type == JTokenType.Null)
            return null;
        return (string)resp.Result;
    }

    public bool BeginCdrBatch(string label = null, bool optimizeCanvasDrawing = true)
    {
        // A null label becomes an empty string. Nothing here records whether a batch is open, so
        // pairing with EndCdrBatch is up to the caller, and a failed begin returns false without
        // throwing.
        var args = new JObject
        {
            ["label"] = label ?? string.Empty,
            ["optimizeCanvasDrawing"] = optimizeCanvasDrawing,
        };
        var resp = SendCommand("cdr.beginBatch", args);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    public bool EndCdrBatch()
    {
        var resp = SendCommand("cdr.endBatch", null);
        return resp.Success && resp.Result != null && resp.Result.Type != JTokenType.Null && (bool)resp.Result;
    }

    /// <summary>
    /// Every typed method ends here. The message is {"pid": n, "args": {...}}, with "args" left out
    /// for null, and the reply's ok, result and error fields are mapped into a CallResult. Every
    /// Exception is caught, so this method returns a failure result instead of throwing.
    /// </summary>
    private CallResult SendCommand(string cmd, JObject args)
    {
        try
        {
            var msg = new JObject { ["pid"] = cdrPid };
            if (args != null)
                msg["args"] = args;

            // The command name becomes the last path segment, so select.count posts to
            // /command/select.count on the loopback address.
            var req = (HttpWebRequest)WebRequest.Create(
                       string.Format("http://127.0.0.1:{0}/command/{1}", pipeServerPort, cmd));
            req.Method = WebRequestMethods.Http.Post;
            req.ContentType = "application/json";
            // Both timeouts are 150000 ms, or 150 seconds: one for the overall request, the other
            // for each read or write on the streams.
            req.Timeout = 150000;
            req.ReadWriteTimeout = 150000;

            // The body is compact UTF-8 JSON. ContentLength uses the byte count, not the character
            // count, because non-ASCII text such as layer names takes more than one byte per
            // character. It must be set before the request stream is opened.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
            req.ContentLength = bodyBytes.Length;
            using (var stream = req.GetRequestStream())
                stream.Write(bodyBytes, 0, bodyBytes.Length);

            // GetResponse throws WebException for HTTP error statuses, so such replies go to the
            // catch below and their body is never read.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var json = JObject.Parse(reader.ReadToEnd());
                // Success requires "ok" to be true, so a missing or null "ok" counts as failure
                // even when a result is present.
                bool ok = json.Value<bool?>("ok") == true;
                // The error text comes from the "mechanism" field inside "error" and stays null
                // when either is absent.
                return new CallResult
                {
                    Success = ok,
                    Result = json["result"],
                    ErrorMessage = json["error"]?["mechanism"]?.ToString()
                };
            }
        }
        catch (WebException ex)
        {
            // WebException covers refused connections, timeouts and HTTP error statuses. Its
            // message becomes the text the throwing methods pass on.
            return new CallResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            // Any other exception, such as one from a malformed JSON reply, also becomes a failure
            // instead of propagating.
            return new CallResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Result holds the raw "result" token, which may be a C# null or a JValue of type Null.
    /// ErrorMessage can be null even on failure, which is why the throwing methods supply fallback
    /// messages.
    /// </summary>
    private sealed class CallResult
    {
        public bool Success;
        public JToken Result;
        public string ErrorMessage;
    }
}
