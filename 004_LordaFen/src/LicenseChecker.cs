/*
 * Decides whether a conversion may start by asking the license gate reached through
 * AttachBridge.Services. Refusals are returned as a value, not thrown: a missing gate or any
 * exception from the gate becomes a Refused ConvertResult with kind NotLicensed and a message. An
 * exception is also logged as a warning.
 */
using System;
using System.Threading.Tasks;
using DrareriaCdrConvert.Convert;
using LordaFen;
using LordaFen.Common;
using LordaFen.Services;
using SilverUtil.Logging;

/// <summary>
/// 转换前的授权检查
/// </summary>
internal static class LicenseChecker
{
    public static async Task<ConvertResult> CheckLicenseAsync()
    {
        ICdrLicenseGate gate = AttachBridge.Services?.LicenseGate;
        if (gate == null)
        {
            return Refused(StringTable.Get(-533140996));
        }

        try
        {
            // ConfigureAwait(false) lets the rest of the method run on a pool thread, so callers
            // must not assume they are back on the UI thread.
            return await gate.EnsureUsableAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LocalLogger.Warn(StringTable.Get(-533149197), StringTable.Get(-533141029) + ex.Message, string.Empty, 0);
            return Refused(StringTable.Get(-533141044));
        }
    }

    /// <summary>
    /// Every refusal built here has the same status and kind; only the message differs.
    /// </summary>
    private static ConvertResult Refused(string message)
    {
        return new ConvertResult
        {
            Status = ConvertStatus.Refused,
            Kind = RefusalKind.NotLicensed,
            Message = message,
        };
    }
}
