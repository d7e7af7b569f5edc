/*
 * Loads a remote file on a background thread and streams its decoded text into the editor chunk by
 * chunk. Once the full text is in place, it allows editing and moves the caret to a requested
 * position. The editor stays read-only until that final update runs on the UI thread, and a load
 * failure is reported through ShowError and the LoadFailed event, also on the UI thread. Saving
 * writes the text as UTF-8 to a uniquely named temporary remote file and copies it over the target
 * with a shell cat command. If that fails, it offers a retry through sudo, and the temporary file
 * is removed afterwards in every case.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using VisualTTY;

public class RemoteFileSaver : CodeEditor2
{
    private ISessionContext sessionContext;

    public readonly string FilePath;

    /// <summary>
    /// Caret target applied after the final load, and only when its IsValid reports true.
    /// </summary>
    private readonly TextDocument.TextPosition initialPosition;

    /// <summary>
    /// Background thread that runs Run; the constructor starts it.
    /// </summary>
    private readonly Thread thread;

    private EventHandler loadFailed;
    private GlobalSettings settings;
    /// <summary>
    /// Optional error sink; when null, ShowError falls back to a modal message box.
    /// </summary>
    private Action<Exception> showError;
    private IContainer components;
    public RemoteFileSaver()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Marks the editor read-only and starts loading at once. The thread is started only after
    /// every field is assigned, so Run, ShowError and the failure path already see sessionContext,
    /// FilePath, settings and showError set.
    /// </summary>
    public RemoteFileSaver(ISessionContext sessionContext, string filePath, GlobalSettings settings, TextDocument.TextPosition initialPosition, Action<Exception> showError = null) : this()
    {
        this.sessionContext = sessionContext;
        this.FilePath = filePath;
        this.IsReadOnly = true;
        this.initialPosition = initialPosition;
        thread = new Thread(Run);
        this.settings = settings;
        this.showError = showError;
        thread.Start();
    }

    /// <summary>
    /// Lock-free subscription: each accessor reads the current delegate, builds the combined or
    /// reduced one, and swaps it in with CompareExchange, retrying whenever another thread replaced
    /// the field between the read and the swap.
    /// </summary>
    public event EventHandler LoadFailed
    {
        add
        {
            EventHandler snapshot = loadFailed;
            EventHandler eventHandler;
            do
            {
                eventHandler = snapshot;
                EventHandler combined = (EventHandler)Delegate.Combine(eventHandler, value);
                snapshot = Interlocked.CompareExchange(ref loadFailed, combined, eventHandler);
            }
            while ((object)snapshot != eventHandler);
        }
        remove
        {
            EventHandler snapshot = loadFailed;
            EventHandler eventHandler;
            do
            {
                eventHandler = snapshot;
                EventHandler combined = (EventHandler)Delegate.Remove(eventHandler, value);
                snapshot = Interlocked.CompareExchange(ref loadFailed, combined, eventHandler);
            }
            while ((object)snapshot != eventHandler);
        }
    }

    /// <summary>
    /// Sends errors to the injected callback when one was given; otherwise shows a message box with
    /// the exception message.
    /// </summary>
    private void ShowError(Exception ex)
    {
        if (showError != null)
        {
            showError(ex);
            return;
        }

        MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    /// <summary>
    /// Runs on the background thread, so every editor update is posted to the UI thread with
    /// BeginInvoke.
    /// </summary>
    private void Run()
    {
        try
        {
            // Accumulates all decoded text. Queued updates read this variable when they run, so
            // each one shows whatever has been accumulated by then.
            string resultString = "";
            using (RemoteReadStream stream = sessionContext.Session.OpenFile(FilePath))
            {
                Utf8ChunkDecoder converter = new Utf8ChunkDecoder();
                // 64 KiB (65536-byte) read buffer.
                byte[] buffer = new byte[1024 * 64];
                while (true)
                {
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    // A zero or negative count ends the read loop.
                    if (bytesRead <= 0)
                    {
                        break;
                    }

                    resultString += converter.Decode(buffer, 0, bytesRead);
                    // Each chunk queues a full rebuild of the document from the accumulated text.
                    // Exceptions inside are swallowed, so a failed intermediate refresh does not
                    // stop the loading.
                    BeginInvoke((ThreadStart)delegate
                    {
                        try
                        {
                                TextBuffer textBuffer = new TextBuffer
                                {
                                    DefaultLineEnding = TextDocument.LineEnding.LineFeed
                                };
                                textBuffer.SetText(resultString);
                                SetDocument(textBuffer);
                        } catch {}
                    });
                }
            }

            // Final update: sets the complete text and lifts read-only. The caret move has its own
            // try, so a bad position cannot undo or block showing the document.
            BeginInvoke((ThreadStart)delegate
            {
                try
                {
                        TextBuffer textBuffer = new TextBuffer
                        {
                            DefaultLineEnding = TextDocument.LineEnding.LineFeed
                        };
                        textBuffer.SetText(resultString);
                        SetDocument(textBuffer);
                        this.IsReadOnly = false;
                    try
                    {
                        if (this.initialPosition.IsValid)
                        {
                            this.MoveCaret(this.initialPosition, ReadonlyTextBrowser.SelectionOrigin.None);
                        }
                    } catch {}
                }
                catch
                {
                }
            });
        } catch (Exception ex) {
            // Any failure while opening or reading the file ends up here. Posting the report is
            // itself guarded, so an exception from BeginInvoke is swallowed.
            try
            {
                BeginInvoke((ThreadStart)delegate
                {
                    try
                    {
                        ShowError(ex);
                        // Handlers run on the UI thread, after the error has been shown.
                        if (loadFailed != null)
                        {
                            loadFailed(this, EventArgs.Empty);
                        }
                    } catch {}
                });
            } catch {}
        }
    }

    /// <summary>
    /// Returns true on success. A declined sudo retry surfaces as OperationCanceledException and
    /// returns false without a message; any other exception is shown through ShowError first.
    /// </summary>
    public bool TrySave()
    {
        try
        {
            Save();
            return true;
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                return false;
            }

            ShowError(ex);
            return false;
        }
    }

    /// <summary>
    /// Wraps the value in single quotes for a POSIX shell and turns each embedded quote into '\''
    /// (close, escaped quote, reopen). For example, a'b becomes 'a'\''b', and null becomes ''.
    /// </summary>
    private static string QuoteShellArgument(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Throws on failure, including OperationCanceledException when the user declines the sudo
    /// retry; TrySave wraps this.
    /// </summary>
    public void Save()
    {
        string tempDir = this.settings.Editor.TemporaryDirectory;
        string sep = "/";
        Guid g = Guid.NewGuid();
        // A fresh GUID per call gives each save its own temporary file name inside the configured
        // directory.
        string tempFileName = (tempDir + sep + g.ToString() + ".txt");
        try
        {
            string contents = Document.GetText();
            // The user is asked only when CRLF pairs are present. On Yes, the document itself is
            // converted and contents is re-read from it, so the editor and the saved bytes match.
            if (contents.Contains("\r\n"))
            {
                if (MessageBox.Show("Convert CRLF line endings to LF endings?", "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Document.SetLineEndings(TextDocument.LineEnding.LineFeed);
                    contents = Document.GetText();
                }
            }

            byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(contents);
            using (RemoteWriteStream sf = sessionContext.Session.OpenWrite(
                    tempFileName,
                    textBytes.Length,
                    default(DateTime),
                    default(int?)))
            {
                sf.Write(textBytes, 0, textBytes.Length);
            }

            // Both paths are quoted, so names containing spaces or quotes reach cat as single
            // arguments. The redirection truncates and rewrites the existing target rather than
            // creating a new file in its place.
            string command = string.Format("cat {0} > {1}", QuoteShellArgument(tempFileName), QuoteShellArgument(FilePath));
            // A non-null channel result counts as success; IsModified is cleared, and the finally
            // block still removes the temporary file.
            if (sessionContext.Session.ExecCommand(command, true, null) != null)
            {
                this.IsModified = false;
                return;
            }

            if (MessageBox.Show("Failed to overwrite " + FilePath + ". Try again with sudo?", "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                throw new OperationCanceledException();
            }

            // The whole cat command is quoted again as a single argument to sh -c, so the output
            // redirection also runs under sudo and not just cat.
            string sudoCommand = "sudo sh -c " + QuoteShellArgument(command);
            // Uses the overload that takes an xterm terminal type; ProcessMonitor then blocks
            // until the command finishes.
            Libssh2Channel result = sessionContext.Session.ExecCommand(sudoCommand, "xterm", ChannelMode.Default);
            using (ProcessMonitor monitor = new ProcessMonitor(result, sudoCommand))
            {
                monitor.WaitForExit();
            }

            try
            {
                // Writes the single byte 0x3 to the channel input; any failure doing so is
                // ignored.
                result.Input.Write(new byte[]
                {
                    0x3
                }, 0, 1);
            }
            catch
            {}

            result.Wait();
            // A nonzero exit status raises an exception, so IsModified stays true and TrySave
            // shows the message.
            if (result.ExitStatus != 0)
            {
                throw new Exception("Sudo exited with code " + result.ExitStatus);
            }

            this.IsModified = false;
        }
        finally
        {
            // Runs after success, failure and cancellation alike; the result of rm is not checked.
            sessionContext.Session.ExecCommand("rm " + QuoteShellArgument(tempFileName), true, null);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
    }
}
