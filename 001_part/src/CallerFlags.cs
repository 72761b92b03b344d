using System;

/// <summary>
/// How CallerGuard's static constructor judged the frame that first touched it.
/// </summary>
[Flags]
internal enum CallerFlags
{
    Reflection = 1,
    Trusted = 2,
    Unresolved = 4
}
