/// <summary>
/// The stage a module install reports progress for.
/// </summary>
internal enum ProgressStage
{
    Downloading,
    Verifying,
    Installing,
    Completed
}
