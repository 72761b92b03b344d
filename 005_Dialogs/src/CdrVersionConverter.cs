/*
 * Implements the converter interface by forwarding each call to one shared service instance,
 * always adding CdrVersion2.FileCreateV1 as an argument.
 */
using System;
using System.Threading;
using DrareriaCdrConvert.Convert;
using LordaFen.Services;

internal sealed class CdrVersionConverter : ICdrVersionConverter
{
    private readonly CdrConversionService _memSvc = new CdrConversionService();
    /// <summary>
    /// Progress and cancellation are optional and pass through unchanged.
    /// </summary>
    public ConvertResult Convert(string sourcePath, string tempPath, int version, IProgress<ConvertProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        => _memSvc.ConvertFile(sourcePath, tempPath, version, CdrVersion2.FileCreateV1, progress, cancellationToken);
}
