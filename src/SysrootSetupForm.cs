/*
 * Sets up a Qt 4 cross-compilation environment on Windows from a form. The user picks a local
 * qmake.exe, a cross GCC ending in "-gcc.exe" and a Linux host over SSH. A worker thread then
 * copies and byte-patches qmake.exe, downloads fixed Linux directories into the toolchain's
 * sysroot, writes a mkspecs directory and writes a qmake.bat launcher. The worker never touches
 * controls directly. It writes status, byte counts and log lines into fields, and the UI-thread
 * timer copies them into the controls. Completion or failure is marshalled back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using VisualTTY;

public class SysrootSetupForm : BaseForm2
{
    /// <summary>
    /// SSH session chosen in btnSelectHost_Click; the form owns it and disposes it on replacement
    /// or when the form is disposed.
    /// </summary>
    private SshConnection remote;
    /// <summary>
    /// Stage text written by the transfer callback on the worker thread and read by the timer tick.
    /// </summary>
    private string status;
    /// <summary>
    /// Sysroot prefix removed from transfer paths so the log shows paths as they are on the Linux
    /// machine.
    /// </summary>
    private string currentSysroot;
    /// <summary>
    /// Byte counters from the last progress report; processed &gt; total or total == 0 switches the
    /// bar to marquee.
    /// </summary>
    private long processed;
    private long total;
    /// <summary>
    /// Set by Cancel while a run is active; checked only inside OnTransferProgress, so cancellation
    /// takes effect at the next transfer progress report.
    /// </summary>
    private bool cancelPressed;
    /// <summary>
    /// Label of the directory being synchronized, e.g. "/usr/lib (3/4)", set through
    /// WatchedDirName.
    /// </summary>
    private string watchedName = "sysroot";
    /// <summary>
    /// Shared log buffer; the worker appends and the timer reads, so every access takes a lock on
    /// this object.
    /// </summary>
    private StringBuilder lines = new StringBuilder();

    /// <summary>
    /// Signature shared by LogError and WatchedDirName when they are passed to GCCRaspberryRoot as
    /// plain callbacks.
    /// </summary>
    public delegate void LogCallback(string line);

    public SysrootSetupForm()
    {
        InitializeComponent();
        // The progress panel covers the input controls, so it stays hidden until a run starts.
        pnlProgress.Visible = false;
        Disposed += new EventHandler(QtRaspberryCrossToolForm_Disposed);
    }

    /// <summary>
    /// Releases the SSH session when the form goes away, so a connection is not left open after the
    /// window closes.
    /// </summary>
    void QtRaspberryCrossToolForm_Disposed(object sender, EventArgs e)
    {
        if (remote != null)
        {
            remote.Dispose();
            remote = null;
        }
    }

    /// <summary>
    /// Runs on the UI thread. It locks the input, clears the log, starts the polling timer and
    /// starts the worker thread; any failure before the thread starts is shown in a message box.
    /// </summary>
    protected void StartPreparation(string toolchainDir, string gccExe, string sysroot, string target, string qmakePath)
    {
        try
        {
            // Defensive check: btnMake_Click tests this too, but the method is protected and can
            // be called from elsewhere.
            if (remote == null)
            {
                throw new Exception("Please select a Linux computer you are targeting with the cross-toolchain.");
            }
            pnlProgress.Visible = true;
            btnMake.Enabled = false;

            string hostName = txtLinuxMachine.Text;
            // Remote directories copied into the sysroot; each one must start with "/" or
            // GCCRaspberryRoot skips it.
            string[] watchedPaths = new[] { "/lib", "/usr/include/qt4", "/usr/lib", "/usr/share/qt4/mkspecs" };
            // Passed on as the negation of UseTarArchive, so transfers use a tar archive.
            bool noArchive = false;

            this.txtProgress.Text = "";
            // Reset under the lock because a worker from an earlier run could still be appending.
            lock (lines)
            {
                lines.Length = 0;
            }
            progressUpdateTimer.Enabled = true;
            cancelPressed = false;

            // The build runs off the UI thread so the timer can keep repainting progress;
            // StartToolchainBuild reports back with BeginInvoke.
            new Thread(new ThreadStart(delegate()
            {
                StartToolchainBuild(sysroot, watchedPaths, noArchive, hostName, qmakePath, gccExe, target);
            })).Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Message handler for the transfer; it can fire on the worker thread, so it only appends under
    /// the lock and never touches controls.
    /// </summary>
    void LogOutput(object sender, string line)
    {
        lock (lines)
        {
            lines.AppendLine(line);
        }
    }

    /// <summary>
    /// Progress handler called by the transfer on the worker thread. Throwing
    /// OperationCanceledException here is the only way Cancel stops a download; GCCRaspberryRoot
    /// lets that exception through instead of logging it.
    /// </summary>
    void OnTransferProgress(SshDirectoryTransfer.ProgressInfo progress)
    {
        if (cancelPressed)
        {
            throw new OperationCanceledException();
        }

        string relativePath = progress.Path;
        if (relativePath != null && relativePath.StartsWith(currentSysroot, StringComparison.InvariantCultureIgnoreCase))
        {
            relativePath = relativePath.Substring(currentSysroot.Length).Replace('\\', '/');
        }

        switch (progress.Kind)
        {
            case SshDirectoryTransfer.ProgressKind.Scanning:
                status = string.Format("Scanning {0}...", watchedName);
                break;
            case SshDirectoryTransfer.ProgressKind.Synchronizing:
                status = string.Format("Synchronizing {0}...", watchedName);
                if (relativePath != null)
                {
                    lock (lines)
                    {
                        lines.AppendLine(relativePath);
                    }
                }
                break;
            case SshDirectoryTransfer.ProgressKind.DownloadingLinks:
                status = string.Format("Downloading external symbolic link targets for {0}...", watchedName);
                break;
        }
        // Plain field writes, read without a lock by progressUpdateTimer_Tick.
        processed = progress.BytesDone;
        total = progress.BytesTotal;
    }

    /// <summary>
    /// Error and milestone logger for the worker. It posts the append to the UI thread and skips it
    /// if the form has been disposed.
    /// </summary>
    void LogError(string line)
    {
        if (!IsDisposed) this.BeginInvoke(new ThreadStart(delegate()
        {
            lock (lines)
            {
                lines.AppendLine(line);
            }
        }));
    }

    void WatchedDirName(string obj)
    {
        watchedName = obj;
    }

    /// <summary>
    /// Copies no file itself; it rewrites qmakeTarget in place. Each known "qt_xxxpath=" key found
    /// in the binary is followed by the new value and a zero byte, which changes qmake's built-in
    /// paths without changing the file length.
    /// </summary>
    public static void PatchQmakeBinary(string qmakeTarget, string toolchainDir, string Sysroot, string target, int qtVersion)
    {
        string sysrootLib = Path.Combine(Sysroot, "lib");
        string sysrootUsrLib = Path.Combine(Sysroot, "usr", "lib");

        string localQtLibPath;
        // The target name is passed as the Qt library subfolder name, e.g. "arm-linux-gnueabihf"
        // for sysroot\lib\arm-linux-gnueabihf.
        QMakePatchQtInstallPath(qtVersion, target, Sysroot, sysrootLib, sysrootUsrLib, out localQtLibPath);
        string localQtHeaderPath;
        QMakePatchQtIncludePath(qtVersion, target, Sysroot, out localQtHeaderPath);

        var QMAKE_PATCH_STRINGS = QMakePatchQtPatchStrings(qtVersion, target, toolchainDir, Sysroot, localQtLibPath, localQtHeaderPath);

        byte[] runQmakeExecutableNew; // New executable contents will be built here.
        runQmakeExecutableNew = File.ReadAllBytes(qmakeTarget);

        // Patch executable:
        foreach (string key in QMAKE_PATCH_STRINGS.Keys)
        {
            // Only the first occurrence of each key is patched; a key missing from the binary is
            // skipped quietly.
            int binaryIndex = FindBytes(runQmakeExecutableNew, key);
            if (binaryIndex < 0)
            {
                continue;
            }

            // The key is written again at its own offset, so the value lands right after it.
            // Example: "qt_prfxpath=" (12 bytes) plus "C:/tc/sysroot/lib" (17 bytes) writes 29
            // bytes, then 0 at index+29.
            if (!ReplaceBytes(runQmakeExecutableNew, binaryIndex, key + QMAKE_PATCH_STRINGS[key]))
            {
                throw new Exception("Cannot replace " + key + " in " + qmakeTarget + "!");
            }
        }
        // The whole patched image is written back only after every key has succeeded; a failed
        // replace throws before anything is written.
        File.WriteAllBytes(qmakeTarget, runQmakeExecutableNew);
    }

    /// <summary>
    /// Builds the key-to-value table for PatchQmakeBinary with every backslash turned into "/". The
    /// Qt 5 keys are added only when qtVersion is 5. Adding the same key twice would throw, so each
    /// key appears once per branch.
    /// </summary>
    private static Dictionary<string, string> QMakePatchQtPatchStrings(
        int qtVersion, string sysrootQtInstallationFolderName,
        string binPath, string Sysroot,
        string localQtLibPath, string localQtHeaderPath)
    {
        // Replace QMake's builtin settings.
        var QMAKE_PATCH_STRINGS = new Dictionary<string, string>();

        QMAKE_PATCH_STRINGS.Add("qt_prfxpath=", localQtLibPath.Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_epfxpath=", localQtLibPath.Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_hdrspath=", localQtHeaderPath.Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_libspath=", localQtLibPath.Replace('\\', '/'));
        // This parameter receives toolchainDir from PatchQmakeBinary, so the binaries path points
        // at the toolchain root.
        QMAKE_PATCH_STRINGS.Add("qt_binspath=", binPath.Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_stngpath=", Path.Combine(Sysroot, "etc\\xdg").Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_docspath=", Path.Combine(Sysroot, string.Format("usr\\share\\qt{0}\\doc", qtVersion)).Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_datapath=", Path.Combine(Sysroot, string.Format("usr\\share\\qt{0}", qtVersion)).Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_trnspath=", Path.Combine(Sysroot, string.Format("usr\\share\\qt{0}\\translations", qtVersion)).Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_plugpath=", Path.Combine(Sysroot, string.Format("usr\\lib\\{0}\\qt{1}\\plugins", sysrootQtInstallationFolderName, qtVersion)).Replace('\\', '/'));
        QMAKE_PATCH_STRINGS.Add("qt_impspath=", Path.Combine(Sysroot, string.Format("usr\\lib\\{0}\\qt{1}\\imports", sysrootQtInstallationFolderName, qtVersion)).Replace('\\', '/'));

        if (qtVersion == 5)
        {
            QMAKE_PATCH_STRINGS.Add("qt_lbexpath=", binPath.Replace('\\', '/'));

            QMAKE_PATCH_STRINGS.Add("qt_hbinpath=", binPath.Replace('\\', '/'));
            QMAKE_PATCH_STRINGS.Add("qt_hlibpath=", localQtLibPath.Replace('\\', '/'));
            QMAKE_PATCH_STRINGS.Add("qt_qml2path=", Path.Combine(localQtLibPath, string.Format("qt{0}\\qml", qtVersion)).Replace('\\', '/'));
            QMAKE_PATCH_STRINGS.Add("qt_adatpath=", Path.Combine(localQtLibPath, string.Format("qt{0}", qtVersion)).Replace('\\', '/'));
            QMAKE_PATCH_STRINGS.Add("qt_hdatpath=", Path.Combine(localQtLibPath, string.Format("qt{0}", qtVersion)).Replace('\\', '/'));
            QMAKE_PATCH_STRINGS.Add("qt_tstspath=", Path.Combine(Sysroot, "usr\\tests").Replace('\\', '/'));
            QMAKE_PATCH_STRINGS.Add("qt_hpfxpath=", Path.Combine(Sysroot, "usr").Replace('\\', '/'));
            // An empty value still gets a zero byte after the key, which empties the built-in
            // setting.
            QMAKE_PATCH_STRINGS.Add("qt_ssrtpath=", "");
            QMAKE_PATCH_STRINGS.Add("qt_targspec=", "linux-g++");
            QMAKE_PATCH_STRINGS.Add("qt_xmplpath=",
                Path.Combine(Sysroot, string.Format("usr\\lib\\{0}\\qt{1}\\examples", sysrootQtInstallationFolderName, qtVersion)).Replace('\\', '/'));
        }
        else if (qtVersion == 4)
        {
            QMAKE_PATCH_STRINGS.Add("qt_xmplpath=",
                Path.Combine(Sysroot, string.Format("usr\\lib\\qt{0}\\examples", qtVersion)).Replace('\\', '/'));
        }

        return QMAKE_PATCH_STRINGS;
    }

    /// <summary>
    /// Picks the Qt header directory in the sysroot. Qt 4 uses usr\include\qt4 and Qt 5 uses
    /// usr\include\&lt;folder&gt;\qt5. Any other version takes the first usr\include\qt* directory
    /// found, or falls back to the Qt 4 layout.
    /// </summary>
    private static void QMakePatchQtIncludePath(int qtVersion, string sysrootLibFolder, string Sysroot, out string localQtHeaderPath)
    {
        if (qtVersion == 4)
        {
            localQtHeaderPath = string.Format("{0}\\usr\\include\\qt{1}", Sysroot, qtVersion);
        }
        else if (qtVersion == 5)
        {
            localQtHeaderPath = string.Format("{0}\\usr\\include\\{1}\\qt{2}", Sysroot, sysrootLibFolder, qtVersion);
        }
        else
        {
            try
            {
                string[] includeFolders = Directory.GetDirectories(string.Format("{0}\\usr\\include", Sysroot), "qt*");
                if (includeFolders.Length < 1)
                {
                    // Thrown only to reach the catch below, which also handles a missing
                    // usr\include directory.
                    throw new Exception("No feasible QT include directories found. Reverting to default directory.");
                }
                localQtHeaderPath = includeFolders[0];
            }
            catch
            {
                localQtHeaderPath = string.Format("{0}\\usr\\include\\qt{1}", Sysroot, 4);
            }
        }
    }

    /// <summary>
    /// Finds the directory that holds the Qt libraries and never leaves the out value null. It
    /// tries, in order: the named subfolder of lib (Qt 4) or of usr\lib (Qt 5), then
    /// lib\&lt;sysroot parent folder name&gt;, then a recursive search for libQt*.so, and finally
    /// lib itself.
    /// </summary>
    private static void QMakePatchQtInstallPath(int qtVersion, string sysrootLibFolder,
        string Sysroot, string sysrootLib, string sysrootUsrLib,
        out string localQtLibPath)
    {
        if (qtVersion == 4 && !string.IsNullOrEmpty(sysrootLibFolder) && Directory.Exists(Path.Combine(sysrootLib, sysrootLibFolder)))
        {
            localQtLibPath = Path.Combine(sysrootLib, sysrootLibFolder);
        }
        else if (qtVersion == 5 && !string.IsNullOrEmpty(sysrootLibFolder) && Directory.Exists(Path.Combine(sysrootUsrLib, sysrootLibFolder)))
        {
            localQtLibPath = Path.Combine(sysrootUsrLib, sysrootLibFolder);
        }
        else
        {
            localQtLibPath = null;
            try
            {
                // Example: Sysroot "C:\tc\arm-linux-gnueabihf\sysroot" gives
                // "arm-linux-gnueabihf", so lib\arm-linux-gnueabihf is checked.
                string sysrootParentName = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(Sysroot));
                if (Directory.Exists(Path.Combine(sysrootLib, sysrootParentName)))
                {

                    localQtLibPath = Path.Combine(sysrootLib, sysrootParentName);
                }
            }
            catch
            {
            }
            if (localQtLibPath == null)
            {
                try
                {
                    // The break below only leaves the inner loop, so a match under usr\lib
                    // replaces an earlier one found under lib.
                    foreach (string usrLibOrLibFolder in new[] { sysrootLib, sysrootUsrLib })
                    {
                        foreach (string path in Directory.GetFiles(usrLibOrLibFolder, "libQt*.so", SearchOption.AllDirectories))
                        {
                            string dirName = Path.GetDirectoryName(path);
                            // Accepts a library only if its folder is more than 4 characters
                            // longer than the root. Example: root "C:\s\lib" (8) accepts
                            // "C:\s\lib\armhf" (14) but not "C:\s\lib\arm" (12).
                            if (dirName.Length > usrLibOrLibFolder.Length + 4)
                            {
                                localQtLibPath = dirName;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            if (localQtLibPath == null)
            {
                localQtLibPath = sysrootLib;
            }
        }
    }

    /// <summary>
    /// Example: ("C:\Tools", 4) gives "C:\Tools\Qt\v4"; version 0 gives "C:\Tools\Qt\Other".
    /// </summary>
    public static string QtInstallPath(string basePath, int qtVersion)
    {
        string name;
        if (qtVersion == 0)
        {
            name = "Other";
        }
        else
        {
            name = "v" + qtVersion;
        }
        return string.Format(@"{0}\Qt\{1}", basePath, name);
    }

    /// <summary>
    /// Generates the qmake.conf and qplatformdefs.h files of a mkspecs directory.
    /// </summary>
    public static void WriteMkspecs(string outputPath, int qtVersion,
        string gccPath,
        string gXXPath,
        string arPath,
        string objCopyPath,
        string stripPath,
        string qmakeDir,
        string sysrootPath)
    {
        // Every path is written with "/" because qmake reads these values; the Windows shell
        // commands below are written literally.
        qmakeDir = qmakeDir.Replace('\\', '/');
        sysrootPath = sysrootPath.Replace('\\', '/');
        gccPath = gccPath.Replace('\\', '/');
        gXXPath = gXXPath.Replace('\\', '/');
        arPath = arPath.Replace('\\', '/');
        objCopyPath = objCopyPath.Replace('\\', '/');
        stripPath = stripPath.Replace('\\', '/');
        Directory.CreateDirectory(outputPath);

        // This spec borrows the platform definitions of the stock linux-g++ spec, which must exist
        // next to outputPath.
        File.WriteAllText(Path.Combine(outputPath, "qplatformdefs.h"), "#include \"../linux-g++/qplatformdefs.h\"\r\n");
        // File.CreateText overwrites an existing qmake.conf, so each run rewrites it completely.
        using (StreamWriter writer = File.CreateText(Path.Combine(outputPath, "qmake.conf")))
        {
            writer.WriteLine(@"#Generated QT specs file for cross-compiling");
            writer.WriteLine();

            writer.WriteLine(@"MAKEFILE_GENERATOR      = UNIX");
            writer.WriteLine(@"TARGET_PLATFORM         = unix");
            writer.WriteLine(@"TEMPLATE                = app");
            writer.WriteLine(@"CONFIG                  += qt warn_on release incremental link_prl");
            writer.WriteLine(@"QT                      += core gui");
            writer.WriteLine(@"QMAKE_INCREMENTAL_STYLE = sublib");
            writer.WriteLine();
            writer.WriteLine(@"QMAKE_DIR_SEP = /");
            writer.WriteLine(@"QMAKE_EXT_OBJ = .o");
            writer.WriteLine();
            writer.WriteLine(@"include(../common/linux.conf)");
            writer.WriteLine(@"include(../common/gcc-base-unix.conf)");
            writer.WriteLine(@"include(../common/g++-unix.conf)");
            writer.WriteLine();
            writer.WriteLine(@"# modifications to g++.conf");
            writer.WriteLine(@"QMAKE_CC                = {0}",
                gccPath);
            writer.WriteLine(@"QMAKE_CXX               = {0}",
                gXXPath);
            writer.WriteLine(@"QMAKE_LINK              = {0}",
                gXXPath);
            writer.WriteLine(@"QMAKE_LINK_SHLIB        = {0}",
                gXXPath);
            writer.WriteLine();
            writer.WriteLine(@"# modifications to linux.conf");
            writer.WriteLine(@"QMAKE_AR                = {0} cqs",
                arPath);
            writer.WriteLine(@"QMAKE_OBJCOPY           = {0}",
                objCopyPath);
            writer.WriteLine(@"QMAKE_STRIP             = {0}",
                stripPath);
            writer.WriteLine();
            // Copy, delete and mkdir use cmd.exe commands because the generated Makefiles run on
            // the Windows build machine.
            writer.WriteLine("QMAKE_COPY\t\t\t\t= copy /y");
            writer.WriteLine("QMAKE_COPY_DIR\t\t\t= xcopy /s /q /y /i");
            writer.WriteLine(@"QMAKE_MKDIR_CMD = if not exist \""%1\"" mkdir \""%1\"" & if not exist \""%1\"" exit 1");
            writer.WriteLine("QMAKE_MOVE\t\t\t\t= move");
            writer.WriteLine("QMAKE_DEL_FILE\t\t\t= del");
            writer.WriteLine("QMAKE_MKDIR\t\t\t\t= mkdir");
            writer.WriteLine("QMAKE_DEL_DIR\t\t\t= rmdir");
            writer.WriteLine();
            // The Windows Qt tools are taken from the folder of the qmake.exe the user chose, not
            // from the patched copy in the toolchain.
            writer.WriteLine("QMAKE_MOC\t\t\t\t= {0}/moc.exe",
                qmakeDir);
            writer.WriteLine("QMAKE_UIC\t\t\t\t= {0}/uic.exe",
                qmakeDir);
            writer.WriteLine("QMAKE_IDC\t\t\t\t= {0}/idc.exe",
                qmakeDir);
            writer.WriteLine("QMAKE_RCC\t\t\t\t= {0}/rcc.exe",
                qmakeDir);
            writer.WriteLine();
            writer.WriteLine(@"QMAKE_CFLAGS += -Wno-psabi");
            writer.WriteLine(@"QMAKE_CXXFLAGS += -Wno-psabi");
            writer.WriteLine("QMAKE_LIBDIR_QT       = {0}/usr/lib",
                sysrootPath);
            writer.WriteLine(@"load(qt_config)");
        }
    }

    /// <summary>
    /// Worker-thread entry. It records the sysroot for path trimming, runs the whole pipeline and
    /// then posts either a success message that closes the form or an error message that restores
    /// the input controls.
    /// </summary>
    protected void StartToolchainBuild(string sysroot, string[] subpaths, bool noArchive, string host, string qmakePath, string gccExe, string target)
    {
        ThreadStart completedTask;
        try
        {
            currentSysroot = sysroot;

            GCCRaspberryRoot(sysroot, subpaths, noArchive, host,
                qmakePath, gccExe, target, remote,
                new LogCallback(LogError),
                new MessageHandler<object, string>(LogOutput),
                new SshDirectoryTransfer.ProgressHandler(OnTransferProgress),
                new LogCallback(WatchedDirName));

            // The action is built here but shown only after the try, so a single BeginInvoke
            // covers both outcomes.
            completedTask = new ThreadStart(delegate()
            {
                MessageBox.Show("The cross-toolchain is now ready to build QT apps. Run " + Path.GetDirectoryName(gccExe) + "\\qmake.bat <YourProject.pro> to generate a Makefile for your project.", "Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            });
        }
        catch (Exception e)
        {
            // A cancellation also ends here, since OperationCanceledException comes through
            // GCCRaspberryRoot unchanged.
            completedTask = new ThreadStart(delegate()
            {
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                pnlProgress.Visible = false;
                btnMake.Enabled = true;
                progressUpdateTimer.Enabled = false;
            });
        }
        // Skipped if the form was closed while the worker ran; BeginInvoke on a disposed form
        // would throw.
        if (!IsDisposed) BeginInvoke(completedTask);
    }

    /// <summary>
    /// Runs the steps in a fixed order: patch qmake, synchronize the directories, write the sysroot
    /// info file, write mkspecs and write qmake.bat. The mkspecs and batch file point into the
    /// sysroot, so they come after the download.
    /// </summary>
    private static void GCCRaspberryRoot(string sysrootPath, string[] extraPaths, bool noArchive, string hostName, string qmakePath, string gccPath, string target, SshConnection remote, LogCallback logger, MessageHandler<object, string> messageHandler, SshDirectoryTransfer.ProgressHandler progressHandler, LogCallback directoryCallback)
    {
        // Example: "C:\tc\bin\arm-linux-gnueabihf-gcc.exe" gives toolchainDir "C:\tc" and
        // localQmake "C:\tc\bin\qmake.exe"; the copy overwrites any earlier patched qmake.
        string toolchainDir = Path.GetDirectoryName(Path.GetDirectoryName(gccPath));
        string localQmake = Path.Combine(toolchainDir, "bin", "qmake.exe");
        File.Copy(qmakePath, localQmake, true);
        // Qt version 4 is fixed here, which matches the qt4 paths and mkspecs location used below.
        PatchQmakeBinary(localQmake, toolchainDir, sysrootPath, target, 4);
        if (logger != null)
        {
            logger("----------");
            logger("Done patching qmake.exe");
        }

        string sysrootInfoFile = Path.Combine(sysrootPath, SysrootInfo.FileName);
        // "/tmp" is passed as the transfer's remote working directory.
        SshDirectoryTransfer transfer = new SshDirectoryTransfer(remote, "/tmp");
        transfer.UseTarArchive = !noArchive;
        if (messageHandler != null)
        {
            transfer.Message += messageHandler;
        }
        if (progressHandler != null)
        {
            transfer.Progress += progressHandler;
        }

        int done = 0;
        try
        {
            // The old info file is removed first, so an interrupted run does not leave a file
            // describing a finished synchronization; failures to delete are ignored.
            if (File.Exists(sysrootInfoFile))
            {
                File.Delete(sysrootInfoFile);
            }
        }
        catch
        {
        }

        foreach (string remotePath in extraPaths)
        {
            if (directoryCallback != null)
            {
                // The counter goes up even for entries that are skipped below, so the "(n/total)"
                // label always counts every entry.
                directoryCallback(string.Format("{0} ({1}/{2})", remotePath, ++done, extraPaths.Length));
            }
            if (!string.IsNullOrEmpty(remotePath) && remotePath.StartsWith("/"))
            {
                string localPath = (sysrootPath + remotePath).Replace('/', Path.DirectorySeparatorChar);
                try
                {
                    transfer.DownloadDirectory(remotePath, localPath, null, null, false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    logger(ex.Message);
                }
            }
        }

        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SysrootInfo));
            using (FileStream stream = File.Create(sysrootInfoFile))
            {
                // Records when and from which host the sysroot was filled and which directories
                // were taken; write failures are ignored.
                serializer.Serialize(stream, new SysrootInfo { UpdateTime = DateTime.Now, HostNameOfOrigin = hostName, SynchronizedDirectories = extraPaths });
            }
        }
        catch
        {
        }

        if (logger != null)
        {
            logger("----------");
            logger("Done updating sysroot");
        }

        // The mkspecs folder is named after the target, and QMAKESPEC in qmake.bat points at it.
        string mkspecsDir = sysrootPath + "/usr/share/qt4/mkspecs/" + target;
        // The other tool names come from the gcc name by swapping the "-gcc.exe" suffix;
        // btnMake_Click checks that suffix (ignoring case), but Replace matches it only in this
        // exact case.
        WriteMkspecs(mkspecsDir, 4, gccPath,
            gccPath.Replace("-gcc.exe", "-g++.exe"),
            gccPath.Replace("-gcc.exe", "-ar.exe"),
            gccPath.Replace("-gcc.exe", "-objcopy.exe"),
            gccPath.Replace("-gcc.exe", "-strip.exe"),
            Path.GetDirectoryName(qmakePath), sysrootPath);
        if (logger != null)
        {
            logger("----------");
            logger("Done creating mkspecs");
            logger("----------");
            logger("Finished. Done creating cross-toolchain");
        }

        // Writes qmake.bat next to the patched qmake.exe. It sets QMAKESPEC, adds the gcc folder
        // to PATH and passes all its arguments through with %*.
        File.WriteAllText(Path.ChangeExtension(localQmake, ".bat"),
            string.Format("@echo off\r\nset QMAKESPEC={0}\r\nset PATH=%PATH%;{1}\r\n{2} %*\r\n",
                mkspecsDir.Replace('\\', '/'), Path.GetDirectoryName(gccPath), localQmake));
    }

    /// <summary>
    /// Recursive copy: files first, then each subdirectory into a folder of the same name under
    /// targetPath. overwriteExisting is passed to every FileInfo.CopyTo call.
    /// </summary>
    public static void CopyDirectory(string sourcePath, string targetPath, bool copySubDirs, bool overwriteExisting)
    {
        // Get the subdirectories for the specified directory.
        DirectoryInfo dir = new DirectoryInfo(sourcePath);
        DirectoryInfo[] dirs = dir.GetDirectories();

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: "
                + sourcePath);
        }

        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        // Get the files in the directory and copy them to the new location.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            string tempPath = Path.Combine(targetPath, file.Name);
            file.CopyTo(tempPath, overwriteExisting);
        }

        // If copying subdirectories, copy them and their contents to new location.
        if (copySubDirs)
        {
            foreach (DirectoryInfo subdir in dirs)
            {
                string sourceSubDirsPath = Path.Combine(targetPath, subdir.Name);
                CopyDirectory(subdir.FullName, sourceSubDirsPath, copySubDirs, overwriteExisting);
            }
        }
    }

    /// <summary>
    /// Naive forward scan that returns the offset of the first match of the pattern's UTF-8 bytes.
    /// It returns -1 for a null or empty pattern, a null or empty source, no match, or a pattern
    /// longer than the source, in which case the loop never runs.
    /// </summary>
    public static int FindBytes(byte[] source, string pattern)
    {
        // Return -1 in case of abnormal sequence or error
        if (string.IsNullOrEmpty(pattern) || source == null || source.Length == 0)
        {
            return -1;
        }

        // The pattern is compared to the raw bytes in its UTF8 form.
        byte[] patternUtf8AsBytes = Encoding.UTF8.GetBytes(pattern);

        // The upper bound keeps index + currentLetterIndex inside the array; e.g. a 10-byte source
        // and a 3-byte pattern try offsets 0 to 7.
        for (int index = 0; index <= source.Length - patternUtf8AsBytes.Length; index++)
        {
            bool match = true;
            for (int currentLetterIndex = 0; currentLetterIndex < patternUtf8AsBytes.Length; currentLetterIndex++)
            {
                if (source[index + currentLetterIndex] != patternUtf8AsBytes[currentLetterIndex])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Overwrites bytes in place and appends a zero byte. The check requires index + byteCount &lt;
    /// source.Length, so the terminator also fits; otherwise it returns false and changes nothing.
    /// </summary>
    public static bool ReplaceBytes(byte[] source, int index, string s)
    {
        if (string.IsNullOrEmpty(s) || index < 0 || index >= source.Length || (index + Encoding.UTF8.GetByteCount(s)) >= source.Length)
        {
            return false;
        }

        // The string is written in its UTF8 form.
        byte[] stringUtf8 = Encoding.UTF8.GetBytes(s);
        for (int targetPosition = index; targetPosition < (index + stringUtf8.Length); targetPosition++)
        {
            source[targetPosition] = stringUtf8[targetPosition - index];
        }

        // null-terminate
        source[index + stringUtf8.Length] = 0;

        return true;
    }

    void btnLocalFile_Click(object sender, EventArgs e)
    {
        // The path already in the box is offered as the starting file.
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.FileName = txtLocalFile.Text;
        dlg.Filter = "qmake.exe | qmake.exe";
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            txtLocalFile.Text = dlg.FileName;
        }
    }

    void btnSelectHost_Click(object sender, EventArgs e)
    {
        HostSelectionForm form = new HostSelectionForm(false);
        form.SelectHost();
        // Cancelling the host dialog leaves the current session and host name unchanged.
        if (form.SelectedSshSettings == null || form.SelectedSession == null)
        {
            return;
        }
        if (remote != null)
        {
            // The old session is disposed before the new one replaces it, since the form owns
            // whichever session is current.
            remote.Dispose();
        }
        remote = form.SelectedSession;
        txtLinuxMachine.Text = form.SelectedSshSettings.HostName;
    }

    /// <summary>
    /// Checks every input in order and stops at the first failure. btnMake has DialogResult OK, so
    /// each failure sets the form's DialogResult back to None to keep a modal dialog open.
    /// </summary>
    void btnMake_Click(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(txtLocalFile.Text))
        {
            DialogResult = DialogResult.None;
            MessageBox.Show("The qmake.exe must be selected!", "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!File.Exists(txtLocalFile.Text))
        {
            DialogResult = DialogResult.None;
            MessageBox.Show(string.Format("The file \"{0}\" does not exist!", txtLocalFile.Text), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (string.IsNullOrEmpty(txtGcc.Text))
        {
            DialogResult = DialogResult.None;
            MessageBox.Show("The cross-toolchain's directory must be selected!", "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!File.Exists(txtGcc.Text))
        {
            DialogResult = DialogResult.None;
            MessageBox.Show(string.Format("The directory \"{0}\" does not exist!", txtGcc.Text), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Example: gcc "C:\tc\bin\arm-linux-gnueabihf-gcc.exe" and target "arm-linux-gnueabihf"
        // give sysroot "C:\tc\arm-linux-gnueabihf\sysroot", which must already exist.
        string toolchainDir = Path.GetDirectoryName(Path.GetDirectoryName(txtGcc.Text));
        string sysroot = Path.Combine(toolchainDir, txtTarget.Text, "sysroot");
        if (!txtGcc.Text.EndsWith("-gcc.exe", StringComparison.InvariantCultureIgnoreCase))
        {
            DialogResult = DialogResult.None;
            MessageBox.Show(string.Format("Gcc executable name should end with \"-gcc.exe\"", txtGcc.Text), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!Directory.Exists(sysroot))
        {
            DialogResult = DialogResult.None;
            MessageBox.Show(string.Format("The directory \"{0}\" does not exist!", sysroot), "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (remote == null)
        {
            DialogResult = DialogResult.None;
            MessageBox.Show("Please specify the Linux machine you are targeting!", "SmarTTY", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        StartPreparation(toolchainDir, txtGcc.Text, sysroot, txtTarget.Text, txtLocalFile.Text);
    }

    /// <summary>
    /// Runs on the UI thread while a run is active. It copies the worker's fields into the label
    /// and progress bar and replaces the whole log box with the buffer, scrolled to the end.
    /// </summary>
    void progressUpdateTimer_Tick(object sender, EventArgs e)
    {
        long done = processed;
        long all = total;
        string text = status;
        if (all == 0 || done > all)
        {
            progressBar1.Style = ProgressBarStyle.Marquee;
        }
        else
        {
            progressBar1.Style = ProgressBarStyle.Continuous;
            // Example: done 50, all 200 and the default Maximum of 100 give Value 50*100/200 = 25;
            // multiplying before dividing keeps the integer result from truncating to zero.
            progressBar1.Value = (int)(done * progressBar1.Maximum / all);
            text += string.Format(" [{0}B/{1}B]", TextHelpers.FormatByteSize(done, false), TextHelpers.FormatByteSize(all, false));
        }
        lblCurrentStage.Text = text;

        string log;
        lock (lines)
        {
            log = lines.ToString();
        }
        txtProgress.Text = log;
        txtProgress.SelectionStart = log.Length;
        txtProgress.SelectionLength = 0;
        txtProgress.ScrollToCaret();
    }

    /// <summary>
    /// With the Make button enabled, no run is active, so Cancel closes the form; during a run it
    /// only raises the flag that OnTransferProgress checks.
    /// </summary>
    void btnCancel_Click(object sender, EventArgs e)
    {
        if (btnMake.Enabled)
        {
            Close();
            return;
        }
        cancelPressed = true;
    }

    void btnGcc_Click(object sender, EventArgs e)
    {
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.FileName = txtGcc.Text;
        dlg.Filter = "GCC executables|*-gcc.exe";
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            txtGcc.Text = dlg.FileName;
        }
    }

    /// <summary>
    /// Derives the GNU target from the gcc file name. Example: "arm-linux-gnueabihf-gcc.exe"
    /// becomes "arm-linux-gnueabihf" by cutting at the last '-'; names with no '-' leave the target
    /// unchanged.
    /// </summary>
    void txtGcc_TextChanged(object sender, EventArgs e)
    {
        try
        {
            string name = Path.GetFileNameWithoutExtension(txtGcc.Text);
            int index = name.LastIndexOf('-');
            if (index != -1)
            {
                txtTarget.Text = name.Substring(0, index);
            }
        }
        catch
        {
        }
    }

    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Disposes the designer components, including the progress timer, before the base form; the
    /// SSH session is released separately by the Disposed handler.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. The progress panel sits at the same place as the inputs and starts hidden;
    /// btnMake and btnCancel are the form's Accept and Cancel buttons.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SysrootSetupForm));
        this.btnLocalFile = new System.Windows.Forms.Button();
        this.txtLocalFile = new System.Windows.Forms.TextBox();
        this.label1 = new System.Windows.Forms.Label();
        this.txtGcc = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.txtLinuxMachine = new System.Windows.Forms.TextBox();
        this.btnSelectHost = new System.Windows.Forms.Button();
        this.label3 = new System.Windows.Forms.Label();
        this.btnMake = new System.Windows.Forms.Button();
        this.btnCancel = new System.Windows.Forms.Button();
        this.pnlProgress = new System.Windows.Forms.Panel();
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
        this.txtProgress = new System.Windows.Forms.TextBox();
        this.lblCurrentStage = new System.Windows.Forms.Label();
        this.progressUpdateTimer = new System.Windows.Forms.Timer(this.components);
        this.label4 = new System.Windows.Forms.Label();
        this.btnGcc = new System.Windows.Forms.Button();
        this.txtTarget = new System.Windows.Forms.TextBox();
        this.label5 = new System.Windows.Forms.Label();
        this.pnlProgress.SuspendLayout();
        this.SuspendLayout();
        // 
        // btnLocalFile
        // 
        this.btnLocalFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnLocalFile.Image = ((System.Drawing.Image)(resources.GetObject("btnLocalFile.Image")));
        this.btnLocalFile.Location = new System.Drawing.Point(389, 59);
        this.btnLocalFile.Name = "btnLocalFile";
        this.btnLocalFile.Size = new System.Drawing.Size(33, 23);
        this.btnLocalFile.TabIndex = 2;
        this.btnLocalFile.UseVisualStyleBackColor = true;
        this.btnLocalFile.Click += new System.EventHandler(this.btnLocalFile_Click);
        // 
        // txtLocalFile
        // 
        this.txtLocalFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtLocalFile.Location = new System.Drawing.Point(12, 62);
        this.txtLocalFile.Name = "txtLocalFile";
        this.txtLocalFile.Size = new System.Drawing.Size(382, 20);
        this.txtLocalFile.TabIndex = 1;
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(13, 44);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(192, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Local Windows qmake.exe for MinGW:";
        // 
        // txtGcc
        // 
        this.txtGcc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtGcc.Location = new System.Drawing.Point(12, 103);
        this.txtGcc.Name = "txtGcc";
        this.txtGcc.Size = new System.Drawing.Size(382, 20);
        this.txtGcc.TabIndex = 3;
        this.txtGcc.TextChanged += new System.EventHandler(this.txtGcc_TextChanged);
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(9, 85);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(240, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "GCC executable from cross-compilation toolchain:";
        // 
        // txtLinuxMachine
        // 
        this.txtLinuxMachine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtLinuxMachine.Location = new System.Drawing.Point(12, 183);
        this.txtLinuxMachine.Name = "txtLinuxMachine";
        this.txtLinuxMachine.ReadOnly = true;
        this.txtLinuxMachine.Size = new System.Drawing.Size(341, 20);
        this.txtLinuxMachine.TabIndex = 5;
        // 
        // btnSelectHost
        // 
        this.btnSelectHost.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnSelectHost.Location = new System.Drawing.Point(347, 181);
        this.btnSelectHost.Name = "btnSelectHost";
        this.btnSelectHost.Size = new System.Drawing.Size(75, 23);
        this.btnSelectHost.TabIndex = 6;
        this.btnSelectHost.Text = "Select...";
        this.btnSelectHost.UseVisualStyleBackColor = true;
        this.btnSelectHost.Click += new System.EventHandler(this.btnSelectHost_Click);
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(9, 167);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(131, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "Targeted remote machine:";
        // 
        // btnMake
        // 
        this.btnMake.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnMake.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.btnMake.Location = new System.Drawing.Point(188, 277);
        this.btnMake.Name = "btnMake";
        this.btnMake.Size = new System.Drawing.Size(153, 23);
        this.btnMake.TabIndex = 100;
        this.btnMake.Text = "Prepare cross-toolchain";
        this.btnMake.UseVisualStyleBackColor = true;
        this.btnMake.Click += new System.EventHandler(this.btnMake_Click);
        // 
        // btnCancel
        // 
        this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(347, 277);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 101;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
        // 
        // pnlProgress
        // 
        this.pnlProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.pnlProgress.Controls.Add(this.progressBar1);
        this.pnlProgress.Controls.Add(this.txtProgress);
        this.pnlProgress.Controls.Add(this.lblCurrentStage);
        this.pnlProgress.Location = new System.Drawing.Point(12, 12);
        this.pnlProgress.Name = "pnlProgress";
        this.pnlProgress.Size = new System.Drawing.Size(410, 259);
        this.pnlProgress.TabIndex = 21;
        this.pnlProgress.Visible = false;
        // 
        // progressBar1
        // 
        this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.progressBar1.Location = new System.Drawing.Point(6, 233);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new System.Drawing.Size(401, 23);
        this.progressBar1.TabIndex = 2;
        // 
        // txtProgress
        // 
        this.txtProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtProgress.Location = new System.Drawing.Point(6, 24);
        this.txtProgress.Multiline = true;
        this.txtProgress.Name = "txtProgress";
        this.txtProgress.ReadOnly = true;
        this.txtProgress.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        this.txtProgress.Size = new System.Drawing.Size(401, 203);
        this.txtProgress.TabIndex = 1;
        this.txtProgress.WordWrap = false;
        // 
        // lblCurrentStage
        // 
        this.lblCurrentStage.AutoSize = true;
        this.lblCurrentStage.Location = new System.Drawing.Point(3, 5);
        this.lblCurrentStage.Name = "lblCurrentStage";
        this.lblCurrentStage.Size = new System.Drawing.Size(118, 13);
        this.lblCurrentStage.TabIndex = 0;
        this.lblCurrentStage.Text = "Synchronizing sysroot...";
        // 
        // progressUpdateTimer
        // 
        this.progressUpdateTimer.Tick += new System.EventHandler(this.progressUpdateTimer_Tick);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(12, 11);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(376, 13);
        this.label4.TabIndex = 102;
        this.label4.Text = "This tool will prepare your cross-compilation toolchain to build QT4 applications";
        // 
        // btnGcc
        // 
        this.btnGcc.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnGcc.Image = ((System.Drawing.Image)(resources.GetObject("btnGcc.Image")));
        this.btnGcc.Location = new System.Drawing.Point(389, 101);
        this.btnGcc.Name = "btnGcc";
        this.btnGcc.Size = new System.Drawing.Size(33, 23);
        this.btnGcc.TabIndex = 2;
        this.btnGcc.UseVisualStyleBackColor = true;
        this.btnGcc.Click += new System.EventHandler(this.btnGcc_Click);
        // 
        // txtTarget
        // 
        this.txtTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtTarget.Location = new System.Drawing.Point(12, 144);
        this.txtTarget.Name = "txtTarget";
        this.txtTarget.Size = new System.Drawing.Size(407, 20);
        this.txtTarget.TabIndex = 3;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(9, 126);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(93, 13);
        this.label5.TabIndex = 0;
        this.label5.Text = "GNU target name:";
        // 
        // SysrootSetupForm
        // 
        this.AcceptButton = this.btnMake;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(434, 312);
        this.Controls.Add(this.pnlProgress);
        this.Controls.Add(this.btnGcc);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnMake);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.btnSelectHost);
        this.Controls.Add(this.txtLinuxMachine);
        this.Controls.Add(this.label5);
        this.Controls.Add(this.txtTarget);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.txtGcc);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.btnLocalFile);
        this.Controls.Add(this.txtLocalFile);
        this.Controls.Add(this.label4);
        this.MinimumSize = new System.Drawing.Size(400, 300);
        this.Name = "QtRaspberryCrossToolForm";
        this.ShowIcon = false;
        this.Text = "QT Cross-Compilation setup";
        this.pnlProgress.ResumeLayout(false);
        this.pnlProgress.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.Button btnLocalFile;
    private System.Windows.Forms.TextBox txtLocalFile;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtGcc;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox txtLinuxMachine;
    private System.Windows.Forms.Button btnSelectHost;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Button btnMake;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Panel pnlProgress;
    private System.Windows.Forms.ProgressBar progressBar1;
    private System.Windows.Forms.TextBox txtProgress;
    private System.Windows.Forms.Label lblCurrentStage;
    /// <summary>
    /// Polls the worker's progress fields on the UI thread; it is enabled when a run starts and
    /// disabled again on failure.
    /// </summary>
    private System.Windows.Forms.Timer progressUpdateTimer;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Button btnGcc;
    /// <summary>
    /// Filled automatically from the gcc name, but editable; it names both the sysroot folder and
    /// the mkspecs folder.
    /// </summary>
    private System.Windows.Forms.TextBox txtTarget;
    private System.Windows.Forms.Label label5;
}
