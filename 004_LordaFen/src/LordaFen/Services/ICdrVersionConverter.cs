/*
 * Converts src to dst at a target version, with optional progress reporting and cancellation.
 */
using System;
using System.Threading;
using DrareriaCdrConvert.Convert;

namespace LordaFen.Services;

public interface ICdrVersionConverter
{
    ConvertResult Convert(string src, string dst, int targetVersion, IProgress<ConvertProgress> progress = null, CancellationToken ct = default);
}
