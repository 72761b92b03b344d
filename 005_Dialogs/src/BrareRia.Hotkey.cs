using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BrareRia.Common;
using BrareRia.Common.Models;
using Newtonsoft.Json;
using SilverUtil.Logging;
using SilverUtil.SilverPathUtil;

/// <summary>
/// Application settings snapshot with hotkey display helpers and debounced saving.
/// </summary>
internal static class SettingsStore
{
    /// <summary>
    /// Lock object guarding the cached settings snapshot and its pending-save flag.
    /// </summary>
    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Flag indicating whether the cached snapshot has already been loaded.
    /// </summary>
    private static bool sCachedStartupSnapshotLoaded;

    /// <summary>
    /// Settings snapshot loaded once and shared by all callers.
    /// </summary>
    private static BrareRiaSettingsModel sCachedStartupSnapshot;

    /// <summary>
    /// Flag set when the snapshot has changed and not yet been written to disk.
    /// </summary>
    private static bool sHasPendingStartupSettingsChanges;

    /// <summary>
    /// Flag set when the settings file existed but could not be read, so it must not be overwritten.
    /// </summary>
    private static bool sSettingsLoadFailed;

    /// <summary>
    /// Timer that coalesces rapid settings updates into one save.
    /// </summary>
    private static readonly System.Threading.Timer sSettingsSaveTimer = new System.Threading.Timer(state => FlushSettings(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

    /// <summary>
    /// Event raised after settings have been updated, carrying the changed fields.
    /// </summary>
    private static EventHandler<MetadataItemsEventArgs> HotkeysChanged;

    /// <summary>
    /// Thread-safe subscription for settings-changed notifications.
    /// </summary>
    public static void AddSettingsChanged(EventHandler<MetadataItemsEventArgs> handler)
    {
        // Lock-free subscribe. Delegates are immutable, so Combine builds a new list. The loop
        // retries until CompareExchange finds the same delegate it started from, so a concurrent
        // add or remove never loses a handler.
        EventHandler<MetadataItemsEventArgs> initialHandler = HotkeysChanged;
        EventHandler<MetadataItemsEventArgs> comparandHandler;
        do
        {
            comparandHandler = initialHandler;
            EventHandler<MetadataItemsEventArgs> updatedHandler = (EventHandler<MetadataItemsEventArgs>)Delegate.Combine(comparandHandler, handler);
            initialHandler = System.Threading.Interlocked.CompareExchange(ref HotkeysChanged, updatedHandler, comparandHandler);
        }
        while (!ReferenceEquals(initialHandler, comparandHandler));
    }

    /// <summary>
    /// Thread-safe unsubscription for settings-changed notifications.
    /// </summary>
    public static void RemoveSettingsChanged(EventHandler<MetadataItemsEventArgs> handler)
    {
        // Same retry loop as subscription. Delegate.Remove returns the list unchanged when the
        // handler is not in it, so removing an unknown handler does nothing.
        EventHandler<MetadataItemsEventArgs> initialHandler = HotkeysChanged;
        EventHandler<MetadataItemsEventArgs> comparandHandler;
        do
        {
            comparandHandler = initialHandler;
            EventHandler<MetadataItemsEventArgs> updatedHandler = (EventHandler<MetadataItemsEventArgs>)Delegate.Remove(comparandHandler, handler);
            initialHandler = System.Threading.Interlocked.CompareExchange(ref HotkeysChanged, updatedHandler, comparandHandler);
        }
        while (!ReferenceEquals(initialHandler, comparandHandler));
    }

    /// <summary>
    /// Returns the shared settings snapshot, loading it first if needed.
    /// </summary>
    public static BrareRiaSettingsModel GetSettings()
    {
        // Ensure that the snapshot has been loaded before handing it out.
        EnsureLoaded();
        // This returns the shared live object outside the lock. Edits made directly on it are not
        // marked pending, and only UpdateSettings schedules a save.
        return sCachedStartupSnapshot;
    }

    /// <summary>
    /// Loads the shared snapshot once, under the lock.
    /// </summary>
    public static void EnsureLoaded()
    {
        // Monitor locks are reentrant, so UpdateSettings can call this while it already holds
        // SyncRoot.
        lock (SyncRoot)
        {
            if (sCachedStartupSnapshotLoaded)
            {
                return;
            }

            // LoadSettingsFromDisk never throws. On failure the defaults are cached and the loaded
            // flag is still set, so the disk is not read again.
            sCachedStartupSnapshot = LoadSettingsFromDisk();
            sCachedStartupSnapshotLoaded = true;
        }
    }

    /// <summary>
    /// Applies the given changes to the shared snapshot, schedules a save and notifies listeners.
    /// </summary>
    public static void UpdateSettings(Action<BrareRiaSettingsModel> applyChanges, MetadataField[] changedBindings)
    {
        // A null action schedules no save and raises no notification.
        if (applyChanges == null)
        {
            return;
        }

        lock (SyncRoot)
        {
            EnsureLoaded();
            // The changes run while SyncRoot is held, so a concurrent flush cannot write a
            // half-applied snapshot.
            applyChanges(sCachedStartupSnapshot);
            sHasPendingStartupSettingsChanges = true;
        }
        // Debounce disk writes through the save timer.
        ScheduleStartupSettingsSave();
        // Listeners run on the calling thread, outside the lock, and typically before the delayed
        // save has happened.
        NotifyHotkeysChanged(changedBindings);
    }

    /// <summary>
    /// Writes settings to disk if there are pending changes and logs the saved window size.
    /// </summary>
    public static void FlushSettings()
    {
        WindowSettingsModel windowSettings;
        double windowWidth = 0d;
        double windowHeight = 0d;

        lock (SyncRoot)
        {
            // The timer calls this on a thread-pool thread. Returning when nothing is pending
            // makes extra or explicit flushes harmless.
            if (!sHasPendingStartupSettingsChanges || sSettingsLoadFailed)
            {
                return;
            }

            // The flag is cleared before writing. SaveSettingsToDisk swallows errors, so a failed
            // write is not retried until the next change.
            sHasPendingStartupSettingsChanges = false;
            SaveSettingsToDisk(sCachedStartupSnapshot);
            windowSettings = sCachedStartupSnapshot.Window;
            if (windowSettings != null)
            {
                windowWidth = windowSettings.MainWindowWidth;
                windowHeight = windowSettings.MainWindowHeight;
            }
        }

        // The values are captured under the lock and logged outside it. Both are 0 when Window is
        // null.
        LocalLogger.Write(ResourceStrings.fqv(-1226103040), string.Format(ResourceStrings.fqv(-1226102991), windowWidth, windowHeight), LogLevel.Debug, string.Empty, 0);
    }

    /// <summary>
    /// Restarts the save timer so the snapshot is written three seconds after the last change.
    /// </summary>
    private static void ScheduleStartupSettingsSave()
    {
        // Change resets the due time on every call, so five updates 500 ms apart give one write 3
        // s after the last. An Infinite period makes the timer fire only once.
        sSettingsSaveTimer.Change(3000, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Get absolute path to the settings json file in the config folder.
    /// </summary>
    public static string GetSettingsFilePath()
    {
        return Path.Combine(new SilverRootPath().GetConfigFolderPath(), ResourceStrings.fqv(-1226102974));
    }

    /// <summary>
    /// Convert hotkey model to a human-readable string.
    /// </summary>
    public static string FormatHotkey(HotkeyBindingModel bindingModel)
    {
        if (bindingModel == null)
        {
            return string.Empty;
        }

        if (!bindingModel.Enabled)
        {
            return ResourceStrings.fqv(-1226102940);
        }

        List<string> displayParts = new List<string>();
        // Display order follows these checks, not bit value. A mask of 3 lists the bit-2 part
        // before the bit-1 part.
        if ((bindingModel.ModifiersMask & 2) != 0)
        {
            displayParts.Add(ResourceStrings.fqv(-1226098539));
        }

        if ((bindingModel.ModifiersMask & 1) != 0)
        {
            displayParts.Add(ResourceStrings.fqv(-1226098550));
        }

        if ((bindingModel.ModifiersMask & 4) != 0)
        {
            displayParts.Add(ResourceStrings.fqv(-1226098560));
        }

        if ((bindingModel.ModifiersMask & 8) != 0)
        {
            displayParts.Add(ResourceStrings.fqv(-1226098508));
        }

        string displayKey = string.Empty;

        // KeyFromVirtualKey maps the Win32 virtual-key code to a WPF Key. If anything here throws,
        // the raw numeric code is shown instead.
        try
        {
            displayKey = GetKeyDisplayName(System.Windows.Input.KeyInterop.KeyFromVirtualKey(bindingModel.VirtualKey));
        }
        catch
        {
            displayKey = bindingModel.VirtualKey.ToString();
        }

        // A blank key name is dropped, so a binding with only modifiers shows just those.
        if (!string.IsNullOrWhiteSpace(displayKey))
        {
            displayParts.Add(displayKey);
        }

        return string.Join(ResourceStrings.fqv(-1226098518), displayParts);
    }

    /// <summary>
    /// Convert WPF punctuation keys to display names; fallback to enum name for other keys.
    /// </summary>
    private static string GetKeyDisplayName(System.Windows.Input.Key key)
    {
        switch (key)
        {
            case System.Windows.Input.Key.OemTilde:
                return ResourceStrings.fqv(-1226098526);
            case System.Windows.Input.Key.OemMinus:
                return ResourceStrings.fqv(-1226157469);
            case System.Windows.Input.Key.OemPlus:
                return ResourceStrings.fqv(-1226098470);
            case System.Windows.Input.Key.OemPeriod:
                return ResourceStrings.fqv(-1226098454);
            case System.Windows.Input.Key.OemComma:
                return ResourceStrings.fqv(-1226098446);
            case System.Windows.Input.Key.OemOpenBrackets:
                return ResourceStrings.fqv(-1226153849);
            case System.Windows.Input.Key.OemCloseBrackets:
                return ResourceStrings.fqv(-1226098478);
            case System.Windows.Input.Key.OemQuestion:
                return ResourceStrings.fqv(-1226142187);
            case System.Windows.Input.Key.OemSemicolon:
                return ResourceStrings.fqv(-1226098494);
            case System.Windows.Input.Key.OemQuotes:
                return ResourceStrings.fqv(-1226098438);
            case System.Windows.Input.Key.OemPipe:
                return ResourceStrings.fqv(-1226098486);
            default:
                return key.ToString();
        }
    }

    /// <summary>
    /// Notify listeners that settings have changed, passing the distinct changed fields.
    /// </summary>
    private static void NotifyHotkeysChanged(MetadataField[] changedBindings)
    {
        EventHandler<MetadataItemsEventArgs> eventHandler = HotkeysChanged;
        if (eventHandler == null)
        {
            return;
        }

        // A null array becomes empty, and Distinct keeps first-occurrence order. The sender is
        // null because the class is static.
        MetadataField[] normalizedBindings = (changedBindings ?? new MetadataField[0]).Distinct().ToArray();
        eventHandler(null, new MetadataItemsEventArgs(normalizedBindings));
    }

    /// <summary>
    /// Load the settings from disk, saving defaults when no file exists and backfilling missing sections.
    /// </summary>
    private static BrareRiaSettingsModel LoadSettingsFromDisk()
    {
        try
        {
            string settingsFilePath = GetSettingsFilePath();
            if (!File.Exists(settingsFilePath))
            {
                // When the file is missing, defaults are written at once so the file exists on the
                // next start.
                BrareRiaSettingsModel defaultSettings = new BrareRiaSettingsModel();
                SaveSettingsToDisk(defaultSettings);
                return defaultSettings;
            }

            string json = File.ReadAllText(settingsFilePath);
            BrareRiaSettingsModel snapshot = JsonConvert.DeserializeObject<BrareRiaSettingsModel>(json);
            // Empty or literal null JSON deserializes to null. Defaults are returned without
            // writing them.
            if (snapshot == null)
            {
                return new BrareRiaSettingsModel();
            }

            // Sections absent from the file are filled in, so callers can dereference Preview,
            // Hotkeys, both bindings and Window without null checks.
            if (snapshot.Preview == null)
            {
                snapshot.Preview = new PreviewSettingsModel();
            }

            if (snapshot.Hotkeys == null)
            {
                snapshot.Hotkeys = new HotkeySettingsModel();
            }

            if (snapshot.Hotkeys.CdrPreview == null)
            {
                snapshot.Hotkeys.CdrPreview = HotkeyBindingModel.CreateDefaultCdrPreview();
            }

            if (snapshot.Hotkeys.ToolboxToggle == null)
            {
                snapshot.Hotkeys.ToolboxToggle = HotkeyBindingModel.CreateDefaultToolboxToggle();
            }

            if (snapshot.Window == null)
            {
                snapshot.Window = new WindowSettingsModel();
            }

            return snapshot;
        }
        catch
        {
            // On any read or parse error the defaults are returned and the file is left untouched
            // for the rest of the session.
            sSettingsLoadFailed = true;
            return new BrareRiaSettingsModel();
        }
    }

    /// <summary>
    /// Write the snapshot to disk, creating the directory if needed.
    /// </summary>
    private static void SaveSettingsToDisk(BrareRiaSettingsModel settingsSnapshot)
    {
        try
        {
            string settingsFilePath = GetSettingsFilePath();
            string directoryPath = Path.GetDirectoryName(settingsFilePath);
            // CreateDirectory also creates any missing parent folders.
            if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            string json = JsonConvert.SerializeObject(settingsSnapshot, Formatting.Indented);
            // This overwrites the file in place. Any error is swallowed, so callers cannot tell
            // whether the write succeeded.
            File.WriteAllText(settingsFilePath, json);
        }
        catch
        {
        }
    }
}
