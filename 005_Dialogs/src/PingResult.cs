/// <summary>
/// What to do next: nothing more (Idle), ask the user (Prompt), go ahead without asking (Silent),
/// leave it for now (Skip), or log a warning (Warn).
/// </summary>
internal enum PingResult
{
    Idle,
    Prompt,
    Silent,
    Skip,
    Warn
}
