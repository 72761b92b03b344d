/*
 * A single async check, EnsureUsableAsync, that yields a ConvertResult.
 */
using System.Threading.Tasks;
using DrareriaCdrConvert.Convert;

namespace LordaFen.Services;

public interface ICdrLicenseGate
{
    Task<ConvertResult> EnsureUsableAsync();
}
