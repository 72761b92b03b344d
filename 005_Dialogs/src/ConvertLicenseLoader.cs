using System.Threading.Tasks;
using DrareriaCdrConvert.Convert;

/// <summary>
/// Loads the version converter's licence state for LicenseGate: the same check a conversion runs
/// (machine id, stored ticket, its signature and times). Empty means licensed; otherwise the
/// refusal's message and the size of the stored ticket.
/// </summary>
internal sealed class ConvertLicenseLoader : IAsyncLoader
{
    public Task<ParseOutcome> LoadAsync()
    {
        return Task.Run(() =>
        {
            ConvertResult refusal = CdrConversionService.CheckLicense();
            if (refusal == null)
            {
                return new ParseOutcome { IsEmpty = true, IsValid = true };
            }

            string ticket = SharedStorage.ReadPrimaryFile();
            return new ParseOutcome { Name = refusal.Message, Size = ticket == null ? 0 : ticket.Length, IsValid = false };
        });
    }

    public Task<ParseOutcome> LoadAsync(string path)
    {
        return LoadAsync();
    }
}
