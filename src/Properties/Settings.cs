using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
namespace CapLoader.Properties
{
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());
		public static Settings Default
		{
			get
			{
				return Settings.defaultInstance;
			}
		}
		[ApplicationScopedSetting, SpecialSettingAttribute(SpecialSetting.ConnectionString), DebuggerNonUserCode, DefaultSettingValue("Data Source=|DataDirectory|\\db.sdf")]
		public string dbConnectionString
		{
			get
			{
				return (string)this["dbConnectionString"];
			}
		}
	}
}
