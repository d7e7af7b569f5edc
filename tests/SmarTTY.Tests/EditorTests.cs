/*
 * Drives the code editor as the message loop would. Key, Type and Click build keyboard and mouse
 * messages and pass them to Deliver, and Host places an editor in a form with an LF document.
 * Answer clicks through the message boxes a call opens. RemoteFileSaver tests get their connection
 * through a proxy ISessionContext, while the rest work on local buffers and check text, caret and
 * selection after each step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VisualTTY;
using Xunit;
using static WinFormsDriver;
using Pos = TextDocument.TextPosition;

public class EditorTests
{
    // Keys reach the editor the way the message loop hands them over: WM_KEYDOWN through PreProcessControlMessage and
    // WndProc, then WM_CHAR; the modifiers are held in Mono's keyboard state, which Control.ModifierKeys reads.
    static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

    static void Deliver(Control c, int msg, IntPtr wParam, IntPtr lParam)
    {
        Message m = Message.Create(c.Handle, msg, wParam, lParam);
        // Messages from 0x200 up (the mouse range) go straight to WndProc. Keyboard messages reach
        // it only when PreProcessControlMessage did not already process them, so a shortcut is not
        // handled twice.
        if (msg >= 0x200 || c.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
            WndProc.Invoke(c, new object[] { m });
    }

    internal static void Key(Control c, Keys keys, char ch = '\0')
    {
        // Modifiers are released in finally so a failing step does not leave Ctrl or Shift held
        // for later keys.
        HoldModifiers(keys);
        try
        {
            // 0x100 is WM_KEYDOWN; modifier bits are stripped, so Keys.A | Keys.Control sends
            // 0x41.
            Deliver(c, 0x100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
            // 0x102 is WM_CHAR, sent only for keys that type a character.
            if (ch != '\0')
                Deliver(c, 0x102, (IntPtr)ch, IntPtr.Zero);
        }
        finally
        {
            HoldModifiers(Keys.None);
        }
        Application.DoEvents();
    }

    internal static void Type(Control c, string text)
    {
        // Each character goes as a key-down with no key code, then its WM_CHAR.
        foreach (char ch in text)
            Key(c, Keys.None, ch);
    }

    static void Click(Control c, int x, int y)
    {
        // Sends WM_LBUTTONDOWN with MK_LBUTTON, then WM_LBUTTONUP. lParam holds y in the high word
        // and x in the low one, so x 10, y 8 gives 0x0008000A.
        Deliver(c, 0x201, (IntPtr)1, (IntPtr)((y << 16) | x));
        Deliver(c, 0x202, IntPtr.Zero, (IntPtr)((y << 16) | x));
        Application.DoEvents();
    }

    // A form hosting the editor, as the editor tab hosts RemoteFileSaver, with an LF document loaded (text given).
    internal static T Host<T>(Form form, T editor, string text) where T : CodeEditor
    {
        form.Size = new System.Drawing.Size(700, 400);
        editor.Dock = DockStyle.Fill;
        form.Controls.Add(editor);
        form.Show();
        Application.DoEvents();
        // With null text the editor keeps what it loads itself, as RemoteFileSaver does.
        if (text != null)
        {
            // LF line ending, so Enter inserts "\n", as the editing tests expect.
            var buffer = new TextBuffer { DefaultLineEnding = TextDocument.LineEnding.LineFeed };
            buffer.SetText(text);
            editor.SetDocument(buffer);
        }
        editor.Focus();
        Application.DoEvents();
        return editor;
    }

    // Clicks the button of the message box that shows up next.
    static IDisposable Answer(string button)
    {
        // The timer ticks on the UI thread while the modal box runs its own loop. Every 100 ms it
        // searches the direct child controls of each open form for a button whose text, with '&'
        // removed, matches; it clicks that button and stops. Disposing the returned timer ends the
        // search.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                foreach (Control c in f.Controls)
                    if (c is Button b && b.Text.Replace("&", "") == button)
                    {
                        timer.Stop();
                        b.PerformClick();
                        return;
                    }
        };
        timer.Start();
        return timer;
    }

    // The session the editor runs in: answers Session (all RemoteFileSaver reads), whatever else ISessionContext declares.
    class SessionContext : System.Runtime.Remoting.Proxies.RealProxy
    {
        readonly SshConnection connection;

        SessionContext(SshConnection connection) : base(typeof(ISessionContext)) { this.connection = connection; }

        public static ISessionContext For(SshConnection connection) => (ISessionContext)new SessionContext(connection).GetTransparentProxy();

        public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage message)
        {
            var call = (System.Runtime.Remoting.Messaging.IMethodCallMessage)message;
            // A property getter arrives as a call to get_Session; any other member returns null
            // with no out arguments.
            return new System.Runtime.Remoting.Messaging.ReturnMessage(call.MethodName == "get_Session" ? connection : null, null, 0, call.LogicalCallContext, call);
        }
    }

    static string Download(SshConnection connection, string path)
    {
        // Reads the file back over SSH, so what was saved is checked apart from the editor's own
        // text.
        using (var stream = connection.OpenReadStream(path))
        using (var reader = new System.IO.StreamReader(stream))
            return reader.ReadToEnd();
    }

    [Fact]
    public void RemoteFile_LoadEditSaveKeepingOrConvertingCrLfAndLoadFailure()
    {
        string dir = "/tmp/smartty-editor-" + Guid.NewGuid().ToString("N"), file = dir + "/file.txt";
        using (var connection = SshTests.ConnectWithPassword())
        using (var form = new Form())
        {
            try
            {
                // The file starts with CRLF line endings; printf expands the \r\n escapes.
                Assert.NotNull(connection.RunCommandLines($"mkdir -p {dir}/tmp && printf 'a\\r\\nb\\r\\n' > {file}"));
                var settings = new GlobalSettings();
                // This folder is checked empty at the end, so saving must leave nothing behind
                // there.
                settings.Editor.TemporaryDirectory = dir + "/tmp";
                var context = SessionContext.For(connection);
                var editor = Host(form, new RemoteFileSaver(context, file, settings, new Pos(1, 1)), null);
                // The editor is read-only until the file has loaded.
                Pump(() => !((UndoableEditor)editor).IsReadOnly);
                Assert.Equal("a\r\nb\r\n", editor.Text);
                Assert.Equal(new Pos(1, 1), editor.CaretPosition);

                Type(editor, "X");
                Assert.True(editor.IsModified);
                // Answering No keeps CRLF on save; Yes at the next save converts both the file and
                // the editor text to LF.
                using (Answer("No"))
                    editor.Save();
                Assert.False(editor.IsModified);
                Assert.Equal("a\r\nbX\r\n", Download(connection, file));
                Type(editor, "Y");
                using (Answer("Yes"))
                    Assert.True(editor.TrySave());
                Assert.Equal("a\nbXY\n", Download(connection, file));
                Assert.Equal("a\nbXY\n", editor.Text);
                Assert.Empty(connection.RunCommandLines("ls -A " + dir + "/tmp"));

                Exception error = null;
                bool failed = false;
                // A missing file reports the exception to the callback and raises LoadFailed.
                var missing = new RemoteFileSaver(context, dir + "/missing.txt", settings, Pos.Invalid, e => error = e);
                missing.LoadFailed += delegate { failed = true; };
                Pump(() => failed);
                Assert.NotNull(error);
                missing.Dispose();

                //An editor closed while its file loads: the loader thread finds it gone
                error = null;
                var closed = new RemoteFileSaver(context, file, settings, Pos.Invalid, e => error = e);
                closed.Dispose();
                // Gives the loader thread time to finish; the callback must stay silent for a
                // disposed editor.
                Thread.Sleep(2000);
                Application.DoEvents();
                Assert.Null(error);
            }
            finally
            {
                connection.RunCommandLines("rm -rf " + dir);
            }
        }
    }

    [Fact]
    public void Editing_TypingIndentBlockIndentDeleteOverwriteUndoRedo()
    {
        using (var form = new Form())
        {
            var editor = Host(form, new CodeEditor2(), "\tint a;\nend");
            var modified = new List<bool>();
            editor.ModifiedChanged += (s, m) => modified.Add(m);

            // Column 7 is the end of "\tint a;", and Enter copies the tab indent to the new line.
            editor.MoveCaret(new Pos(7, 0));
            Key(editor, Keys.Enter, '\r');
            Type(editor, "b = 1;");
            Assert.Equal("\tint a;\n\tb = 1;\nend", editor.Text);
            Assert.True(editor.IsModified);

            // Tab with everything selected indents each line; two Shift+Tabs then remove both
            // levels.
            Key(editor, Keys.A | Keys.Control);
            Key(editor, Keys.Tab, '\t');
            Assert.Equal("\t\tint a;\n\t\tb = 1;\n\tend", editor.Text);
            Key(editor, Keys.Tab | Keys.Shift, '\t');
            Key(editor, Keys.Tab | Keys.Shift, '\t');
            Assert.Equal("int a;\nb = 1;\nend", editor.Text);

            // Backspace at a line start and Delete at a line end each join two lines.
            Key(editor, Keys.Up);
            Key(editor, Keys.Home);
            Key(editor, Keys.Back, '\b');
            Key(editor, Keys.End);
            Key(editor, Keys.Delete);
            Assert.Equal("int a;b = 1;end", editor.Text);

            Key(editor, Keys.Home);
            // Insert toggles overwrite: "I" replaces "i", and after toggling back "!" is inserted.
            Key(editor, Keys.Insert);
            Type(editor, "I");
            Key(editor, Keys.Insert);
            Type(editor, "!");
            Assert.Equal("I!nt a;b = 1;end", editor.Text);

            // 40 steps are more than the edits made; undoing all of them clears IsModified, and
            // redoing sets it again.
            for (int i = 0; i < 40; i++)
                Key(editor, Keys.Z | Keys.Control);
            Assert.Equal("\tint a;\nend", editor.Text);
            Assert.False(editor.IsModified);
            for (int i = 0; i < 40; i++)
                Key(editor, Keys.Y | Keys.Control);
            Assert.Equal("I!nt a;b = 1;end", editor.Text);
            Assert.True(editor.IsModified);
            // ModifiedChanged fires only when the flag flips.
            Assert.Equal(new[] { true, false, true }, modified);

            ((UndoableEditor)editor).IsReadOnly = true;
            Type(editor, "x");
            Assert.Equal("I!nt a;b = 1;end", editor.Text);
        }
    }

    [Fact]
    public void Clipboard_CopyCutPasteMultiLineAndEmpty()
    {
        using (var form = new Form())
        {
            var editor = Host(form, new CodeEditor2(), "one\ntwo\nthree");
            editor.MoveCaret(new Pos(1, 0));
            // Shift+Down from column 1 selects "ne\nt", which the clipboard receives with CRLF.
            Key(editor, Keys.Down | Keys.Shift);
            Key(editor, Keys.C | Keys.Control);
            Assert.Equal("ne\r\nt", Clipboard2.GetClipboardText(editor.Handle));

            Key(editor, Keys.X | Keys.Control);
            Assert.Equal("owo\nthree", editor.Text);
            // Pasting converts the CRLF back to the document's LF.
            Key(editor, Keys.End | Keys.Control);
            Key(editor, Keys.V | Keys.Control);
            Assert.Equal("owo\nthreene\nt", editor.Text);

            // An empty clipboard pastes nothing and reads back as null.
            Clipboard2.SetClipboardText(editor.Handle, "");
            Key(editor, Keys.Insert | Keys.Shift);
            Assert.Equal("owo\nthreene\nt", editor.Text);
            Assert.Null(Clipboard2.GetClipboardText(editor.Handle));

            //Shift+Delete cuts the selection only
            editor.MoveCaret(new Pos(0, 1));
            Key(editor, Keys.End | Keys.Shift);
            Key(editor, Keys.Delete | Keys.Shift);
            Assert.Equal("owo\n\nt", editor.Text);
            Assert.Equal("threene", Clipboard2.GetClipboardText(editor.Handle));
        }
    }

    [Fact]
    public void Find_ForwardBackwardWrapCaseAndNotFound()
    {
        using (var form = new Form())
        {
            var editor = Host(form, new CodeEditor2(), "Alpha beta\nalpha BETA\ngamma");
            var searcher = new SmarTTY.GUI.Backend.TextSearcher(editor) { SearchedText = "beta", CaseSensitive = true };
            Func<bool, Pos> search = up =>
            {
                searcher.Search(up);
                return editor.CaretPosition;
            };

            Assert.Equal(new Pos(6, 0), search(false));
            Assert.Equal(new Pos(10, 0), editor.SelectionAnchor);
            Assert.Equal(new Pos(6, 0), search(false));
            searcher.CaseSensitive = false;
            Assert.Equal(new Pos(6, 1), search(false));
            Assert.Equal(new Pos(6, 0), search(true));
            Assert.Equal(new Pos(6, 1), search(true));

            searcher.SearchedText = "delta";
            // Not finding the text shows a message box, answered OK, and clears the selection.
            using (Answer("OK"))
                searcher.Search(false);
            Assert.False(editor.HasSelection);
        }
    }

    [Fact]
    public void Brackets_JumpSelectFoldAndFoldMargin()
    {
        using (var form = new Form())
        {
            var editor = Host(form, new CodeEditor2(), "void f(int a)\n{\n    g(a, (1 + 2));\n}\nend");
            editor.MoveCaret(new Pos(12, 2));
            Key(editor, Keys.D9 | Keys.Control);
            Assert.Equal(new Pos(10, 2), editor.CaretPosition);
            Key(editor, Keys.D9 | Keys.Control);
            Assert.Equal(new Pos(6, 2), editor.CaretPosition);
            Key(editor, Keys.D0 | Keys.Control | Keys.Shift);
            Assert.Equal(new Pos(16, 2), editor.CaretPosition);
            Assert.True(editor.HasSelection);
            Assert.Equal(new Pos(6, 2), editor.SelectionAnchor);

            Key(editor, Keys.Home | Keys.Control);
            Key(editor, Keys.Left | Keys.Control | Keys.Alt);
            Assert.Equal(4, editor.GetNextLine(0));
            Key(editor, Keys.Right | Keys.Control | Keys.Alt);
            Assert.Equal(1, editor.GetNextLine(0));

            // A point 11 pixels left of column 0 and half a cell down; a click there toggles the
            // same fold.
            int foldMarginX = (int)editor.ColumnToX(0) - 5 - 6;
            Click(editor, foldMarginX, editor.CellHeight / 2);
            Assert.Equal(4, editor.GetNextLine(0));
            Click(editor, foldMarginX, editor.CellHeight / 2);
            Assert.Equal(1, editor.GetNextLine(0));

            // a fold follows the lines inserted above it
            Key(editor, Keys.Left | Keys.Control | Keys.Alt);
            Key(editor, Keys.Enter, '\r');
            Assert.Equal(5, editor.GetNextLine(1));
        }
    }

    [Fact]
    public void Snippet_TabStepsThroughPartsAndFollowsEdits()
    {
        using (var form = new Form())
        {
            var editor = Host(form, new CodeEditor2(), "x\nfo");
            editor.MoveCaret(new Pos(2, 1));
            // '-' parts are literal and '+' parts are fields; the second number indents the line
            // by tabs. The result shows that the "fo" before the caret was replaced.
            editor.ExecuteAction(new SnippetTemplate(
                new SnippetTemplate.SnippetLine(0, "-for (int ", "+i", "- = 0; ", "+n", "-; i++)"),
                new SnippetTemplate.SnippetLine(0, "-{"),
                new SnippetTemplate.SnippetLine(1, "+body"),
                new SnippetTemplate.SnippetLine(0, "-}")));
            Assert.Equal("x\nfor (int i = 0; n; i++)\n{\n\tbody\n}", editor.Text);
            // The first field, "i", is selected from column 9 to 10.
            Assert.Equal(new Pos(9, 1), editor.CaretPosition);
            Assert.Equal(new Pos(10, 1), editor.SelectionAnchor);

            // Typing replaces the field; "key" is two characters longer than "i", so field "n"
            // moves from column 16 to 18.
            Type(editor, "key");
            Key(editor, Keys.Tab, '\t');
            Assert.Equal("x\nfor (int key = 0; n; i++)\n{\n\tbody\n}", editor.Text);
            Assert.Equal(new Pos(18, 1), editor.CaretPosition);
            Assert.Equal(new Pos(19, 1), editor.SelectionAnchor);
            // Tab then goes to "body", and two Shift+Tabs step back to the first field.
            Key(editor, Keys.Tab, '\t');
            Assert.Equal(new Pos(1, 3), editor.CaretPosition);
            Key(editor, Keys.Tab | Keys.Shift, '\t');
            Key(editor, Keys.Tab | Keys.Shift, '\t');
            Assert.Equal(new Pos(9, 1), editor.CaretPosition);
            Assert.False(editor.HasSelection);
        }
    }
}
