using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace SilverUtil.SilverPathUtil
{
	/// <summary>
	/// Folder, rights and file helpers for the suite's folders and the CorelDRAW plug-in folders.
	/// </summary>
	public static class PathUtil
	{
		/// <summary>
		/// Creates the folder (with the given rights, if any) when it is missing. True when it exists afterwards.
		/// </summary>
		public static bool StkSilverMakeDir(string path, DirectorySecurity security = null)
		{
			try
			{
				if (!Directory.Exists(path))
				{
					if (security == null)
					{
						Directory.CreateDirectory(path);
					}
					else
					{
						Directory.CreateDirectory(path, security);
					}
				}
				return Directory.Exists(path);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Gives the local Users group full control of the folder, inherited by what it holds. False when the
		/// rights can't be changed (no admin rights, or no such folder).
		/// </summary>
		public static bool ChangePathFullAccessForUsers(string path)
		{
			try
			{
				DirectoryInfo directory = new DirectoryInfo(path);
				DirectorySecurity security = directory.GetAccessControl();
				security.AddAccessRule(new FileSystemAccessRule(
					new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
					FileSystemRights.FullControl,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
					PropagationFlags.None,
					AccessControlType.Allow));
				directory.SetAccessControl(security);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Copies src over dst. A dst that can't be overwritten because a running program holds it is first
		/// renamed to dst + ".bak" (a loaded DLL may be renamed, not replaced), and the old copy is removed when
		/// it is free.
		/// </summary>
		public static void SafeReplaceFile(string src, string dst)
		{
			try
			{
				File.Copy(src, dst, true);
				return;
			}
			catch (IOException) when (File.Exists(dst))
			{
			}
			string moved = dst + ".bak";
			if (File.Exists(moved))
			{
				File.Delete(moved);
			}
			File.Move(dst, moved);
			File.Copy(src, dst, true);
			try
			{
				File.Delete(moved);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The file's MD5 as lower-case hex, or null when it can't be read.
		/// </summary>
		public static string GetFileMd5(string path)
		{
			try
			{
				using (MD5 md5 = MD5.Create())
				using (FileStream stream = File.OpenRead(path))
				{
					return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
