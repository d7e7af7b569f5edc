/*
 * Tests SmartTerminal inside a real WinForms form, connected to the live test server. Fixture
 * gives the terminal an SSH-backed session context, a popup class that records the items and
 * filter it receives, and lists that capture completion and file-open requests. It then waits for
 * the first prompt. Keys and clicks reach the terminal through reflection on its non-public
 * OnKeyDown, OnKeyPress and mouse handlers, and Pump from WinFormsDriver is given the condition to
 * wait for. Results are read from the rendered text, and counting prompt lines tells when a
 * command has finished.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VisualTTY;
using Xunit;
using static WinFormsDriver;

public class SmartTerminalTests
{
    //Stands in for SessionWrapper, whose WPF parts do not run under Mono: the same members over an SshSession
    class TestSessionContext : ISessionContext, IDisposable
    {
        /// <summary>
        /// Created on the first ProvideAnalyzer call and reused on later calls.
        /// </summary>
        SessionAnalyzer analyzer;
        public SshConnection Session { get; } = SshTests.ConnectWithPassword();
        public VirtualTerminalSettings VTSettings { get; } = new GlobalSettings().VirtualTerminal;
        public string TitleWithUserName => TestServer.User + "@" + TestServer.Host;
        public bool IsRoot => false;
        public SessionAnalyzer ProvideAnalyzer() => analyzer ?? (analyzer = new SessionAnalyzer(this, Session));
        /// <summary>
        /// Disposing the context closes the SSH connection opened when the object was built.
        /// </summary>
        public void Dispose() => Session.Dispose();
    }

    //Stands in for SuggestionPopupController (WPF): keeps what the terminal sets and selects like the popup does
    class TestPopup : CompletionPopup
    {
        public CompletionItem[] Items;
        public string Filter;
        /// <summary>
        /// Starts open because the terminal receives the popup only once it is shown.
        /// </summary>
        public bool IsOpen { get; private set; } = true;
        public event Action<CompletionItem, Keys> ItemSelected;
        public void SetFilter(string filter) => Filter = filter;
        public void Close() => IsOpen = false;
        public bool TryHandleKeyEvent(KeyEventArgs e)
        {
            var item = GetSelectedItem(false);
            // Only Tab or Return on an open popup that has a selected item with a Value is
            // consumed; any other key returns false and falls through to the terminal.
            if (!IsOpen || (e.KeyCode != Keys.Tab && e.KeyCode != Keys.Return) || item.Value == null)
                return false;
            Select(item.DisplayText, e.KeyCode);
            return true;
        }
        public void DisplayException(Exception ex) { }
        public void SetItemList(CompletionItem[] items) => Items = items;
        /// <summary>
        /// The selected item is the first one whose display text starts with the filter, and a null
        /// filter selects the first item.
        /// </summary>
        public CompletionItem GetSelectedItem(bool onlyIfPrefixMatch) => (Items ?? new CompletionItem[0]).FirstOrDefault(i => i.DisplayText.StartsWith(Filter ?? ""));
        public void Select(string displayText, Keys key)
        {
            // First throws if no item has this display text; the popup closes after reporting the
            // item.
            ItemSelected?.Invoke(Items.First(i => i.DisplayText == displayText), key);
            IsOpen = false;
        }
    }

    class Fixture : IDisposable
    {
        public readonly TestSessionContext Context = new TestSessionContext();
        public readonly Form Form = new Form { Width = 800, Height = 500 };
        public readonly IUiDispatcher Worker = new IUiDispatcher();
        public readonly SmartTerminal Terminal;
        public readonly List<CompletionRequest> Requests = new List<CompletionRequest>();
        public readonly List<SmartTerminal.LineChangedEventArgs> OpenRequests = new List<SmartTerminal.LineChangedEventArgs>();

        //Builds the terminal as MainWindowController.CreateNewTerminal(virtualMode: true) does.
        //Without autoCompletion the popups open only on Tab/Ctrl+Space: a listing on the popup's thread while Enter opens the
        //command's channel makes SshSession fail at random (LIBSSH2_ERROR_PROTO/SOCKET_NONE), which is not what these tests are about.
        public Fixture(string startDirectory = null, bool autoCompletion = false)
        {
            var triggers = Context.VTSettings.CompletionTriggers;
            // A chained assignment, so all three triggers get the same value.
            triggers.FirstCharacterInWord = triggers.Space = triggers.Slash = autoCompletion;
            var settings = new GlobalSettings();
            Terminal = new SmartTerminal(Context, startDirectory);
            // Each request gets a fresh popup that holds the request's items, and Popup returns
            // the one from the latest request.
            Terminal.SuggestionsRequested += (s, e) => { e.Popup = new TestPopup { Items = e.Items }; Requests.Add(e); };
            Terminal.FileOpenRequested += (s, e) => OpenRequests.Add(e);
            Terminal.CaretEnabled = false;
            Terminal.UiDispatcher = Worker;
            Terminal.Settings = settings;
            Terminal.AutoWrap = settings.AutoWrapLines;
            Terminal.ShowUnrecognizedAsHex = settings.ShowUnrecognizedCharactersAsHex;
            Terminal.MaxBufferLength = settings.LargeBlockCutoffPoint;
            Terminal.BellMode = settings.BeepMode;
            Terminal.SetPalette(ConsolePalette.PuTTY);
            Terminal.Dock = DockStyle.Fill;
            Form.Controls.Add(Terminal);
            // The form is shown before Focus, and Pump waits for the welcome output to end at the
            // "$" prompt.
            Form.Show();
            Terminal.Focus();
            Terminal.ShowWelcome();
            Pump(() => Terminal.Text.TrimEnd().EndsWith("$"));
        }

        public TestPopup Popup => (TestPopup)Requests.Last().Popup;

        public string Text => Terminal.Text;

        public string Prompt => TextLines.Last();

        /// <summary>
        /// Splits on '\n', strips '\r' and drops blank lines, so Prompt and the line counts never
        /// see empty rows.
        /// </summary>
        public string[] TextLines => Text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim() != "").ToArray();

        void Call(string method, EventArgs e)
        {
            // The overload is chosen by the argument's exact runtime type, so a KeyEventArgs
            // reaches OnKeyDown(KeyEventArgs), and so on.
            Terminal.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(Terminal, new object[] { e });
        }

        //Tab, Enter and Ctrl+letter come as KeyDown, then as KeyPress unless KeyDown suppressed it, as WinForms delivers them
        public void Type(string text)
        {
            // Tab and CR map to their keys. Other control characters become Ctrl plus a letter, so
            // '\x03' gives Keys.A + 3 - 1 = Keys.C with Control. Printable characters get
            // Keys.None and are sent only as KeyPress.
            foreach (char c in text)
                Key(c == '\t' ? Keys.Tab : c == '\r' ? Keys.Return : c < ' ' ? Keys.A + c - 1 : Keys.None, c < ' ' && c != '\t' && c != '\r', c);
        }

        public void Key(Keys key, bool control = false, char? keyChar = null)
        {
            // Control is released in finally, so a handler that throws does not leave it held for
            // later keys.
            HoldControl(control);
            try
            {
                var e = new KeyEventArgs(key | (control ? Keys.Control : 0));
                if (key != Keys.None)
                    Call("OnKeyDown", e);
                // As in WinForms, KeyPress is skipped when the KeyDown handler has set
                // SuppressKeyPress.
                if (keyChar != null && !e.SuppressKeyPress)
                    Call("OnKeyPress", new KeyPressEventArgs(keyChar.Value));
            }
            finally
            {
                HoldControl(false);
            }
            // Lets queued UI work run after each key, before the next one is sent.
            Application.DoEvents();
        }

        //Runs a command as the user does and waits for the next prompt
        public void Run(string command)
        {
            int prompts = PromptCount;
            Type(command + "\r");
            // Done when the count of prompt lines rises above the count taken before typing.
            Pump(() => PromptCount > prompts);
        }

        /// <summary>
        /// A prompt line starts with "user@host:" and contains "$ ".
        /// </summary>
        public int PromptCount => TextLines.Count(l => l.StartsWith(Context.TitleWithUserName + ":") && l.Contains("$ "));

        public void Click(string text)
        {
            var lines = Text.Split('\n');
            // Takes the last line that has the text but is not a prompt, so the typed command is
            // not clicked; if no line matches, the index is -1 and the next line throws.
            int line = Array.FindLastIndex(lines, l => l.Contains(text) && !l.Contains("$ "));
            int column = lines[line].IndexOf(text) + 1;
            var point = Point.Round((PointF)typeof(ReadonlyTextBrowser).GetMethod("PositionToPoint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Terminal, new object[] { column, line }));
            // The point moves 1 px right and half a cell down, which lands inside the row instead
            // of on its edge.
            point.Offset(1, Terminal.CellHeight / 2);
            // The move is sent before the press and release, as a real pointer would do.
            Call("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0));
            Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
            Call("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
        }

        public void Dispose()
        {
            // The form and terminal are disposed before the dispatcher and the SSH session they
            // use.
            Form.Dispose();
            Worker.Dispose();
            Context.Dispose();
        }
    }

    //Job 1: a command typed at the prompt runs on its own channel, its output appears and the prompt returns; Ctrl+C stops a running command
    [Fact]
    public void Prompt_RunsCommandAndCtrlCInterrupts()
    {
        using (var f = new Fixture())
        {
            // The remote shell must expand $((6*7)), so "smart-42" shows that the command really
            // went through it.
            f.Run("echo smart-$((6*7))");
            Assert.Contains("smart-42", f.TextLines);
            // The last non-blank line is checked before trimming, so the prompt keeps its trailing
            // space.
            Assert.EndsWith("$ ", f.Text.Split('\n').Last(l => l.Trim() != ""));
            f.Run("exit 3");
            Assert.Contains("'exit 3' exited with code 3", f.TextLines);

            int prompts = f.PromptCount;
            f.Type("sleep 30\r");
            // A second with no new prompt shows the command is still running when Ctrl+C is sent.
            Thread.Sleep(1000);
            Application.DoEvents();
            Assert.Equal(prompts, f.PromptCount);
            f.Key(Keys.C, true, '\x03');
            Pump(() => f.PromptCount > prompts); //well before the 30 s
        }
    }

    //Job 2: cd and export apply to the next commands; a cd to a missing folder is refused with the shell's message
    [Fact]
    public void CdAndExport_ApplyToNextCommands()
    {
        using (var f = new Fixture())
        {
            var changes = new List<string>();
            f.Terminal.DirectoryChanged += changes.Add;
            f.Run("cd /tmp");
            Assert.Equal(new[] { "/tmp" }, changes);
            f.Run("export SMART_VAR=exported");
            f.Run("echo $SMART_VAR; pwd");
            Assert.Contains("exported", f.TextLines);
            Assert.Contains("/tmp", f.TextLines);

            f.Run("cd /no-such-folder");
            Assert.Contains(f.TextLines, l => l.Contains("No such file or directory"));
            // The failed cd raises no DirectoryChanged event and leaves CurrentDirectory at /tmp.
            Assert.Equal(new[] { "/tmp" }, changes);
            Assert.Equal("/tmp", f.Terminal.CurrentDirectory);
        }
    }

    //Job 3: Up/Down walk the earlier commands; Ctrl+R opens the history popup and choosing an item runs it
    [Fact]
    public void History_UpDownAndCtrlR()
    {
        using (var f = new Fixture())
        {
            // A random id keeps history entries from earlier runs against the same server from
            // matching.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            f.Run("echo first-" + id);
            f.Run("echo second-" + id);
            f.Key(Keys.Up);
            Assert.EndsWith("$ echo second-" + id, f.Prompt);
            f.Key(Keys.Up);
            Assert.EndsWith("$ echo first-" + id, f.Prompt);
            f.Key(Keys.Down);
            Assert.EndsWith("$ echo second-" + id, f.Prompt);

            // Sends only KeyDown, with no character, to drop the recalled line before Ctrl+R.
            f.Key(Keys.C, control: true);
            f.Key(Keys.R, control: true);
            var request = f.Requests.Last();
            Assert.Equal(VirtualTerminalPopupIcon.History, request.PopupType);
            // The newest command comes first in the history list.
            Assert.Equal("echo second-" + id, request.Items[0].Value);
            int prompts = f.PromptCount;
            f.Popup.Select("echo first-" + id, Keys.Return);
            Pump(() => f.PromptCount > prompts);
            // Two lines are expected: one from the first run and one from running it again through
            // the popup.
            Assert.Equal(2, f.TextLines.Count(l => l == "first-" + id));
        }
    }

    //Job 4: Tab lists the commands of the remote $PATH (one match is inserted), then the paths after a command, then the options
    //of CommandCompletions.xml after '-'; Tab or a click on an item inserts it
    [Fact]
    public void Completion_CommandsPathsAndOptions()
    {
        using (var c = SshTests.ConnectWithPassword())
        {
            // mktemp prints the new directory's path as its first line.
            string dir = c.RunCommandLines("mktemp -d")[0];
            c.RunCommandLines("cd " + dir + " && mkdir alpine && touch alpha.txt");
            try
            {
                using (var f = new Fixture(dir))
                {
                    f.Type("mkdi\t");
                    // "mkdi" has one match, so Tab inserts "mkdir" directly; the popup still
                    // receives items that carry the full path.
                    Pump(() => f.Prompt.EndsWith("$ mkdir"));
                    Assert.Contains(f.Popup.Items, i => i.DisplayText == "mkdir" && ((VirtualTerminalPopupSummary.PathInfo)i.QuickInfo).FullPath.EndsWith("/mkdir"));

                    f.Key(Keys.C, control: true);
                    f.Type("ls \t");
                    // The listing arrives later, so the test waits until the popup has items.
                    Pump(() => f.Popup.Items != null);
                    f.Type("al");
                    var matches = f.Popup.Items.Where(i => i.DisplayText.StartsWith(f.Popup.Filter)).ToArray();
                    // "alpine" comes before "alpha.txt" even though 'h' sorts before 'n', so
                    // directories are listed before files.
                    Assert.Equal(new[] { "alpine", "alpha.txt" }, matches.Select(i => i.DisplayText).ToArray());
                    Assert.Equal(new[] { VirtualTerminalPopupItemIcon.Directory, VirtualTerminalPopupItemIcon.File }, matches.Select(i => i.Icon).ToArray());
                    // Tab inserts the selected item, the directory "alpine", followed by a slash.
                    f.Type("\t");
                    Assert.EndsWith("$ ls alpine/", f.Prompt);

                    f.Key(Keys.C, control: true);
                    f.Type("ls -\t");
                    Assert.Contains(f.Popup.Items, i => i.DisplayText == "--all" && i.Icon == VirtualTerminalPopupItemIcon.Flag);
                    // Keys.None selects an item the way a click does.
                    f.Popup.Select("-l", Keys.None);
                    Assert.EndsWith("$ ls -l", f.Prompt);

                    //The common part of several matches keeps the typed folder
                    f.Key(Keys.C, control: true);
                    f.Type("ls ./al\t");
                    // "alpine" and "alpha.txt" share "alp", so Tab inserts the common part and
                    // keeps "./"; this wait is given 20 s.
                    Pump(() => f.Prompt.EndsWith("$ ls ./alp"), 20000);
                }
            }
            finally
            {
                c.RunCommandLines("rm -rf " + dir);
            }
        }
    }

    //Job 5: a file:line:column in the output becomes a link whose click asks to open the file at that place
    [Fact]
    public void Links_ClickOpensFileAtLineAndColumn()
    {
        using (var f = new Fixture("/tmp"))
        {
            f.Run("printf 'src/main.c:12:5: error\\n'");
            f.Click("src/main.c");
            var request = f.OpenRequests.Single();
            // The relative path is resolved against the start directory /tmp.
            Assert.Equal("/tmp/src/main.c", request.Text);
            Assert.Equal(11, request.Cursor);
            Assert.Equal(4, request.Anchor);
        }
    }

    //The listings of the completion popup (names) and of FileExplorer (with sizes) through RemoteListing, and the options of CommandCompletions.xml
    [Fact]
    public void CompletionData_RemoteListingAndCommandOptions()
    {
        using (var c = SshTests.ConnectWithPassword())
        {
            // The folder name contains a space, double quotes and '$', so commands built on it
            // depend on SessionAnalyzer.Escape.
            string dir = c.RunCommandLines("mktemp -d")[0] + "/a \"b\" $c";
            try
            {
                // "#!/bin/sh\n" is 10 bytes, which is the size expected for run; link is a symlink
                // to sub.
                c.RunCommandLines("mkdir \"" + SessionAnalyzer.Escape(dir) + "\" && cd \"" + SessionAnalyzer.Escape(dir) + "\" && mkdir sub && touch 'plain file' && printf '#!/bin/sh\\n' >run && chmod +x run && ln -s sub link");
                foreach (bool withSizes in new[] { false, true })
                {
                    var entries = c.RunCommandLines(RemoteListing.LsParser.BuildCommand(dir, withSizes, false, false), true, "xterm")
                        .Select(RemoteListing.LsParser.ParseLine).Where(e => e.Name != null).ToDictionary(e => e.Name);
                    Assert.Equal(new[] { ".", "..", "link", "plain file", "run", "sub" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
                    Assert.True(entries["sub"].IsDirectory && !entries["sub"].IsExecutable);
                    Assert.True(entries["run"].IsExecutable && !entries["run"].IsDirectory);
                    Assert.False(entries["plain file"].IsExecutable || entries["plain file"].IsDirectory);
                    // The link is reported as a directory only in the sized listing.
                    Assert.Equal(withSizes, entries["link"].IsDirectory);
                    Assert.Equal(withSizes ? 10 : 0, entries["run"].Size);
                }
                // A listing of a missing directory makes RunCommandLines return null.
                Assert.Null(c.RunCommandLines(RemoteListing.LsParser.BuildCommand(dir + "/missing", false, false, false)));
            }
            finally
            {
                // Removes the mktemp directory, which is the parent of the oddly named folder.
                c.RunCommandLines("rm -rf \"" + SessionAnalyzer.Escape(SlashPath.GetDirectory(dir)) + "\"");
            }
        }

        var database = CommandCompletionDatabase.Load();
        var ls = database.LookupCommand("ls -");
        Assert.Contains(ls.Options, o => o.Value == "-l");
        // "lsblk" starts with "ls" but gets no options, so lookup goes by the whole command word.
        Assert.Null(database.LookupCommand("lsblk -"));
    }
}
