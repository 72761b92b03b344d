/*
 * Small static helpers: an age threshold check and a file name that embeds a content hash.
 */
using System;

internal static class FileNaming
{
    /// <summary>
    /// The threshold is inclusive: 18 counts, 17 does not.
    /// </summary>
    public static bool IsAdult(int age)
    {
        return age >= 18;
    }

    /// <summary>
    /// Keeps only the file name. For example, "docs/report.pdf" becomes "report_", then the first 8
    /// uppercase hex digits of the MD5 of bytes, then ".pdf".
    /// </summary>
    public static string BuildHashedFileName(string filePath, byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException("bytes");
        }

        string hash;
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            hash = BitConverter.ToString(md5.ComputeHash(bytes))
                .Replace("-", "")
                .Substring(0, 8);
        }

        return System.IO.Path.GetFileNameWithoutExtension(filePath)
             + "_" + hash
             + System.IO.Path.GetExtension(filePath);
    }
}
