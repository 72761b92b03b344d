/// <summary>
/// A section of the settings that an update changed.
/// </summary>
internal enum MetadataField
{
    Preview,
    Hotkeys
}
