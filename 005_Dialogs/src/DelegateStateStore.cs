/*
 * Implements IDrareriaStateStore by routing each setting to caller-supplied delegates, so the
 * store holds nothing but those delegates. Getters call their delegate when present. Most
 * substitute a default when the delegate is null or yields null: false, an empty list, an empty
 * string, 0, a resource string for the theme, or FollowTheme for the backdrop. The muted-until
 * date gets no default. Setters do nothing when their delegate is missing. Recent directories are
 * read-only and grow only through AddBatchExportRecentDirectory. The high-version notice can be
 * marked shown but not cleared.
 */
using System;
using System.Collections.Generic;
using LordaFen.Services;
using LordaFen.Services.CanvasBoard;

/// <summary>通过委托读写的状态存储</summary>
internal sealed class DelegateStateStore : IDrareriaStateStore
{
    /// <summary>
    /// Any of these delegates may be null. Each member checks its own delegate and never fails on a
    /// missing one.
    /// </summary>
    private readonly Func<bool> getToolboxPinned;
    private readonly Action<bool> setToolboxPinned;
    private readonly Func<List<string>> getFavoriteFonts;
    private readonly Action<List<string>> setFavoriteFonts;
    private readonly Func<List<string>> getRecentDirectories;
    private readonly Action<string> addRecentDirectory;
    private readonly Func<string> getNamingLibrary;
    private readonly Action<string> setNamingLibrary;
    private readonly Func<int> getNamingIntroVersion;
    private readonly Action<int> setNamingIntroVersion;
    private readonly Func<bool> getHighVersionNoticeShown;
    /// <summary>
    /// Takes no argument, which is why the matching setter can only move the flag to shown.
    /// </summary>
    private readonly Action markHighVersionNoticeShown;
    private readonly Func<string> getTheme;
    private readonly Action<string> setTheme;
    private readonly Func<DateTime?> getLargeImageNoticeMutedUntil;
    private readonly Action<DateTime?> setLargeImageNoticeMutedUntil;
    private readonly Func<CanvasBackdropKind> getCanvasBackdrop;
    private readonly Action<CanvasBackdropKind> setCanvasBackdrop;
    private readonly Func<bool> getUploadSourceFiles;
    private readonly Action<bool> setUploadSourceFiles;

    public DelegateStateStore(
        Func<bool> getToolboxPinned, Action<bool> setToolboxPinned,
        Func<List<string>> getFavoriteFonts, Action<List<string>> setFavoriteFonts,
        Func<List<string>> getRecentDirectories, Action<string> addRecentDirectory,
        Func<string> getNamingLibrary, Action<string> setNamingLibrary,
        Func<int> getNamingIntroVersion, Action<int> setNamingIntroVersion,
        Func<bool> getHighVersionNoticeShown, Action markHighVersionNoticeShown,
        Func<string> getTheme, Action<string> setTheme,
        Func<DateTime?> getLargeImageNoticeMutedUntil, Action<DateTime?> setLargeImageNoticeMutedUntil,
        Func<CanvasBackdropKind> getCanvasBackdrop, Action<CanvasBackdropKind> setCanvasBackdrop,
        Func<bool> getUploadSourceFiles, Action<bool> setUploadSourceFiles)
    {
        this.getToolboxPinned = getToolboxPinned;
        this.setToolboxPinned = setToolboxPinned;
        this.getFavoriteFonts = getFavoriteFonts;
        this.setFavoriteFonts = setFavoriteFonts;
        this.getRecentDirectories = getRecentDirectories;
        this.addRecentDirectory = addRecentDirectory;
        this.getNamingLibrary = getNamingLibrary;
        this.setNamingLibrary = setNamingLibrary;
        this.getNamingIntroVersion = getNamingIntroVersion;
        this.setNamingIntroVersion = setNamingIntroVersion;
        this.getHighVersionNoticeShown = getHighVersionNoticeShown;
        this.markHighVersionNoticeShown = markHighVersionNoticeShown;
        this.getTheme = getTheme;
        this.setTheme = setTheme;
        this.getLargeImageNoticeMutedUntil = getLargeImageNoticeMutedUntil;
        this.setLargeImageNoticeMutedUntil = setLargeImageNoticeMutedUntil;
        this.getCanvasBackdrop = getCanvasBackdrop;
        this.setCanvasBackdrop = setCanvasBackdrop;
        this.getUploadSourceFiles = getUploadSourceFiles;
        this.setUploadSourceFiles = setUploadSourceFiles;
    }

    public bool IsToolboxPinned
    {
        get { return getToolboxPinned?.Invoke() ?? false; }
        set { setToolboxPinned?.Invoke(value); }
    }

    public List<string> FavoriteFonts
    {
        // When there is no delegate, each read creates a fresh empty list. Edits to that list are
        // not stored; changes must go through the setter.
        get { return getFavoriteFonts?.Invoke() ?? new List<string>(); }
        set { setFavoriteFonts?.Invoke(value); }
    }

    public string BatchExportNamingLibrary
    {
        // An empty string is returned both when the delegate is missing and when it returns null.
        get { return getNamingLibrary?.Invoke() ?? string.Empty; }
        set { setNamingLibrary?.Invoke(value); }
    }

    public int BatchExportNamingIntroVersion
    {
        // Because ?.Invoke yields int?, the value 0 appears only when the delegate is missing. A
        // delegate result of 0 is also 0.
        get { return getNamingIntroVersion?.Invoke() ?? 0; }
        set { setNamingIntroVersion?.Invoke(value); }
    }

    public List<string> BatchExportRecentDirectories
    {
        get { return getRecentDirectories?.Invoke() ?? new List<string>(); }
    }

    public void AddBatchExportRecentDirectory(string directory)
    {
        addRecentDirectory?.Invoke(directory);
    }

    public bool IsOpenHighVersionNoticeShown
    {
        get { return getHighVersionNoticeShown?.Invoke() ?? false; }
        set
        {
            // Assigning false is ignored. After marking, the value read back depends only on the
            // getter delegate.
            if (value)
            {
                markHighVersionNoticeShown?.Invoke();
            }
        }
    }

    public string Theme
    {
        get { return getTheme?.Invoke() ?? ResourceStrings.fqv(-1226128458); }
        set { setTheme?.Invoke(value); }
    }

    public DateTime? LargeImageEditNoticeMutedUntilUtc
    {
        // No default is substituted here, so null is returned both when the delegate is missing
        // and when it yields null.
        get { return getLargeImageNoticeMutedUntil?.Invoke(); }
        set { setLargeImageNoticeMutedUntil?.Invoke(value); }
    }

    public CanvasBackdropKind CanvasBoardBackdrop
    {
        // The backdrop is a value type, so FollowTheme is used only when the getter delegate
        // itself is missing.
        get { return getCanvasBackdrop?.Invoke() ?? CanvasBackdropKind.FollowTheme; }
        set { setCanvasBackdrop?.Invoke(value); }
    }

    public bool UploadCdrSourceFiles
    {
        get { return getUploadSourceFiles?.Invoke() ?? false; }
        set { setUploadSourceFiles?.Invoke(value); }
    }
}
