/*
 * Scans the temp folder, the WebView2 data of each profile under the roaming AppData "0420"
 * folder, and the per-user ClickOnce URL association keys for leftover files and registry values.
 * It shows a report and deletes them once the user confirms. Scanning and deleting run on
 * thread-pool tasks, and each worker returns to the UI thread through Dispatcher.Invoke only after
 * it has finished with the shared lists and counters. _state goes from Scanning to Ready, or
 * straight to Done when nothing was found, and then from Cleaning to Done; ActionButton_Click
 * reads it to decide whether the button deletes or closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Dialogs
{
    public sealed partial class CacheCleanerWindow : Window
    {
        /// <summary>
        /// ActionButton_Click acts only in Ready and Done, and SetState sets texts only for
        /// Scanning and Ready.
        /// </summary>
        private enum CleanupState { Scanning, Ready, Cleaning, Done }
        private CleanupState _state;

        /// <summary>
        /// ScanWorker fills these lists on a background thread, and the UI thread reads them only
        /// after Dispatcher.Invoke, so no locking is used.
        /// </summary>
        private readonly List<string> _webViewFiles = new List<string>();
        private readonly List<string> _tempFiles = new List<string>();
        /// <summary>
        /// Each entry is "HKCU:" followed by a path relative to the ClickOnce URLAssociations key,
        /// e.g. "HKCU:abc\0420"; CleanupWorker strips the five-character prefix.
        /// </summary>
        private readonly List<string> _registryEntries = new List<string>();
        /// <summary>
        /// CleanupWorker counts these and ShowCompletion shows them; nothing here resets them.
        /// </summary>
        private int _deletedFiles, _deletedRegistry;

        public CacheCleanerWindow()
        {
            InitializeComponent();
            // The scan starts on Loaded, so the named controls already exist when StartScan sets
            // them.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            StartScan();
        }

        // Collect all related data in background thread
        private void StartScan()
        {
            SetState(CleanupState.Scanning);
            // Both buttons stay disabled until ShowScanResult enables them on the UI thread.
            ActionButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            Task.Run(new Action(ScanWorker));
        }

        private void ScanWorker()
        {
            // Files are scanned before the registry, and each scan catches its own exceptions, so
            // a failure in one does not stop the other.
            ScanFiles();
            ScanRegistry();
            // Invoke blocks this worker until the result has been shown on the UI thread.
            Dispatcher.Invoke(new Action(ShowScanResult));
        }

        // Scan filesystem paths
        private void ScanFiles()
        {
            string tempPath = Path.GetTempPath();
            // One try covers the whole temp search, so an exception from any GetFiles call skips
            // the remaining patterns and the "0420" subfolder.
            try
            {
                if (Directory.Exists(tempPath))
                {
                    // Only the top level of the temp folder is searched here; the JSON filter
                    // matches "session" anywhere in the full path, in any case, e.g.
                    // "MySession.json" is kept and "config.json" is not.
                    _tempFiles.AddRange(Directory.GetFiles(tempPath, "*.db"));
                    _tempFiles.AddRange(Directory.GetFiles(tempPath, "*.sqlite"));
                    _tempFiles.AddRange(Directory.GetFiles(tempPath, "*.json")
                        .Where(f => f.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0));
                }

                // A "0420" folder under temp is taken whole, nested subfolders included.
                string sessionDir = Path.Combine(tempPath, "0420");
                if (Directory.Exists(sessionDir))
                    _tempFiles.AddRange(Directory.GetFiles(sessionDir, "*", SearchOption.AllDirectories));
            }
            catch { }

            // WebView2 data in roaming AppData
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string appDir = Path.Combine(appData, "0420");
                if (Directory.Exists(appDir))
                {
                    // Each subfolder is treated as a profile; only files directly inside its
                    // WebView2\EBWebView folder are listed, not deeper ones.
                    var dirs = Directory.GetDirectories(appDir);
                    foreach (var dir in dirs)
                    {
                        // WebView2/<profile>/EBWebView files
                        string webviewPath = Path.Combine(dir, "WebView2", "EBWebView");
                        if (Directory.Exists(webviewPath))
                            _webViewFiles.AddRange(Directory.GetFiles(webviewPath, "*"));
                    }
                }
            }
            catch { }
        }

        // Scan registry
        private void ScanRegistry()
        {
            try
            {
                // The key is opened read-only here; CleanupWorker reopens it writable.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\ClickOnce\URLAssociations"))
                {
                    if (key == null) return;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        // Looks for a "0420" child under each association subkey, e.g. subkey
                        // "abc" gives "abc\0420".
                        string regPath = subKeyName + @"\0420";
                        using (var subKey = key.OpenSubKey(regPath))
                        {
                            if (subKey == null) continue;
                            var displayName = subKey.GetValue("DisplayName") as string;
                            // Only children with a non-empty DisplayName string are recorded.
                            if (!string.IsNullOrEmpty(displayName))
                                _registryEntries.Add("HKCU:" + regPath);
                        }
                    }
                }
            }
            catch { }
        }

        // Update UI with file list
        private void ShowReport()
        {
            var allFiles = new List<string>();
            // WebView files are listed before temp files, the same order CleanupWorker deletes
            // them in.
            allFiles.AddRange(_webViewFiles);
            allFiles.AddRange(_tempFiles);

            // Bytes are divided by 1,048,576, e.g. 3,145,728 bytes shows as 3.00 MB; each FileInfo
            // reads the file length at the time of the report.
            double totalMB = allFiles.Sum(f => new FileInfo(f).Length) / (1024.0 * 1024.0);
            var sb = new List<string>();
            sb.Add(string.Format("{0} files, {1:F2} MB total:", allFiles.Count, totalMB));

            // At most 100 paths are listed; with 250 files, the last line reads "... and 150 more
            // files".
            foreach (var f in allFiles.Take(100))
            {
                sb.Add("  - " + f);
            }
            if (allFiles.Count > 100)
                sb.Add(string.Format("  ... and {0} more files", allFiles.Count - 100));

            // Registry entries are listed in full, with no cap, after a blank line.
            if (_registryEntries.Count > 0)
            {
                sb.Add("");
                sb.Add(string.Format("Registry entries ({0}):", _registryEntries.Count));
                foreach (var r in _registryEntries)
                    sb.Add("  - " + r);
            }

            ReportBox.Text = string.Join("\n", sb);
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Scanning and Cleaning do nothing; the button is disabled in those states.
            switch (_state)
            {
                case CleanupState.Ready:
                    ExecuteCleanup();
                    break;
                case CleanupState.Done:
                    Close();
                    break;
            }
        }

        private void ExecuteCleanup()
        {
            SetState(CleanupState.Cleaning);
            ActionButton.IsEnabled = false;
            // The close button is also collapsed below, and nothing here shows it again, so after
            // cleanup only the action button closes the window.
            CloseButton.IsEnabled = false;

            // Show cleaning message
            CloseButton.Visibility = Visibility.Collapsed;
            HeadlineText.Text = "Deleting files...";
            DetailText.Text = "This will take a few seconds.";

            // Run cleanup in background
            Task.Run(new Action(CleanupWorker));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Records the state; for Scanning and Ready it also sets the headline and detail, while
        /// Cleaning and Done leave the texts to their callers.
        /// </summary>
        private void SetState(CleanupState state)
        {
            _state = state;
            switch (state)
            {
                case CleanupState.Scanning:
                    HeadlineText.Text = "Found in Windows cache and registry:";
                    DetailText.Text = "This will reset all login state. You'll need to log in again after restarting 0420.";
                    break;
                case CleanupState.Ready:
                    HeadlineText.Text = "Cleaning up...";
                    // Recomputes count and size from the lists, e.g. 40 files totalling 2,097,152
                    // bytes with 3 registry entries gives "Removing 40 files (2.00 MB) (including
                    // 3 registry entries)".
                    int totalItems = _webViewFiles.Count + _tempFiles.Count;
                    double sizeMB = (_webViewFiles.Sum(f => new FileInfo(f).Length) + _tempFiles.Sum(f => new FileInfo(f).Length)) / (1024.0 * 1024.0);
                    DetailText.Text = string.Format("Removing {0} files ({1:F2} MB)", totalItems, sizeMB)
                        + (_registryEntries.Count > 0 ? string.Format(" (including {0} registry entries)", _registryEntries.Count) : string.Empty);
                    break;
            }
        }

        private void ShowScanResult()
        {
            // When nothing is found, Ready is skipped and the state goes straight to Done, so the
            // action button only closes the window.
            if (_webViewFiles.Count + _tempFiles.Count + _registryEntries.Count == 0)
            {
                SetState(CleanupState.Done);
                HeadlineText.Text = "Already clean!";
                DetailText.Text = "No system cache or registry entries for 0420 found. Nothing to clear.";
                ReportBox.Text = string.Empty;
                ActionButton.Content = "Close";
                ActionButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0));
                ActionButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
                ActionButton.IsEnabled = true;
                CloseButton.Visibility = Visibility.Collapsed;
                return;
            }

            SetState(CleanupState.Ready);
            // SetState(Ready) and ShowReport each sum the file sizes on their own, from the same
            // lists.
            ShowReport();
            ActionButton.Content = "OK, Delete Everything";
            ActionButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xEB, 0xEE));
            ActionButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
            ActionButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
        }

        private void CleanupWorker()
        {
            // Delete files
            var paths = new List<string>();
            paths.AddRange(_webViewFiles);
            paths.AddRange(_tempFiles);
            foreach (var path in paths)
            {
                // Each deletion has its own try, so a file that can't be deleted is skipped and
                // not counted, and the loop goes on.
                try
                {
                    File.Delete(path);
                    _deletedFiles++;
                }
                catch { }   // ignore locked files
            }

            // Remove registry entries
            foreach (var entry in _registryEntries)
            {
                try
                {
                    // Entries built by ScanRegistry have "\0420" after a subkey name, so they pass
                    // this check.
                    if (entry.IndexOf(@"\0420") > 0)
                    {
                        // Substring(5) drops "HKCU:", e.g. "HKCU:abc\0420" becomes "abc\0420",
                        // relative to URLAssociations.
                        string subKey = entry.Substring(5);
                        // If either key is missing, the null-conditional calls do nothing.
                        using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\ClickOnce\URLAssociations", true))
                        using (var key = root?.OpenSubKey(subKey, true))
                        {
                            // Only the DisplayName value is removed, not the key; false means a
                            // missing value raises no error. The counter goes up whenever no
                            // exception occurs, even if the key was not found.
                            key?.DeleteValue("DisplayName", false);
                            _deletedRegistry++;
                        }
                    }
                }
                catch { }
            }

            Dispatcher.Invoke(new Action(ShowCompletion));
        }

        private void ShowCompletion()
        {
            // The action button is now in Done state, so clicking it closes the window.
            SetState(CleanupState.Done);
            HeadlineText.Text = "Success!";
            DetailText.Text = string.Format("Deleted {0} files and removed {1} registry entries. You can now close this window and log in again.", _deletedFiles, _deletedRegistry);
            ReportBox.Text = string.Empty;
            ActionButton.Content = "Close";
            ActionButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0));
            ActionButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            ActionButton.IsEnabled = true;
        }
    }
}
