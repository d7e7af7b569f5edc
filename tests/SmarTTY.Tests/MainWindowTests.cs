/*
 * Each test builds one piece of the main window's work the way the application wires it. The
 * pieces are a terminal tab on a live shell channel, a SmartTerminal's file explorer, the
 * preference and settings files, the X server launcher and the yum package list. Files the tests
 * overwrite are backed up as bytes and written back or deleted in finally. The X server and
 * package tests replace the settings store and the remote host with small classes of their own.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2;
using SmarTTY.GUI.Backend;
using VisualTTY;
using Xunit;

public class MainWindowTests
{
    // Job 1: a terminal tab as MainWindowController.CreateNewTerminal joins it: a PTY shell channel, the settings applied,
    // keys written to the channel, a resize reaching the PTY, the log menu recording what arrives.
    [Fact]
    public void TerminalTab_ShellChannelWithSettingsInputResizeAndLog()
    {
        // These values reach the terminal through the assignments below; for example,
        // LargeBlockCutoffPoint 4096 becomes MaxBufferLength.
        var settings = new GlobalSettings { FontName = FontFamily.GenericMonospace.Name, FontSize = 11, ShowUnrecognizedCharactersAsHex = true, BeepMode = TerminalEmulator.BeepMode.None, LargeBlockCutoffPoint = 4096, PaletteOverride = ConsolePalette.PuTTY };
        string log = Path.Combine(Path.GetTempPath(), "smartty-tab-" + Guid.NewGuid() + ".log");
        using (var form = new Form { ClientSize = new Size(640, 400) })
        using (var worker = new IUiDispatcher())
        using (var connection = SshTests.ConnectWithPassword())
        using (var channel = connection.OpenChannel(null, "xterm", ChannelMode.Normal))
        {
            channel.ExtendedDataMode = ChannelMode.Application;
            var terminal = new TerminalEmulator { Dock = DockStyle.Fill, UiDispatcher = worker, Settings = settings };
            // Typed bytes go to the channel, and a grid size change resizes the PTY with pixel
            // sizes left at 0.
            terminal.DataSent += (s, data, source) => channel.WriteControlStream(data, 0, data.Length);
            terminal.SizeChanged += (t, cols, rows) => channel.ResizePty(cols, rows, 0, 0);
            terminal.ShowUnrecognizedAsHex = settings.ShowUnrecognizedCharactersAsHex;
            terminal.MaxBufferLength = settings.LargeBlockCutoffPoint;
            terminal.BellMode = settings.BeepMode;
            terminal.SetPalette(settings.PaletteOverride);
            terminal.Font = new Font(settings.FontName, settings.FontSize);
            form.Controls.Add(terminal);
            form.Show();
            Application.DoEvents();
            var decoder = new Utf8ChunkDecoder();
            // One decoder serves every chunk of the channel, while the log gets the raw bytes.
            channel.DataReceived += (s, d, o, l, i) => { terminal.EnqueueText(decoder.Decode(d, o, l)); terminal.WriteLog(d, o, l); };
            // Reading starts only after the handler is attached, and the PTY then takes the
            // initial grid size.
            channel.ReadAsyncEnabled = true;
            channel.ResizePty(terminal.CellGridSize.Width, terminal.CellGridSize.Height, 0, 0);
            terminal.SetLogFile(log);
            try
            {
                form.ClientSize = new Size(500, 300);
                Application.DoEvents();
                // stty size prints rows then columns, so a 17 by 62 grid gives "17 62". This
                // matches the PTY only if the resize got through.
                string expected = terminal.CellGridSize.Height + " " + terminal.CellGridSize.Width;
                // OnKeyPress is protected, so typing goes through reflection.
                var keyPress = typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                foreach (char c in "stty size\r")
                    keyPress.Invoke(terminal, new object[] { new KeyPressEventArgs(c) });
                bool shown = false;
                // Up to 200 polls 50 ms apart, about 10 s, pumping messages so queued text reaches
                // the grid.
                for (int i = 0; i < 200 && !shown; i++, Thread.Sleep(50))
                {
                    Application.DoEvents();
                    shown = Enumerable.Range(0, terminal.CellGridSize.Height).Any(r => terminal.GetLineText(r).Trim() == expected);
                }
                Assert.True(shown, expected);
            }
            finally
            {
                // The log is closed before it is read.
                terminal.SetLogFile(null);
            }
            string logged = "";
            // The log is opened with FileShare.ReadWrite and polled for up to 5 s until the echoed
            // command shows up.
            for (int i = 0; i < 100 && !logged.Contains("stty size"); i++, Thread.Sleep(50))
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    logged = reader.ReadToEnd();
            File.Delete(log);
            Assert.Contains("stty size", logged);
        }
    }

    /// <summary>
    /// A fixed ISessionContext around one connection; ProvideAnalyzer makes a SessionAnalyzer on
    /// it.
    /// </summary>
    class SessionContext : ISessionContext
    {
        public SshConnection Session { get; set; }
        public VirtualTerminalSettings VTSettings { get; } = new VirtualTerminalSettings();
        public string TitleWithUserName => "test";
        public bool IsRoot => false;
        public SessionAnalyzer ProvideAnalyzer() => new SessionAnalyzer(this, Session);
    }

    // Job 2: the file explorer of a Smart Terminal tab lists the terminal's directory (with sizes), filters it and enters a folder by 'cd' in the terminal.
    [Fact]
    public void FileExplorer_ListsFiltersAndEntersFolders()
    {
        using (var connection = SshTests.ConnectWithPassword())
        using (var form = new Form { ClientSize = new Size(640, 400) })
        {
            // mktemp -d prints the new directory's path as its only line.
            string dir = connection.RunCommandLines("mktemp -d")[0];
            try
            {
                // Creates a folder, a 2048-byte file whose name has a space, and a file inside the
                // folder.
                connection.RunCommandLines("cd " + dir + " && mkdir sub && head -c 2048 /dev/zero > 'big file.bin' && touch sub/inner");
                var terminal = new SmartTerminal(new SessionContext { Session = connection }, dir) { Dock = DockStyle.Fill };
                form.Controls.Add(terminal);
                form.Show();
                var explorer = new FileExplorer(terminal) { IsVisible = true };
                // Polls up to 10 s until the listing belongs to d (its first item's path lies
                // under d) and no progress text shows; returns null on timeout.
                Func<string, FileExplorer.ItemWrapper[]> listed = d =>
                {
                    for (int i = 0; i < 200; i++, Thread.Sleep(50))
                    {
                        Application.DoEvents();
                        var items = explorer.FilteredItems;
                        if (items != null && items.Length > 0 && items[0].FullPath.StartsWith(d + "/") && explorer.ProgressText == null)
                            return items;
                    }
                    return null;
                };
                explorer.IsActive = true;
                var listing = listed(dir);
                // ".." comes first and folders come before files; folders show "<dir>" instead of
                // a size.
                Assert.Equal(new[] { "..", "sub", "big file.bin" }, listing.Select(i => i.Name));
                Assert.Equal(new[] { "<dir>", "<dir>", "2048" }, listing.Select(i => i.Size));
                Assert.Equal(dir + "/big file.bin", listing[2].FullPath);

                // The filter ignores case.
                explorer.Filter = "FILE";
                Assert.Equal(new[] { "big file.bin" }, explorer.FilteredItems.Select(i => i.Name));

                // Entering a folder changes the terminal's directory and clears the filter.
                explorer.GoToDirectory("sub");
                Assert.Equal(dir + "/sub", terminal.CurrentDirectory);
                Assert.Equal("", explorer.Filter);
                Assert.Equal(new[] { "..", "inner" }, listed(dir + "/sub").Select(i => i.Name));
            }
            finally
            {
                connection.RunCommandLines("rm -rf " + dir);
            }
        }
    }

    // Job 6: the GUI preferences are written to GUIPreferences.xml and read back when the file changes on disk.
    [Fact]
    public void GuiPreferences_SaveAndReloadPlacementAndConnectionListOptions()
    {
        // These preferences live under local application data, apart from DataDirectory.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmarTTY", "GUIPreferences.xml");
        byte[] backup = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            // Save keeps the in-memory object, so Current is still the same instance afterwards.
            var prefs = GuiPreferencesStore.Current;
            prefs.MainWindow = new CommonGUIPreferences.WindowPlacement { LastKnownConnectionWindowRectangle = new Rectangle(10, 20, 800, 600), ScreenRectanglesWhenWindowRectangleRemembered = new[] { new Rectangle(0, 0, 1920, 1080) } };
            prefs.ConnectionWindow = new CommonGUIPreferences.WindowPlacement { LastKnownConnectionWindowRectangle = new Rectangle(5, 6, 300, 400) };
            prefs.FullScreen = true;
            prefs.Minimalistic = true;
            prefs.ProbeConnections = true;
            prefs.SortMode = ConnectionSortMode.Name;
            prefs.ShownConnections = new ShownConnectionTypes { SSH = true, Serial = false, Telnet = true };
            GuiPreferencesStore.Save();
            Assert.True(File.Exists(file));
            Assert.Same(prefs, GuiPreferencesStore.Current);

            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1)); // another instance saved them
            var loaded = GuiPreferencesStore.Current;
            // The later write time makes Current load the file into a new instance.
            Assert.NotSame(prefs, loaded);
            Assert.Equal(new Rectangle(10, 20, 800, 600), loaded.MainWindow.LastKnownConnectionWindowRectangle);
            Assert.Equal(new[] { new Rectangle(0, 0, 1920, 1080) }, loaded.MainWindow.ScreenRectanglesWhenWindowRectangleRemembered);
            Assert.Equal(new Rectangle(5, 6, 300, 400), loaded.ConnectionWindow.LastKnownConnectionWindowRectangle);
            Assert.True(loaded.FullScreen && loaded.Minimalistic && loaded.ProbeConnections);
            Assert.Equal(ConnectionSortMode.Name, loaded.SortMode);
            Assert.True(loaded.ShownConnections.SSH && !loaded.ShownConnections.Serial && loaded.ShownConnections.Telnet);
        }
        finally
        {
            if (backup != null)
                File.WriteAllBytes(file, backup);
            else
                File.Delete(file);
        }
    }

    // Job 3: the settings window edits a clone; OK copies it back and the settings are saved and loaded again.
    [Fact]
    public void GlobalSettings_CloneCopyBackSaveLoadRoundTripsTheEditedFields()
    {
        string file = Path.Combine(GlobalSettings.DataDirectory, "GlobalSettings.xml");
        byte[] backup = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            // Defaults are used when Load gives null.
            var settings = GlobalSettings.Load() ?? new GlobalSettings();
            var clone = settings.Clone();
            clone.DefaultDownloadDirectory = "/tmp/downloads-" + Guid.NewGuid();
            clone.FontName = "Courier New";
            clone.FontSize = 13.5f;
            clone.LargeBlockCutoffPoint = 3 * 1024 * 1024;
            // Cloned so the edit below leaves the shared PuTTY palette, which is compared at the
            // end, unchanged.
            clone.PaletteOverride = ConsolePalette.PuTTY.Clone();
            clone.PaletteOverride.NormalColors[1] = Color.FromArgb(255, 200, 10, 20);
            // Edits stay on the clone until CopyValuesTo copies them back.
            Assert.NotEqual(clone.DefaultDownloadDirectory, settings.DefaultDownloadDirectory);

            clone.CopyValuesTo(settings);
            settings.Save();
            var loaded = GlobalSettings.Load();
            Assert.Equal(clone.DefaultDownloadDirectory, loaded.DefaultDownloadDirectory);
            Assert.Equal("Courier New", loaded.FontName);
            Assert.Equal(13.5f, loaded.FontSize);
            Assert.Equal(3 * 1024 * 1024, loaded.LargeBlockCutoffPoint);
            // Compared by ToArgb, since Color equality also compares names.
            Assert.Equal(Color.FromArgb(255, 200, 10, 20).ToArgb(), ((Color)loaded.PaletteOverride.NormalColors[1]).ToArgb());
            Assert.Equal(ConsolePalette.PuTTY.BrightColors.Select(c => ((Color)c).ToArgb()), loaded.PaletteOverride.BrightColors.Select(c => ((Color)c).ToArgb()));
        }
        finally
        {
            if (backup != null)
                File.WriteAllBytes(file, backup);
            else
                File.Delete(file);
        }
    }

    /// <summary>
    /// Fixes the launcher's inputs to a custom server started with "-listen tcp" and records what
    /// it would save instead of storing it.
    /// </summary>
    class XServerSettings : XServerLaunchController
    {
        public XServerType Saved;
        public string SavedPath;
        public XServerSettings(string customServer) : base(new System.Net.Sockets.TcpClient(), null) { InitialCustomXServer = customServer; }
        protected override XServerType InitialXServer => XServerType.Custom;
        protected override string InitialCustomXServer { get; }
        protected override string XServerMode => "-listen tcp";
        protected override void DoSaveSettings(XServerType xServer, string customXServerPath) { Saved = xServer; SavedPath = customXServerPath; }
    }

    // Job 4: the controller starts the configured X server (Xvfb :0 listening on TCP 6000), connects to it and reports success.
    [Fact]
    public void XServerLaunch_StartsTheCustomServerAndConnectsOnTcp6000()
    {
        string dir = Path.Combine(Path.GetTempPath(), "smartty-x-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "xserver.sh"), pidFile = Path.Combine(dir, "pid");
        // The script writes its PID and then execs Xvfb, which keeps that PID, so the finally
        // block can stop the server.
        File.WriteAllText(script, "#!/bin/sh\necho $$ > " + pidFile + "\nexec Xvfb \"$@\"\n");
        // chmod +x lets the script be started directly.
        Process.Start("chmod", "+x " + script).WaitForExit();
        var controller = new XServerSettings(script);
        var done = new ManualResetEvent(false);
        // Completion sets the event; the wait allows 15 s and reports StatusText on failure.
        controller.SignalCompletion += () => done.Set();
        try
        {
            controller.Start();
            Assert.True(done.WaitOne(15000), controller.StatusText);
            // On success the socket is connected, and the custom choice is saved with its path.
            Assert.True(controller.SuccessfulSocket.Connected);
            Assert.Equal(XServerType.Custom, controller.Saved);
            Assert.Equal(script, controller.SavedPath);
        }
        finally
        {
            // The socket is closed first; then the recorded PID is killed and the folder removed.
            controller.SuccessfulSocket?.Close();
            if (File.Exists(pidFile))
                Process.Start("kill", File.ReadAllText(pidFile).Trim()).WaitForExit(); // SIGTERM: Xvfb removes its lock file
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Answers three commands and returns null for any other; HasYum false makes "which yum" return
    /// null as well.
    /// </summary>
    class YumHost : ISSHCommandRunner
    {
        public bool HasYum = true;
        public string[] RunCommand(string command)
        {
            switch (command)
            {
                case "which yum": return HasYum ? new[] { "/usr/bin/yum" } : null;
                // A header, a one-line package, and a package whose version and repository wrap
                // onto the next line.
                case "yum list installed": return new[] { "Installed Packages", "bash.x86_64     4.2.46-34.el7    @base", "openssl-libs.x86_64", "                1:1.0.2k-19.el7  @updates" };
                case "yum list available": return new[] { "Available Packages", "htop.x86_64     2.2.0-3.el7      epel" };
            }
            return null;
        }
    }

    // Job 5: the package window lists the yum packages and builds the install and remove command lines of the chosen ones.
    [Fact]
    public void PackageManager_BuildsYumCommandLinesForChosenPackages()
    {
        var host = new YumHost();
        var packages = new PackageManagerController(host);
        packages.Load();
        // The installed and available lists merge sorted by name, with headers dropped and the
        // wrapped entry joined, which supplies its version.
        Assert.Equal(new[] { "bash.x86_64", "htop.x86_64", "openssl-libs.x86_64" }, packages.Packages.Select(p => p.Name));
        Assert.Equal(LinuxPackageInfo.PackageState.Available, packages.Packages[1].State);
        Assert.Equal("1:1.0.2k-19.el7", packages.Packages[2].Version);

        packages.Filter = "SSL";
        // With the filter "SSL", which matches regardless of case, the remove command names only
        // openssl-libs.
        Assert.Equal("yum remove openssl-libs.x86_64", packages.GetCommandLine(packages.Packages, LinuxPackageInfo.PackageAction.Remove));
        packages.Filter = "";
        packages.NoPrompt = true;
        // NoPrompt adds -y, and the packages keep the order given.
        Assert.Equal("yum install -y htop.x86_64 bash.x86_64", packages.GetCommandLine(new[] { packages.Packages[1], packages.Packages[0] }, LinuxPackageInfo.PackageAction.Install));

        host.HasYum = false;
        // Without yum, Load throws.
        Assert.ThrowsAny<Exception>(() => new PackageManagerController(host).Load());
    }
}
