//Where SmarTTY keeps its own data
public static class DirectoryResolver
{
	//SmarTTY's own SSH key pair, kept in the user's key containers
	public static readonly SshKeyFactory KeyPairProvider = new SshKeyFactory("com.dravidor.smartty.");

	//The program's own registry key (HKCU; a file-backed registry under Mono), the same as MainWindowController.OpenSettingsKey()
	public static Microsoft.Win32.RegistryKey GetConfigurationRegistryKey()
	{
		return Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\SmarTTY\\Settings");
	}
}
