/*
 * Finds which package manager the remote machine runs, loads its package list, filters it by name,
 * and turns the chosen packages into the command line that installs or removes them. Load must run
 * first, because it picks _Client and fills _AllPackages; GetCommandLine returns null until a
 * client exists. The Filter setter is the only place Packages is rebuilt and announced, and Load
 * goes through it as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VisualTTY;

namespace SmarTTY.GUI.Backend
{
    /// <summary>
    /// The logic of PackageManagerWindow: finds the remote package manager, lists its packages and builds the command line
    /// that installs or removes the chosen ones.
    /// </summary>
    public class PackageManagerController : INotifyPropertyChanged
    {
        /// <summary>
        /// Each client's Probe returns a score, and only positive scores count as a match.
        /// </summary>
        static readonly ILinuxPackageManagerClient[] KnownClients = { new YumPackageManagerClient() };
        readonly ISSHCommandRunner _Runner;
        ILinuxPackageManagerClient _Client;
        Item[] _AllPackages = new Item[0];
        string _Filter;

        public class Item
        {
            public readonly LinuxPackageInfo Package;
            public Item(LinuxPackageInfo package) => Package = package;
            public string Name => Package.ID;
            public string Version => Package.Version;
            public LinuxPackageInfo.PackageState State => Package.State;
        }

        public PackageManagerController(ISSHCommandRunner runner)
        {
            _Runner = runner;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public Item[] Packages { get; private set; } = new Item[0];
        public bool NoPrompt { get; set; }

        public string Filter
        {
            get => _Filter;
            set
            {
                _Filter = value;
                // Case-insensitive substring match on the package name: "ssl" keeps
                // "openssl-libs", and a null or empty filter keeps everything.
                Packages = _AllPackages.Where(p => string.IsNullOrEmpty(value) || p.Name.IndexOf(value, StringComparison.InvariantCultureIgnoreCase) != -1).ToArray();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Packages)));
            }
        }

        // Runs remote commands: call it off the UI thread.
        public void Load()
        {
            // The highest positive score wins; on a tie the earlier client is kept, since
            // OrderByDescending is stable.
            _Client = KnownClients.Select(c => new { Client = c, Score = c.Probe(_Runner) }).Where(c => c.Score > 0).OrderByDescending(c => c.Score).FirstOrDefault()?.Client;
            if (_Client == null)
                throw new Exception("No supported package manager was found on the remote machine");
            _AllPackages = _Client.QueryAllPackages(_Runner, true).Select(p => new Item(p)).ToArray();
            // Re-applies the current filter through the setter, so the fresh list is shown and
            // announced.
            Filter = _Filter;
        }

        public string GetCommandLine(IEnumerable<Item> packages, LinuxPackageInfo.PackageAction action)
        {
            // NoPrompt is read at call time and passed along in the options.
            return _Client?.GetCommandLineForPackageOperation(packages.Select(p => p.Package).ToArray(), action, new PackageCommitOptions { NoPrompt = NoPrompt });
        }
    }
}
