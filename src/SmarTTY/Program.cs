/*
 * Reads the command-line switches and starts one of three interfaces: a WinForms sysroot setup
 * form for "/cross", a WinForms sysroot sync form for "/UpdateSysroot:<path>", or otherwise a WPF
 * connection selection window. The WPF app uses explicit shutdown, so closing the selection window
 * does not end the process. Its Closed handler then opens the main window, a device terminal form
 * or nothing, and arranges shutdown.
 */
using System;
using System.Linq;
using System.Windows;
using SmarTTY.GUI;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string sysrootPath = null;
        bool crossSetup = false;
        foreach (var arg in args)
        {
            // If GetFullPath throws on a malformed path, the catch resets sysrootPath to null, so
            // that argument is ignored.
            try
            {
                if (arg.StartsWith("/UpdateSysroot:", StringComparison.InvariantCultureIgnoreCase))
                {
                    sysrootPath = System.IO.Path.GetFullPath(arg.Substring("/UpdateSysroot:".Length));
                }
            }
            catch
            {
                sysrootPath = null;
            }

            // This match is case-sensitive and exact. Because it is checked first below, it wins
            // over /UpdateSysroot: when both are given.
            if (arg == "/cross")
            {
                crossSetup = true;
            }
        }

        if (crossSetup)
        {
            using (var win = new SysrootSetupForm()) System.Windows.Forms.Application.Run(win);
        }
        else if (sysrootPath != null)
        {
            if (!System.IO.Directory.Exists(sysrootPath))
            {
                if (System.Windows.Forms.MessageBox.Show("Sysroot directory does not exist: " + sysrootPath + ". Create it?", "Sysroot synchronization", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.Yes)
                {
                    System.IO.Directory.CreateDirectory(sysrootPath);
                }
                else
                {
                    // If the user declines to create the directory, the program exits without
                    // showing any window.
                    return;
                }
            }

            using (var win = new SysrootSyncForm(sysrootPath)) System.Windows.Forms.Application.Run(win);
        }
        else
        {
            RunConnectionSelectionWindow(args);
        }
    } 

    //WPF, Windows only: Mono (no WPF) compiles a whole method before running it, so /cross and /UpdateSysroot: must not share one with this
    static void RunConnectionSelectionWindow(string[] args)
    {
            // The first argument, or null when there are none, is passed to the selection window.
            var win = new ConnectionSelectionWindow(true, args.FirstOrDefault());
            var app = new SmarTTY.App()
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown
            };
            win.Closed += OnSelectionWindowClosed;
            app.Run(win);
    }

    private static void OnSelectionWindowClosed(object sender, System.EventArgs e)
    {
        var win = (ConnectionSelectionWindow)sender;
        if ((win.Controller.SelectedSettings != null) && (win.Controller.CreatedSession != null))
        {
            Window mainWindow = new MainWindow(win.Controller.CreatedSession, win.Controller.SelectedSettings, win.Controller.Job?.Command, win.Controller.Job?.EchoInitialCommand ?? false);
            mainWindow.Show();
            // With explicit shutdown mode, the process ends only when the main window closes.
            mainWindow.Closed += (_, __) => Application.Current.Shutdown();
        }
        else
        {
            if (win.Controller.PendingRawConnectionSettings != null)
            {
                // The WinForms loop blocks until the terminal form closes, and only then is the
                // WPF app shut down.
                System.Windows.Forms.Application.Run(new DeviceTerminalHostForm(win.Controller.PendingRawConnectionSettings));
                Application.Current.Shutdown();
                return;
            }
            Application.Current.Shutdown();
        }
    }
}
