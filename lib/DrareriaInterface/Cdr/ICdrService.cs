using System;
using System.Collections.Generic;
using DrareriaInterface.Cdr.Models;

namespace DrareriaInterface.Cdr
{
    /// <summary>
    /// The CorelDRAW canvas as the toolbox and the shell see it: one running CorelDRAW instance,
    /// reached through the bridge. Lengths are in the unit the caller names ("mm" unless said).
    /// </summary>
    public interface ICdrService
    {
        bool IsConnected { get; }

        int CdrPid { get; }

        IntPtr GetHostWindowHandle();

        string GetCdrVersion();

        List<CdrShapeInfo> GetSelection();

        List<CdrShapeInfo> GetSelectedInUnit(string unit = "mm");

        CdrPagesInfo GetPages(string unit = "mm");

        List<CdrShapeInfo> GetPageShapes(int pageIndex, string unit = "mm");

        CdrDocumentInfo GetDocumentInfo();

        int GetSelectionCount();

        CdrBitmapPixelInfo GetBitmapPixelInfo();

        int DeleteSelected();

        int DuplicateSelected();

        bool MoveSelected(double dx, double dy);

        int SetFillColor(int c, int m, int y, int k);

        bool ResizeSelected(double width, double height);

        bool ClearSelection();

        bool StretchSelected(double factor);

        bool GroupSelected();

        bool ConvertToCurves();

        int BreakApart();

        int BrokenElements();

        int WeldBridges();

        int NudgeSelected(string direction, double distance = 3d, double step = 0.25);

        int FixInnerHoles(string options);

        string MarkBridges(string options);

        bool SetManualBridgeMode(bool enabled, double width);

        bool StartManualBridgeGetArea(double width, int count);

        string CharSplitPrepare();

        bool CharSplitApply(string plan);

        int SmartGroup(double tolerance);

        int SetTextFont(string fontName);

        bool CreateText(string text, double x, double y, string fontName, double fontSize,
            bool bold = false, double rotation = 0d, double spacing = 0d);

        string ExportForOcr(string outputPath);

        string ContourPrepare();

        bool ContourApply(string options);

        string ContourTrace(string options);

        bool BreakPngApply(string options);

        int DeleteShapesByName(string name);

        bool ImportFile(string path);

        bool ImportFile(string path, CdrImportContext context);

        string CreateDocument(string name = null);

        string OpenDocument(string path);

        bool SaveDocumentAs(string path, string format = null, bool overwrite = false);

        bool SaveDocument();

        bool ReplaceSelection(string source, string mode = "exact");

        bool FitViewToSelection();

        string TagSelectedShape(string lineAndValue, string charEncoding, string font = null, List<string> cadTags = null);

        string FindTaggedShape(string uuid, string markSeed);

        int DeleteTaggedShape(string uuid, string markSeed);

        string SelectShapesByGuid(string uuid, List<string> cadTags, bool replaceSelection = true);

        string ClearTagsByGuid(string uuid, List<string> cdrTags = null, bool isMatchAll = true, string scope = "all", List<string> cleanKeys = null);

        bool ActivatePage(int pageNo);

        bool ActivateDocument(string document);

        string GetOpenDocuments();

        bool ExportAsImage(string path, string fileExt = "auto", int imageWidth = 2048, int imageDpi = 300);

        int ExportSelectionBatch(string outputDirectory, string format, string namePattern,
            string background, int width, int dpi, string[] names = null);

        ExportItemOutcome ExportSelectionItem(int index, string outputDirectory, string format,
            string fileName, string background, int width, int dpi);

        ExportItemOutcome ExportPageWhole(int pageIndex, string outputDirectory, string format,
            string fileName, string background, int width, int dpi);

        ExportItemOutcome ExportPageItem(int pageIndex, int itemIndex, string outputDirectory,
            string format, string fileName, string background, int width, int dpi);

        int AnnotateDimensions(DimensionRequest request);

        bool Undo();

        bool Redo();

        string EcutNesting(string options, int copies = 1, int mode = 0);

        bool BeginCdrBatch(string name = null, bool suppressRedraw = true);

        bool EndCdrBatch();

        string ExecuteRawCommand(string command, string args = null);
    }
}
