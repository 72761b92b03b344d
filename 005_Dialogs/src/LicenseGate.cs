/*
 * Asks an IAsyncLoader for a ParseOutcome and turns it into a licence verdict. The result is null
 * when the outcome exists and IsEmpty is true; otherwise it is a Refused ConvertResult of kind
 * NotLicensed. A loader exception also becomes a refusal, with the exception type name and message
 * in the detail.
 */
using DrareriaCdrConvert.Convert;
using LordaFen.Services;
using System;
using System.Threading.Tasks;

/// <summary>
/// Checks the licence state before a conversion: null means usable,
/// otherwise a refused result explains why.
/// </summary>
internal sealed class LicenseGate : ICdrLicenseGate
{
    private readonly IAsyncLoader loader;

    public LicenseGate(IAsyncLoader loader)
    {
        if (loader == null)
        {
            throw new ArgumentNullException(ResourceStrings.fqv(-1226085877));
        }
        this.loader = loader;
    }

    public async Task<ConvertResult> EnsureUsableAsync()
    {
        ParseOutcome outcome;
        try
        {
            outcome = await loader.LoadAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return Refused(ResourceStrings.fqv(-1226085680), ex.GetType().Name + ResourceStrings.fqv(-1226174468) + ex.Message);
        }
        // Only a non-null outcome with IsEmpty true passes. A null outcome is refused with fixed
        // ResourceStrings text, and any other outcome is refused with its Size and IsValid in the
        // detail.
        if (outcome != null && outcome.IsEmpty)
        {
            return null;
        }
        return Refused(
            outcome == null ? ResourceStrings.fqv(-1226085680) : outcome.Name,
            outcome == null ? ResourceStrings.fqv(-1226100593) : ResourceStrings.fqv(-1226085655) + outcome.Size.ToString() + ResourceStrings.fqv(-1226085859) + outcome.IsValid.ToString());
    }

    /// <summary>
    /// An empty message falls back to ConvertResult.DefaultMessage for NotLicensed, and the detail
    /// always gets a ResourceStrings prefix.
    /// </summary>
    private static ConvertResult Refused(string message, string detail)
    {
        return new ConvertResult
        {
            Status = ConvertStatus.Refused,
            Kind = RefusalKind.NotLicensed,
            Message = string.IsNullOrEmpty(message) ? ConvertResult.DefaultMessage(RefusalKind.NotLicensed) : message,
            Detail = ResourceStrings.fqv(-1226085888) + detail
        };
    }
}
