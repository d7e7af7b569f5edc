/*
 * Runs the program's entry point and its connection-selection logic end to end against the live
 * test server. RunMain uses reflection to find the static Main of the Program type in the
 * SshConnection assembly and calls it on the test thread. Each call therefore returns only after
 * its forms have closed, and a WinForms timer on that same thread answers questions and closes
 * forms in the meantime. The second test fills a ConnectionStore with two SSH entries and one raw
 * TCP entry that have different last-use times. It then checks listing, filtering, connecting,
 * failure reporting and the raw handoff. Each test deletes its temporary directory in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SmarTTY.GUI;
using VisualTTY;
using VisualTTY.DeviceTerminal;
using Xunit;

public class ProgramTests
{
    static string TempDir()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets a directory of its
        // own.
        string dir = Path.Combine(Path.GetTempPath(), "smartty-program-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Only a non-public static Main matches these binding flags, and any exception from Main
    /// arrives wrapped in a TargetInvocationException.
    /// </summary>
    internal static void RunMain(params string[] args) => typeof(SshConnection).Assembly.GetType("Program")
        .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { args });

    //Jobs 1 and 2: the WinForms starts that Mono runs; a timer answers the question and closes each form once it is shown
    //(a sync run through Program.Main: SysrootFormTests.SysrootSync_DownloadsByTarAndByFileRecordsInfoCancelsAndCopiesLog)
    [Fact]
    public void Start_UpdateSysrootOffersToCreateTheDirAndOpensTheSyncForm_CrossOpensTheSetupForm()
    {
        string dir = TempDir(), sysroot = Path.Combine(dir, "sysroot");
        var seen = new List<string>();
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // The WinForms timer ticks through the message loop that Main runs, so this handler
            // runs while RunMain is still blocked.
            timer.Tick += (s, e) =>
            {
                // The forms are copied first because closing a form removes it from
                // Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Removing '&' lets the mnemonic caption "&Yes" match, and any form with such
                    // a button is treated as the question about creating the directory.
                    var yes = f.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Yes");
                    if (yes != null)
                    {
                        seen.Add("asked");
                        yes.PerformClick();
                    }
                    else if (f.Visible && (f.GetType().Name == "SysrootSyncForm" || f.GetType().Name == "SysrootSetupForm"))
                    {
                        // The path is appended only if some nested txtSysroot control shows the
                        // requested path, giving for example "SysrootSyncForm <dir>/sysroot".
                        seen.Add(f.GetType().Name + (f.Controls.Find("txtSysroot", true).FirstOrDefault()?.Text == sysroot ? " " + sysroot : ""));
                        f.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                // The first run finds no sysroot directory, so it should ask first; the second run
                // finds the directory and should open the sync form without asking.
                RunMain("/UpdateSysroot:" + sysroot);
                Assert.True(Directory.Exists(sysroot));
                RunMain("/UpdateSysroot:" + sysroot);
                RunMain("/cross");
                Assert.Equal(new[] { "asked", "SysrootSyncForm " + sysroot, "SysrootSyncForm " + sysroot, "SysrootSetupForm" }, seen);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }

    //Job 3: what ConnectionSelectionWindow.ControllerImpl does below the window (ControllerImpl adds only the WPF dialogs to this base)
    [Fact]
    public void ConnectionSelection_ListsFiltersSortsConnectsAndPicksRawConnections()
    {
        string dir = TempDir();
        try
        {
            var store = new ConnectionStore(dir);
            var good = SshTests.Settings();
            good.ConnectionAlias = "zeta test server";
            // The password is saved encrypted so that Connect can log in later without a prompt.
            good.EncryptedSavedPassword = PasswordProtector.EncryptPassword(TestServer.Password, "com.dravidor.smartty.passwords");
            good.LastConnectionTime = 100;
            store.SaveSettings(good);
            // Nothing should answer on port 1 of the loopback address, so this entry is the one
            // used to check failure reporting.
            var unreachable = new SSHConnectionSettings { HostName = "127.0.0.1:1", UserName = "nobody", ConnectionAlias = "alpha", LastConnectionTime = 300 };
            store.SaveSettings(unreachable);
            var raw = new RawConnectionSettings { Settings = new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = "127.0.0.1", Port = 7 }, LastConnectionTime = 200 } };
            store.SaveRaw(raw);

            var prefs = new CommonGUIPreferences { SortMode = ConnectionSortMode.LastUse, ShownConnections = new ShownConnectionTypes { SSH = true, Telnet = true } };
            var controller = new ConnectionSelectionController(null, true, null, prefs, false, store);
            Assert.Null(controller.Job);
            // Sorting by last use puts 300, 200 and 100 in descending order, and the two "Setup a
            // new" entries follow the saved ones.
            Assert.Equal(new[] { "alpha", raw.Settings.Connection.ToString(), "zeta test server", "Setup a new SSH connection...", "Setup a new Serial or TCP connection..." },
                controller.ConnectionEntries.Select(e => e.Title));
            prefs.SortMode = ConnectionSortMode.Name;
            // "ALPHA" matching "alpha" shows that the filter ignores case; both "new" entries stay
            // in the list after filtering.
            controller.Filter = "ALPHA";
            Assert.Equal(new[] { ConnectionSelectionController.EntryKind.Ssh, ConnectionSelectionController.EntryKind.NewSsh, ConnectionSelectionController.EntryKind.NewRaw },
                controller.ConnectionEntries.Select(e => e.Kind).ToArray());
            // The alias does not contain "user@", so this match must come from the entry's other
            // settings.
            controller.Filter = TestServer.User + "@";
            Assert.Equal("zeta test server", controller.ConnectionEntries.First().Title);
            controller.Filter = null;
            //The main window's '+' popup: saved SSH connections only, by name
            var embedded = new ConnectionSelectionController(null, false, null, new CommonGUIPreferences { SortMode = ConnectionSortMode.Name, ShownConnections = new ShownConnectionTypes { SSH = true } }, true, store);
            // This mode lists no raw entry and no "Setup a new" entries.
            Assert.Equal(new[] { "alpha", "zeta test server" }, embedded.ConnectionEntries.Select(e => e.Title));

            //An SSH entry connects through BackgroundSessionInitiator with the saved password
            var created = new ManualResetEvent(false);
            controller.SessionCreated += () => created.Set();
            var entry = controller.ConnectionEntries.Single(e => e.Title == "zeta test server");
            controller.Connect(entry);
            // Waits at most 30 s and reports LastError in the failure message.
            Assert.True(created.WaitOne(30000), "No session: " + controller.LastError);
            Assert.Same(entry.Settings, controller.SelectedSettings);
            Assert.Null(controller.ProgressText);
            //Closing the window disposes the controller: the created session must survive it
            controller.Dispose();
            // The session is used after Dispose to show that the controller does not own it.
            using (var session = controller.CreatedSession)
                Assert.Equal(new[] { TestServer.User }, session.RunCommandLines("whoami"));

            //A failed connection is reported and leaves no session
            var failing = new ConnectionSelectionController(null, false, null, prefs, true, store);
            failing.Connect(failing.ConnectionEntries.Single(e => e.Title == "alpha"));
            // Polls for at most 300 × 100 ms, which is 30 s.
            for (int i = 0; i < 300 && failing.LastError == null; i++)
                Thread.Sleep(100);
            Assert.NotNull(failing.LastError);
            Assert.Null(failing.ProgressText);
            Assert.Null(failing.CreatedSession);

            //A raw entry is handed to the program (DeviceTerminalHostForm) and remembered as used
            bool closeRequested = false;
            controller.CloseRequested += () => closeRequested = true;
            controller.Connect(controller.ConnectionEntries.Single(e => e.Kind == ConnectionSelectionController.EntryKind.Raw));
            // CloseRequested must be raised before Connect returns, because it is checked straight
            // away.
            Assert.True(closeRequested);
            Assert.Equal(7, ((DeviceTerminalSettings.ConnectionSettings.Tcp)controller.PendingRawConnectionSettings.Connection).Port);
            // A new store reads the saved data again, so the raw entry's last-use time must have
            // been written back.
            Assert.True(new ConnectionStore(dir).RawConnections.Single().Settings.LastConnectionTime > 200);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
