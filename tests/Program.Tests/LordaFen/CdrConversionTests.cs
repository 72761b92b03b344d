using System;
using System.IO;
using LordaFen.Services.CdrAgent;
using SilverUtil.SilverPathUtil;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class CdrConversionTests
	{
		/// <summary>
		/// The conversion settings are kept for the next batch; an output folder that is gone falls
		/// back to the desktop. A settings file already there is put back.
		/// </summary>
		[Fact]
		public void Settings_AreKeptAndAMissingOutputFolderFallsBackToTheDesktop()
		{
			Type store = typeof(MockChatAgent).Assembly.GetType("SettingsStore");
			Type model = store.Assembly.GetType("LordaFen.Common.Models.CdrFileCvtSettingsModel");
			string file = Path.Combine(new SilverRootPath().RootFolderPath, "Pluginconfig", "2025", "LordaFenSettingsCommon2.json");
			byte[] kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
			try
			{
				object settings = Activator.CreateInstance(model, true);
				model.GetField("OverwriteFile").SetValue(settings, true);
				model.GetField("SaveResFilePath").SetValue(settings, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
				store.GetMethod("SaveSettings").Invoke(null, new[] { settings });

				object loaded = store.GetMethod("LoadSettings").Invoke(null, null);

				Assert.True((bool)model.GetField("OverwriteFile").GetValue(loaded));
				Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), model.GetField("SaveResFilePath").GetValue(loaded));
			}
			finally
			{
				if (kept != null) File.WriteAllBytes(file, kept); else File.Delete(file);
			}
		}
	}
}
