namespace NORSAVAN.Library_Net8.Properties {
	[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.10.0.0")]
	internal sealed class Settings : System.Configuration.ApplicationSettingsBase {
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default {
			get {
				return defaultInstance;
			}
		}
	}
}
