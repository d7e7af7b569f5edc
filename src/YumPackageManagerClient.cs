/*
 * Adapts yum to the Linux package manager interface. It builds install and remove command lines
 * and detects yum on the host. It also lists installed and available packages by running yum
 * through the command runner and parsing the column output into LinuxPackageInfo entries sorted by
 * ID.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using VisualTTY;

public class YumPackageManagerClient : ILinuxPackageManagerClient
{
	public string GetCommandLineForPackageOperation(LinuxPackageInfo[] Packages, LinuxPackageInfo.PackageAction Operation, PackageCommitOptions Options)
	{
		// Null means no command: the package list is empty, or the action is neither Install nor
		// Remove. For example, Install of packages a and b with NoPrompt gives "yum install -y a
		// b".
		if(Packages.Length == 0)
			return null;

		string NoQuestionsArgument = "";

		if(Options?.NoPrompt == true)
			NoQuestionsArgument = "-y ";

		string OperationCommand;

		switch(Operation)
		{
			case LinuxPackageInfo.PackageAction.Install:
				OperationCommand = "install";
				break;
			case LinuxPackageInfo.PackageAction.Remove:
				OperationCommand = "remove";
				break;
			default:
				return null;
		}

		return "yum " + OperationCommand + " " + NoQuestionsArgument + string.Join(" ", Packages.Select(a => a.ID).ToArray());
	}

	public int Probe(ISSHCommandRunner Runner)
	{
		// Any non-null result from "which yum" counts as yum being present, even empty output.
		if(Runner.RunCommand("which yum") != null)
			return 500;
		else
			return 0;
	}

	/// <summary>
	/// Lines that start with a space are appended to the line before them. A leading line of that
	/// kind with nothing before it is kept on its own.
	/// </summary>
	void MergeWrappedLines(ref string[] Lines)
	{
		List<string> NewLines = new List<string>();

		foreach(string Line in Lines)
		{
			if(Line.StartsWith(" ") && NewLines.Count > 0)
				NewLines[NewLines.Count - 1] += Line; // Yum wraps package descriptions to next lines so workaround that misfeature
			else
				NewLines.Add(Line);
		}

		Lines = NewLines.ToArray();
	}

	/// <summary>
	/// Matches only lines with exactly three space- or tab-separated fields: name, version and a
	/// third field that is ignored. Headers and other text fail the match and are skipped.
	/// </summary>
	Regex RegExInstalledListing = new Regex("^([^ ]+)[ \t]+([^ ]+)[ \t]+([^ ]+)[ \t]*$");

	public LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner Runner, bool EntireRepositoryPackageList)
	{
		List<LinuxPackageInfo> ret = new List<LinuxPackageInfo>();

		string[] Installed = Runner.RunCommand("yum list installed");
		string[] Available = Runner.RunCommand("yum list available");

		// Currently this package manager does not separate packages which are dependencies of other packages,
		// probably because we don't see such info here

		if(Installed == null || Available == null)
			throw new Exception("Failed to list packages with yum");

		MergeWrappedLines(ref Installed);
		MergeWrappedLines(ref Available);

		// Pass 0 reads the installed list and pass 1 the available list. A package present in both
		// produces two entries with different states.
		for(int i = 0; i < 2; i++)
		{
			foreach(string Line in i == 0 ? Installed : Available)
			{
				Match m = RegExInstalledListing.Match(Line);

				if(m.Success)
				{
					ret.Add(new LinuxPackageInfo
					{
						ID = m.Groups[1].Value,
						Version = m.Groups[2].Value,
						State = ((i == 0) ? LinuxPackageInfo.PackageState.Installed : LinuxPackageInfo.PackageState.Available)
					});
				}
			}
		}

		// Uses culture-sensitive string comparison; List.Sort is unstable, so entries with equal
		// IDs have no fixed order.
		ret.Sort((a, b) => a.ID.CompareTo(b.ID));

		return ret.ToArray();
	}
}
