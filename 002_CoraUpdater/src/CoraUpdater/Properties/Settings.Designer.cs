using System.CodeDom.Compiler;
using System.Configuration;

namespace CoraUpdater.Properties
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings GetInstance()
		{
			return defaultInstance;
		}
	}
}
