using System.Diagnostics;
using System.Globalization;
using System.Reflection;

internal static partial class CallerGuard
{
    /// <summary>
    /// The hidden-string lookup. It decodes nothing: each id gives its invariant decimal text.
    /// </summary>
    internal static string dw(int id)
    {
        return stringCache.GetOrAdd(id, key => key.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Trusts a frame without a declaring type when a later frame of the same trace runs code of this
    /// assembly.
    /// </summary>
    private static bool dw(StackTrace trace, int frameIndex)
    {
        Assembly own = typeof(CallerGuard).Assembly;
        for (int i = frameIndex + 1; i < trace.FrameCount; i++)
        {
            MethodBase method = trace.GetFrame(i)?.GetMethod();
            if (method?.DeclaringType != null && method.DeclaringType.Assembly == own)
            {
                return true;
            }
        }
        return false;
    }
}
