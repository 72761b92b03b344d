/*
 * Converts one source file to a target path, but only after a chain of guards passes. The paths
 * must be non-empty and must not resolve to the same file, and an existing target is handled by
 * the chosen policy. The license check must then pass, and a single-instance lock must be
 * acquired. Each failed guard returns a refused ConvertResult built by Refuse. The license check
 * gives null for permission, and otherwise its own refusal passes straight back to the caller. The
 * default check validates a stored token against this machine and the current UTC time, and it
 * records a new last-seen timestamp only when validation succeeds.
 */
using System;
using System.IO;
using System.Threading;
using DrareriaCdrConvert.Convert;

public sealed class CdrConversionService
{
    /// <summary>
    /// Returns null to allow conversion or a refused result to stop it. The public constructor
    /// supplies CheckLicense, and the internal one accepts any other check.
    /// </summary>
    private readonly Func<ConvertResult> licenseCheck;

    public CdrConversionService() : this(CheckLicense)
    {
    }

    internal CdrConversionService(Func<ConvertResult> licenseCheck)
    {
        if (licenseCheck == null)
            throw new ArgumentNullException(ResourceStrings.fqv(-1226110099));
        this.licenseCheck = licenseCheck;
    }

    /// <summary>
    /// Passed as the wait time to SingleInstanceLock.TryAcquire in ConvertFile, where failing to
    /// get the lock is refused as Busy.
    /// </summary>
    public static readonly TimeSpan LockTimeout = TimeSpan.Zero;

    internal static ConvertResult CheckLicense()
    {
        string machineInfo;
        // An empty machine id refuses at once, before the stored token or timestamp is read.
        if (string.IsNullOrEmpty(MachineFingerprint.GetMachineId(out machineInfo)))
        {
            SilverUtil.Logging.LocalLogger.Warn(ResourceStrings.fqv(-1226110110), ResourceStrings.fqv(-1226109807) + machineInfo, string.Empty, 0);
            return Refuse(RefusalKind.NotLicensed, ResourceStrings.fqv(-1226109786) + machineInfo);
        }

        string token = SharedStorage.ReadPrimaryFile();
        DateTime now = DateTime.UtcNow;
        DateTime lastSeen = SharedStorage.ReadTimestamp();
        string reason;
        // The previous successful check's time is passed as lastSeen. Any nonzero status is a
        // refusal, and reason carries the verifier's text into both the log line and the result.
        var status = TokenVerifier.Default.ValidateToken(token, MachineFingerprint.MatchesMachine, now, lastSeen, out reason);
        if (status != 0)
        {
            SilverUtil.Logging.LocalLogger.Info(ResourceStrings.fqv(-1226110110), ResourceStrings.fqv(-1226109745) + reason, string.Empty, 0);
            return Refuse(RefusalKind.NotLicensed, reason);
        }

        // Written only after a successful check, so the next call's lastSeen is this call's now.
        SharedStorage.WriteTimestamp(now);
        return null;
    }

    public ConvertResult ConvertFile(string sourcePath, string targetPath, int version, CdrVersion2 existingFilePolicy, IProgress<ConvertProgress> progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath))
            return Refuse(RefusalKind.CorruptSource, ResourceStrings.fqv(-1226109704));

        // Comparing full paths ignoring case catches relative and absolute spellings of the same
        // file, so a file is never converted onto itself.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            return Refuse(RefusalKind.Unexpected, ResourceStrings.fqv(-1226109719));

        // Resolved before the license check, so a skipped target returns without touching the
        // token or timestamp.
        string resolvedTarget = ResolveTargetPath(targetPath, existingFilePolicy);
        if (resolvedTarget == null)
            return Refuse(RefusalKind.Skipped, ResourceStrings.fqv(-1226109904));

        ConvertResult licenseResult = licenseCheck();
        if (licenseResult != null)
            return licenseResult;

        SingleInstanceLock instanceLock;
        if (!SingleInstanceLock.TryAcquire(LockTimeout, out instanceLock))
            return Refuse(RefusalKind.Busy, ResourceStrings.fqv(-1226109873));

        // Disposing the lock releases it when the converter returns or throws.
        using (instanceLock)
        {
            return ZcfToDrawConverter.TryConvert(sourcePath, resolvedTarget, version, progress, cancellationToken, null, null);
        }
    }

    private static string ResolveTargetPath(string targetPath, CdrVersion2 existingFilePolicy)
    {
        // A missing target is used as given, whatever the policy.
        if (!File.Exists(targetPath))
            return targetPath;

        switch (existingFilePolicy)
        {
            case CdrVersion2.Overwrite:
                return targetPath;
            case CdrVersion2.Skip:
                return null;
            // Any other policy picks the first free numbered name, trying indices 1 to 9999 in a
            // formatted name built from base name, index and extension. If all are taken, null
            // makes ConvertFile refuse as Skipped.
            default:
                string directory = Path.GetDirectoryName(targetPath);
                string baseName = Path.GetFileNameWithoutExtension(targetPath);
                string extension = Path.GetExtension(targetPath);
                for (int index = 1; index < 10000; index++)
                {
                    string candidate = Path.Combine(directory, string.Format(ResourceStrings.fqv(-1226109844), baseName, index, extension));
                    if (!File.Exists(candidate))
                        return candidate;
                }
                return null;
        }
    }

    private static ConvertResult Refuse(RefusalKind kind, string detail)
    {
        // Message comes from the kind's default text, while Detail keeps the specific cause behind
        // a fixed prefix.
        return new ConvertResult
        {
            Status = ConvertStatus.Refused,
            Kind = kind,
            Message = ConvertResult.DefaultMessage(kind),
            Detail = ResourceStrings.fqv(-1226109542) + detail
        };
    }
}
