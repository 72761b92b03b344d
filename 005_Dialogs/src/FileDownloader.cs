using System;
using System.IO;
using System.Net;
using System.Windows;
using Microsoft.Win32;

/// <summary>
/// Saves a file the user picks a place for: a local path is copied, an http(s) address downloaded.
/// </summary>
internal static class FileDownloader
{
    /// <summary>
    /// Asks where to save, then saves; a cancelled choice does nothing and a failure is shown.
    /// </summary>
    public static void Download(Window owner, string source, string fileName)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        SaveFileDialog dialog = new SaveFileDialog
        {
            FileName = string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(source) : fileName
        };
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        try
        {
            if (Uri.TryCreate(source, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(uri, dialog.FileName);
                }
            }
            else
            {
                File.Copy(source, dialog.FileName, true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }
}
