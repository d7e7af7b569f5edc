namespace VisualTTY
{
	//Runs a command on the remote machine; returns its output lines, or null when it fails
	public interface ISSHCommandRunner
	{
		string[] RunCommand(string command);
	}

	//A package manager backend (yum, ...) driven over SSH
	public interface ILinuxPackageManagerClient
	{
		//How well this backend suits the machine: 0 if it is absent
		int Probe(ISSHCommandRunner runner);
		LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner runner, bool entireRepositoryPackageList);
		string GetCommandLineForPackageOperation(LinuxPackageInfo[] packages, LinuxPackageInfo.PackageAction operation, PackageCommitOptions options);
	}

	/// <summary>
	/// One package entry as reported by a backend; State tells installed entries from ones only
	/// available.
	/// </summary>
	public class LinuxPackageInfo
	{
		public enum PackageAction { Install, Remove }
		public enum PackageState { Installed, Available }

		public string ID;
		public string Version;
		public PackageState State;
	}

	/// <summary>
	/// Options for GetCommandLineForPackageOperation; NoPrompt is passed there with the package
	/// list.
	/// </summary>
	public class PackageCommitOptions
	{
		public bool NoPrompt;
	}
}
