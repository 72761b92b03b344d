using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class Logging
{
    /// <summary>
    /// Declared in rising severity, so the numeric values order them from Debug 0 to Error 3.
    /// </summary>
    private enum LogLevel
    {
        Debug,
        Info,

        Warn,
        Error
    }
}
