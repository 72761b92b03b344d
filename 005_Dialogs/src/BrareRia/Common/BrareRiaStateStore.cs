using System;
using System.IO;
using Newtonsoft.Json;
using SilverUtil.SilverPathUtil;

namespace BrareRia.Common
{
    /// <summary>
    /// The program's state across sessions (BrareRiaStateModel), kept in the config folder as
    /// BrareRiaState.json. Load hands out the one shared copy; Update changes it and saves at once.
    /// </summary>
    internal static class BrareRiaStateStore
    {
        private static readonly object SyncRoot = new object();
        private static BrareRiaStateModel state;

        public static BrareRiaStateModel Load()
        {
            lock (SyncRoot)
            {
                if (state == null)
                {
                    state = ReadFromDisk();
                }

                return state;
            }
        }

        /// <summary>
        /// Reads the file again, so changes another process saved are seen.
        /// </summary>
        public static void Refresh()
        {
            lock (SyncRoot)
            {
                state = ReadFromDisk();
            }
        }

        public static void Update(Action<BrareRiaStateModel> applyChanges)
        {
            lock (SyncRoot)
            {
                BrareRiaStateModel current = Load();
                applyChanges(current);
                try
                {
                    string path = GetStateFilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JsonConvert.SerializeObject(current, Formatting.Indented));
                }
                catch
                {
                    // The state stays changed in memory; the next update tries to save again.
                }
            }
        }

        private static string GetStateFilePath()
        {
            return Path.Combine(new SilverRootPath().GetConfigFolderPath(), "BrareRiaState.json");
        }

        /// <summary>
        /// A missing or unreadable file gives a fresh state; a section missing from the file is
        /// filled with its defaults.
        /// </summary>
        private static BrareRiaStateModel ReadFromDisk()
        {
            try
            {
                string path = GetStateFilePath();
                if (File.Exists(path))
                {
                    BrareRiaStateModel read = JsonConvert.DeserializeObject<BrareRiaStateModel>(File.ReadAllText(path));
                    if (read != null)
                    {
                        read.WebView2 = read.WebView2 ?? new WebView2StateModel();
                        return read;
                    }
                }
            }
            catch
            {
            }

            return new BrareRiaStateModel();
        }
    }
}
