/*
 * Read-write settings for toolbox pinning, fonts, batch export naming and directories, notices,
 * theme, canvas backdrop and source file upload.
 */
using System;
using System.Collections.Generic;
using LordaFen.Services.CanvasBoard;

namespace LordaFen.Services;

public interface IDrareriaStateStore
{
    bool IsToolboxPinned { get; set; }

    List<string> FavoriteFonts { get; set; }

    string BatchExportNamingLibrary { get; set; }

    int BatchExportNamingIntroVersion { get; set; }

    /// <summary>
    /// This property has a getter only, so new entries go through AddBatchExportRecentDirectory.
    /// </summary>
    List<string> BatchExportRecentDirectories { get; }

    void AddBatchExportRecentDirectory(string dir);

    bool IsOpenHighVersionNoticeShown { get; set; }

    DateTime? LargeImageEditNoticeMutedUntilUtc { get; set; }

    string Theme { get; set; }

    CanvasBackdropKind CanvasBoardBackdrop { get; set; }

    bool UploadCdrSourceFiles { get; set; }
}
