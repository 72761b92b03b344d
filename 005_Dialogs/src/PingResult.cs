/// <summary>
/// What to do next: nothing more (Idle), ask the user (Prompt), go ahead without asking (Silent),
/// leave it for now (Skip), or log a warning (Warn). Skip and Idle are one value, as are Silent and
/// Warn: ProcessRegistry reads UpdatePrompter's answer for a pending start under the second names
/// (exited or registered: Idle, dropped; unregistered after 60 s and not yet warned: Warn; else
/// Prompt, waited for).
/// </summary>
internal enum PingResult
{
    Idle,
    Prompt,
    Silent,
    Skip = Idle,
    Warn = Silent
}
