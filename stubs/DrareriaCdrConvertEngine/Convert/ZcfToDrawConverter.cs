// Stand-in for the CDR file-version converter engine (the maker's native rewriter of CorelDRAW
// files from one format version to another), which cannot be had. It checks its input, reports
// progress and honours cancellation like the engine, then refuses: no file is written.
using System;
using System.IO;
using System.Threading;

namespace DrareriaCdrConvert.Convert
{
    public static class ZcfToDrawConverter
    {
        /// <summary>
        /// Converts sourcePath to the format of CorelDRAW major version targetVersion, written to
        /// targetPath. This stand-in refuses every readable file with RefusalKind.Unexpected.
        /// </summary>
        public static ConvertResult TryConvert(string sourcePath, string targetPath, int targetVersion,
            IProgress<ConvertProgress> progress, CancellationToken cancellationToken,
            Action<string> log, string workDirectory)
        {
            Report(progress, ConvertPhase.Starting, 0);
            if (cancellationToken.IsCancellationRequested)
            {
                return Refuse(RefusalKind.Cancelled, "cancelled before start");
            }
            Report(progress, ConvertPhase.Reading, 0);
            try
            {
                using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] head = new byte[4];
                    if (source.Read(head, 0, 4) < 4 || !(head[0] == 'P' && head[1] == 'K' || head[0] == 'R' && head[1] == 'I'))
                    {
                        return Refuse(RefusalKind.CorruptSource, "not a CorelDRAW file: " + sourcePath);
                    }
                }
            }
            catch (IOException ex)
            {
                return Refuse(RefusalKind.CorruptSource, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Refuse(RefusalKind.CorruptSource, ex.Message);
            }
            Report(progress, ConvertPhase.Reading, 100);
            if (cancellationToken.IsCancellationRequested)
            {
                return Refuse(RefusalKind.Cancelled, "cancelled while reading");
            }
            if (log != null)
            {
                log("conversion engine not present; " + sourcePath + " not converted to version " + targetVersion);
            }
            return Refuse(RefusalKind.Unexpected, "conversion engine not present");
        }

        private static void Report(IProgress<ConvertProgress> progress, ConvertPhase phase, int percent)
        {
            if (progress != null)
            {
                progress.Report(new ConvertProgress(phase, percent));
            }
        }

        private static ConvertResult Refuse(RefusalKind kind, string detail)
        {
            return new ConvertResult
            {
                Status = ConvertStatus.Refused,
                Kind = kind,
                Message = ConvertResult.DefaultMessage(kind),
                Detail = detail
            };
        }
    }
}
