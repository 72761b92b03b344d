using System;
using System.IO;
using Microsoft.Win32;

namespace SilverUtil.SilverPathUtil
{
	/// <summary>
	/// The suite's root folder (where the installer puts it, kept in the registry) and the fixed places below it.
	/// </summary>
	public class SilverRootPath
	{
		private const string RegistryKeyPath = @"SOFTWARE\Drareria";

		private const string RegistryValueName = "RootPath";

		/// <summary>
		/// The root from the registry, or %LOCALAPPDATA%\Drareria when the suite is not installed.
		/// </summary>
		public SilverRootPath()
			: this(GetRootPathFromRegister() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drareria"))
		{
		}

		public SilverRootPath(string rootFolderPath)
		{
			this.RootFolderPath = rootFolderPath;
		}

		public string RootFolderPath { get; }

		/// <summary>
		/// HKLM (else HKCU) SOFTWARE\Drareria, value RootPath; null when neither has it.
		/// </summary>
		public static string GetRootPathFromRegister()
		{
			foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
			{
				try
				{
					using (RegistryKey key = hive.OpenSubKey(RegistryKeyPath))
					{
						string value = key?.GetValue(RegistryValueName) as string;
						if (!string.IsNullOrWhiteSpace(value))
						{
							return value;
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return null;
		}

		/// <summary>
		/// The Temp folder under the root, created when missing.
		/// </summary>
		public static string GetSilverTempFolderPathIfNotExsistsCreate()
		{
			string path = Path.Combine(new SilverRootPath().RootFolderPath, "Temp");
			Directory.CreateDirectory(path);
			return path;
		}

		public string GetConfigFolderPath()
		{
			return Path.Combine(this.RootFolderPath, "Config");
		}

		/// <summary>
		/// Where the updater saves the main program's installer: Download\CoraSetup.exe, the folder created when missing.
		/// </summary>
		public string GetDownloadCRUpdateFilePath()
		{
			string folder = Path.Combine(this.RootFolderPath, "Download");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, "CoraSetup.exe");
		}

		/// <summary>
		/// The main program's exe in the root.
		/// </summary>
		public string GetSystemExeFilePath()
		{
			return Path.Combine(this.RootFolderPath, StaticNameManager.GetCRSystemProcessName() + ".exe");
		}
	}
}
