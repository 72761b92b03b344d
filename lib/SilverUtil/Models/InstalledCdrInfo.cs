using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SilverUtil.Exceptions;
using SilverUtil.SilverPathUtil;

namespace SilverUtil.Models
{
	/// <summary>
	/// One CorelDRAW install, as registered under HKLM\SOFTWARE\Corel\CorelDRAW\&lt;major&gt;.0 (value Destination),
	/// and where its .cpg plug-in goes.
	/// </summary>
	public class InstalledCdrInfo
	{
		private readonly string rootPath;

		internal InstalledCdrInfo(int cdrVersionMajor, string rootPath, bool bit64)
		{
			this.rootPath = rootPath.TrimEnd('\\', '/');
			this.CdrVersionMajor = cdrVersionMajor;
			this.Bit64 = bit64;
			this.CdrName = Path.GetFileName(this.rootPath);
			this.CorelDRWExePath = Path.Combine(this.rootPath, bit64 ? "Programs64" : "Programs", "CorelDRW.exe");
		}

		/// <summary>
		/// The installed CorelDRAW of that name (see CdrName).
		/// </summary>
		public InstalledCdrInfo(string cdrName)
		{
			InstalledCdrInfo found = GetAllInstalledInfo().FirstOrDefault(info => info.CdrName == cdrName);
			if (found == null)
			{
				throw new SilverEnvException("CorelDRAW not installed: " + cdrName);
			}
			this.rootPath = found.rootPath;
			this.CdrVersionMajor = found.CdrVersionMajor;
			this.Bit64 = found.Bit64;
			this.CdrName = found.CdrName;
			this.CorelDRWExePath = found.CorelDRWExePath;
		}

		/// <summary>
		/// The install folder's name, e.g. "CorelDRAW Graphics Suite 2019".
		/// </summary>
		public string CdrName { get; }

		/// <summary>
		/// 21 for CorelDRAW 2019, 22 for 2020, ...
		/// </summary>
		public int CdrVersionMajor { get; }

		public bool Bit64 { get; }

		public string CorelDRWExePath { get; }

		public string GetCorelDRWRootPath()
		{
			return this.rootPath;
		}

		/// <summary>
		/// Draw\Plugins64 (or Draw\Plugins for a 32-bit install) under the install folder.
		/// </summary>
		public string GetCpgPluginFolderPath()
		{
			return Path.Combine(this.rootPath, "Draw", this.Bit64 ? "Plugins64" : "Plugins");
		}

		public string GetCpgFilePath()
		{
			return Path.Combine(this.GetCpgPluginFolderPath(), CpgLayout.CpgFileName);
		}

		/// <summary>
		/// Every registered CorelDRAW whose CorelDRW.exe is present, the 64-bit registry view first.
		/// </summary>
		public static List<InstalledCdrInfo> GetAllInstalledInfo()
		{
			List<InstalledCdrInfo> result = new List<InstalledCdrInfo>();
			RegistryView[] views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
			foreach (RegistryView view in views)
			{
				try
				{
					using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
					using (RegistryKey corelDraw = baseKey.OpenSubKey(@"SOFTWARE\Corel\CorelDRAW"))
					{
						if (corelDraw == null)
						{
							continue;
						}
						foreach (string versionName in corelDraw.GetSubKeyNames())
						{
							if (!double.TryParse(versionName, NumberStyles.Float, CultureInfo.InvariantCulture, out double version))
							{
								continue;
							}
							using (RegistryKey versionKey = corelDraw.OpenSubKey(versionName))
							{
								string destination = versionKey?.GetValue("Destination") as string;
								if (string.IsNullOrWhiteSpace(destination))
								{
									continue;
								}
								InstalledCdrInfo info = new InstalledCdrInfo((int)version, destination, view == RegistryView.Registry64);
								if (File.Exists(info.CorelDRWExePath) && !result.Any(other => string.Equals(other.CorelDRWExePath, info.CorelDRWExePath, StringComparison.OrdinalIgnoreCase)))
								{
									result.Add(info);
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return result;
		}
	}
}
