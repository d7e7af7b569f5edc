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

	//The current remote directory, read from the prompt (user@host:~/dir$) on the terminal's cursor line; null if unknown
	public static string TryExtract(TerminalEmulator terminal, SshConnection session, ref string cachedHomeDir)
	{
		var match = System.Text.RegularExpressions.Regex.Match(terminal.GetLineText(terminal.CursorPosition.Y), @"[^@\s]+@[^:\s]+:([^$#]+)[$#]");
		if (!match.Success)
			return null;
		string dir = match.Groups[1].Value.Trim();
		if (dir == "~" || dir.StartsWith("~/"))
		{
			if (cachedHomeDir == null)
				cachedHomeDir = session.RunCommandLines("pwd")?[0];
			dir = SlashPath.CombinePaths(cachedHomeDir, dir.Substring(1).TrimStart('/'));
		}
		return dir != null && dir.StartsWith("/") ? dir : null;
	}
}
