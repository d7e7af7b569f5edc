[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.3.0.0")]
internal sealed class AppSettings : System.Configuration.ApplicationSettingsBase
{
    private static AppSettings defaultInstance = (AppSettings)System.Configuration.SettingsBase.Synchronized(new AppSettings());

    public static AppSettings Default
    {
        get
        {
            return defaultInstance;
        }
    }
}
