/*
 * Local module gate: unsupported OS, missing module, or proceed.
 */
namespace LordaFen.Services;

public enum LocalModuleGate
{
    OsUnsupported,
    ModuleMissing,
    Proceed
}
