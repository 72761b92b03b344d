/*
 * A static wrapper over the shared settings store's preview section: it reads that section, writes
 * clamped or combined values into it, and can notify callbacks registered through the add and
 * remove methods after a write.
 */
using BrareRia.Common.Models;

internal sealed class PreviewSettingsStore
{
    private static PreviewSettingsModel previewSettings;
    private static ResultHandler previewSettingsChangedProvider;

    public static PreviewSettingsModel GetPreview()
    {
        // When the stored section is null, a fresh default model is returned and cached here but
        // not written back to the store.
        previewSettings = SettingsStore.GetSettings().Preview ?? new PreviewSettingsModel();
        return previewSettings;
    }

    public static void SetZoomLevel(int interval, bool notifyChanged)
    {
        // Clamps to the range 4 to 24, so 30 becomes 24 and 2 becomes 4.
        interval = interval < 4 ? 4 :
                   interval > 24 ? 24 : interval;
        SettingsStore.UpdateSettings(c => c.Preview.ColumnCount = interval, new MetadataField[1]);
        if (notifyChanged && previewSettingsChangedProvider != null)
        {
            previewSettingsChangedProvider(null, new PreviewSettingsEventArgs(SettingsStore.GetSettings().Preview));
        }
    }

    public static void SetPageOffset(double width, double height)
    {
        SettingsStore.UpdateSettings(c => { c.Preview.MultiPreviewWindowWidth = width; c.Preview.MultiPreviewWindowHeight = height; }, new MetadataField[1]);
    }

    public static void SetPageScale(double width, double height)
    {
        // Width fills the left and right sides and height fills the top and bottom.
        SettingsStore.UpdateSettings(c => c.Preview.ShowCropMargin = new System.Windows.Thickness(width, height, width, height), new MetadataField[1]);
    }

    public static void SetPreview(PreviewSettingsModel value, bool notifyChanged)
    {
        SettingsStore.UpdateSettings(c => c.Preview = value, new MetadataField[1]);
        if (notifyChanged)
        {
            // A null value falls back to the section re-read from the store.
            previewSettingsChangedProvider?.Invoke(null, new PreviewSettingsEventArgs(value ?? SettingsStore.GetSettings().Preview));
        }
    }

    public static void AddPreviewChangedHandler(ResultHandler handle)
    {
        previewSettingsChangedProvider = (ResultHandler)System.Delegate.Combine(previewSettingsChangedProvider, handle);
    }

    public static void RemovePreviewChangedHandler(ResultHandler handle)
    {
        // Removing the last handler leaves null, which the notify checks skip.
        previewSettingsChangedProvider = (ResultHandler)System.Delegate.Remove(previewSettingsChangedProvider, handle);
    }
}
