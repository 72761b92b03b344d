using System;
using System.IO;
using SilverUtil.Models;
using Xunit;

namespace Program.Tests.Installer
{
	public class UninstallViewModelTests
	{
		/// <summary>
		/// A row offers uninstall only in manage mode where the plug-in file is in the CorelDRAW's
		/// plug-in folder, and re-install wherever it is.
		/// </summary>
		[Theory]
		[InlineData(false, true, true, "重新安装", "已安装")]
		[InlineData(true, true, false, "重新安装", "已安装")]
		[InlineData(false, false, false, "安装", "未安装")]
		public void UpdateUninstallButton_SetsTheRowForModeAndPluginFile(bool setupMode, bool pluginInstalled, bool canUninstall, string installText, string status)
		{
			// A fresh folder per case, deleted afterwards, so a plug-in file from one case never
			// shows in another.
			string root = Path.Combine(Path.GetTempPath(), "cdr-" + Guid.NewGuid().ToString("N"));
			try
			{
				InstalledCdrInfo info = new InstalledCdrInfo(21, root, true);
				if (pluginInstalled)
				{
					Directory.CreateDirectory(info.GetCpgPluginFolderPath());
					File.WriteAllText(info.GetCpgFilePath(), "cpg");
				}
				UninstallViewModel row = new UninstallViewModel { InstalledCdrInfo = info, UserChecked = true };

				// Installed follows the plug-in file alone; uninstall also needs manage mode, that
				// is setupMode false.
				row.UpdateUninstallButton(setupMode);

				Assert.Equal(pluginInstalled, row.IsInstalled);
				Assert.Equal(canUninstall, row.CanUninstall);
				Assert.Equal(installText, row.InstallButtonText);
				Assert.Equal(status, row.StatusText);
			}
			finally
			{
				if (Directory.Exists(root))
				{
					Directory.Delete(root, true);
				}
			}
		}
	}
}
