/*
 * Event arguments holding a PreviewSettingsModel, set by the constructor and replaceable later
 * through SetSettings; a null value is stored as given.
 */
using BrareRia.Common.Models;
using System;

/// <summary>
/// Carries the updated PreviewSettingsModel.
/// </summary>
internal sealed class PreviewSettingsEventArgs : EventArgs
{
    private PreviewSettingsModel _settings;

    public PreviewSettingsEventArgs(PreviewSettingsModel settings)
    {
        SetSettings(settings);
    }

    public PreviewSettingsModel GetSettings()
    {
        return _settings;
    }

    public void SetSettings(PreviewSettingsModel value)
    {
        _settings = value;
    }
}
