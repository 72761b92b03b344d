using System;
using System.IO;
using System.Linq;

namespace SilverUtil.SilverPathUtil
{
	/// <summary>
	/// Where the CorelDRAW plug-in payload lies below a folder: cpg\&lt;version&gt;\x64\Drareria.cpg and
	/// cpg\&lt;version&gt;\x86\Drareria.cpg, as in a plug-in package.
	/// </summary>
	public static class CpgLayout
	{
		/// <summary>
		/// The plug-in file's name, in the payload and in CorelDRAW's plug-in folder.
		/// </summary>
		public const string CpgFileName = "Drareria.cpg";

		public static string GetCpgDir(string root)
		{
			return Path.Combine(root, "cpg");
		}

		/// <summary>
		/// The highest version folder under cpg\, or null when there is none.
		/// </summary>
		public static string GetLatestPayloadVersion(string root)
		{
			string cpgDir = GetCpgDir(root);
			if (!Directory.Exists(cpgDir))
			{
				return null;
			}
			return Directory.GetDirectories(cpgDir)
				.Select(Path.GetFileName)
				.Where(name => Version.TryParse(name, out _))
				.OrderByDescending(name => new Version(name))
				.FirstOrDefault();
		}

		/// <summary>
		/// The payload file of that version and bitness, or null when it is absent.
		/// </summary>
		public static string GetPayloadPath(string root, string version, bool use64)
		{
			if (string.IsNullOrEmpty(version))
			{
				return null;
			}
			string path = Path.Combine(GetCpgDir(root), version, use64 ? "x64" : "x86", CpgFileName);
			return File.Exists(path) ? path : null;
		}

		/// <summary>
		/// The plug-in file of that bitness that the installer keeps beside itself (x64\Drareria.cpg or
		/// x86\Drareria.cpg: the content of a package's cpg\&lt;version&gt; folder), or null when it is absent.
		/// </summary>
		public static string ResolveStubSource(string baseDir, bool is64)
		{
			string path = Path.Combine(baseDir, is64 ? "x64" : "x86", CpgFileName);
			return File.Exists(path) ? path : null;
		}

		/// <summary>
		/// A plug-in file may be deployed when it is a DLL built for the CorelDRAW's bitness (x64 or x86);
		/// otherwise reason says why not.
		/// </summary>
		public static bool CanDeploySource(string baseDir, string sourcePath, bool is64, out string reason)
		{
			ushort machine = ReadPeMachine(sourcePath);
			if (machine == 0)
			{
				reason = "插件文件无效: " + sourcePath;
				return false;
			}
			if (machine != (is64 ? (ushort)0x8664 : (ushort)0x014c))
			{
				reason = is64 ? "插件文件不是 64 位版本" : "插件文件不是 32 位版本";
				return false;
			}
			reason = null;
			return true;
		}

		/// <summary>
		/// The Machine field of a PE file's COFF header, or 0 when the file is no PE file.
		/// </summary>
		private static ushort ReadPeMachine(string path)
		{
			try
			{
				using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
				{
					if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
					{
						return 0;
					}
					reader.BaseStream.Position = 0x3C;
					int peOffset = reader.ReadInt32();
					if (peOffset <= 0 || peOffset > reader.BaseStream.Length - 6)
					{
						return 0;
					}
					reader.BaseStream.Position = peOffset;
					return reader.ReadUInt32() == 0x00004550 ? reader.ReadUInt16() : (ushort)0;
				}
			}
			catch (IOException)
			{
				return 0;
			}
		}
	}
}
