using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SilverUtil.Configuration;
using SilverUtil.Logging;

namespace SilverUtil.SilverPathUtil
{
    /// <summary>
    /// Runs the HD preview module (Modules\CdrFilePreview\CdrFilePreview.exe under the root), which
    /// renders a .cdr file as SVG and an SVG as a compressed raster image. Each request names its
    /// input, its output and a signature: the hex HMAC-SHA256 of the input path under HmacKey. A
    /// missing module, a failed run or a missing output all give null.
    /// </summary>
    public static class ExternalToolHelper
    {
        /// <summary>The key the suite signs its requests to its external tools with.</summary>
        public static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("Drareria.ExternalTool.Request.v1");

        private const int TimeoutMs = 180000;

        public static string ToolPath
        {
            get
            {
                return Path.Combine(new SilverRootPath().RootFolderPath, DrareriaEnvironment.MODULES_DIR, "CdrFilePreview", "CdrFilePreview.exe");
            }
        }

        public static bool ToolExists()
        {
            return File.Exists(ToolPath);
        }

        /// <summary>
        /// The SVG of a .cdr file, rendered once per file content (path, size and write time) into
        /// outputDirectory, or the client temp folder when that is null.
        /// </summary>
        public static string ConvertFileCached(string cdrPath, string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(cdrPath) || !File.Exists(cdrPath) || !ToolExists())
            {
                return null;
            }
            FileInfo source = new FileInfo(cdrPath);
            string folder = outputDirectory ?? Path.Combine(Path.GetTempPath(), DrareriaEnvironment.CLIENT_TEMP_DIR, "preview");
            Directory.CreateDirectory(folder);
            string key = source.FullName.ToLowerInvariant() + "|" + source.Length + "|" + source.LastWriteTimeUtc.Ticks;
            string svgPath;
            using (SHA256 sha = SHA256.Create())
            {
                svgPath = Path.Combine(folder, Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Substring(0, 32) + ".svg");
            }
            if (File.Exists(svgPath))
            {
                return svgPath;
            }
            return Run("--svg", source.FullName, svgPath, null) ? svgPath : null;
        }

        /// <summary>
        /// A raster copy of an SVG beside it (same name, .webp), its longer side at most
        /// maxPixels, with embedded images compressed.
        /// </summary>
        public static string ConvertWithCompressedImages(string svgPath, int maxPixels)
        {
            if (string.IsNullOrWhiteSpace(svgPath) || !File.Exists(svgPath) || !ToolExists())
            {
                return null;
            }
            string imagePath = Path.ChangeExtension(svgPath, ".webp");
            return Run("--raster", svgPath, imagePath, maxPixels.ToString()) ? imagePath : null;
        }

        private static bool Run(string mode, string input, string output, string extra)
        {
            string signature;
            using (HMACSHA256 hmac = new HMACSHA256(HmacKey))
            {
                signature = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
            string arguments = string.Format("{0} \"{1}\" \"{2}\" {3}{4}", mode, input, output, signature, extra == null ? string.Empty : " " + extra);
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = ToolPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(ToolPath)
                };
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return false;
                    }
                    if (!process.WaitForExit(TimeoutMs))
                    {
                        try { process.Kill(); } catch { }
                        LocalLogger.Warn("ExternalToolHelper", mode + " timed out: " + input);
                        return false;
                    }
                    if (process.ExitCode != 0)
                    {
                        LocalLogger.Warn("ExternalToolHelper", mode + " exit " + process.ExitCode + ": " + input);
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ExternalToolHelper", mode + " failed: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
            return File.Exists(output);
        }

        /// <summary>Lower-case hex, as PathUtil.GetFileMd5 writes a hash.</summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
