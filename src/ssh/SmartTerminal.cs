/*
 * Runs each line typed at an editable prompt as its own remote command over SSH, showing the
 * output in this terminal control. ShowPrompt appends a PromptLine whose EditRegion maps offsets
 * in the command text to positions across the hard-wrapped document lines. Key handlers edit that
 * region, open completion and history popups, and call Execute. Execute handles cd and export
 * locally; any other line opens a channel whose output reaches the UI thread through doInvoke, and
 * EndCommand brings back the prompt when the channel closes. The shared state is lastCdDir and
 * exports, which BuildCommand puts in front of every remote command; currentCommand is null while
 * a command is running.
 */
using System;
using VisualTTY;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Threading;
using TextPosition = TextDocument.TextPosition;

/// <summary>
/// The document holds past output followed by the prompt lines. Many overrides below act
/// differently depending on whether currentCommand is set.
/// </summary>
public class SmartTerminal : TerminalEmulator
{
    /// <summary>
    /// Supplies the SSH connection, settings, the title with user name, the root flag and the
    /// analyzer.
    /// </summary>
    private ISessionContext session;
    /// <summary>
    /// The last non-empty line that pwd printed when the terminal was constructed. It is used for
    /// "~" expansion and for shortening the title.
    /// </summary>
    private readonly string homeDirectory;
    /// <summary>
    /// Set by ShowWelcome so that the welcome text and the first prompt appear only once.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// The Ctrl+R history popup. It is kept apart from popupCompletions, and OnKeyDown offers keys
    /// to both.
    /// </summary>
    private CompletionPopup popup;
    private Action<string> cdCallback;
    private EventHandler<LineChangedEventArgs> fileOpenRequested;
    private HashSet<string> autoLinkExtensions;
    /// <summary>
    /// Null while a remote command runs or before the first prompt. IsEditable, HasNoPrompt,
    /// CanScrollBack and AllowCrossLineSelection are all derived from it.
    /// </summary>
    private PromptLine currentCommand;
    /// <summary>
    /// The channel of the command that is running. Typed bytes and resizes go to it, and
    /// HandleChunk writes output only while its session is still this one.
    /// </summary>
    private ChannelSession interactiveSession;
    /// <summary>
    /// The directory that this terminal tracks. Every command opens its own channel, so
    /// BuildCommand puts "cd" to this directory in front of each one.
    /// </summary>
    private string lastCdDir;
    internal readonly SessionAnalyzer analyzer;

    /// <summary>
    /// Runs pwd synchronously and takes the last non-empty line as the home directory. For output
    /// ["/home/u", ""] that gives "/home/u". If RunCommandLines returns null, home is null and the
    /// constructor throws, but only after the link extensions have been parsed.
    /// </summary>
    public SmartTerminal(ISessionContext session, string startDirectory = null)
    {
        this.session = session;
        List<string> pwdOutput = session.Session.RunCommandLines("pwd", true, null);
        string home = pwdOutput?.Where(line => line != "").LastOrDefault();
        lastCdDir = home;
        homeDirectory = home;
        if (startDirectory != null)
        {
            lastCdDir = startDirectory;
        }
        autoLinkExtensions = new HashSet<string>();
        // Splits the setting on ';'. "txt;log" gives {"txt", "log"}, and a missing or empty
        // setting gives one empty entry.
        foreach (string ext in (session.VTSettings.AutoLinkExtensions ?? "").Split(new char[] { ';' }))
        {
            autoLinkExtensions.Add(ext);
        }
        if (homeDirectory == null)
        {
            throw new InvalidPathException("Failed to query home directory. Please try disabling virtual mode.");
        }
        UpdateTitleText();
        SizeChanged += new SizeChangedHandler(OnTerminalSizeChanged);
        base.DataSent += new DataSentHandler(OnDataSent);
        analyzer = session.ProvideAnalyzer();
    }

    public class LineChangedEventArgs : EventArgs
    {
        public string Text;
        public int? Cursor;
        public int? Anchor;
    }

    public event Action<string> DirectoryChanged
    {
        // Swaps the delegate with a compare-exchange loop. If another thread changes cdCallback
        // between the read and the write, the combine is retried, so concurrent subscriptions are
        // not lost.
        add
        {
            Action<string> oldEvent, prevEvent;
            oldEvent = cdCallback;
            do
            {
                prevEvent = oldEvent;
                var newEvent = (Action<string>)Delegate.Combine(prevEvent, value);
                oldEvent = Interlocked.CompareExchange(ref cdCallback, newEvent, prevEvent);
            }
            while (oldEvent != prevEvent);
        }
        remove
        {
            Action<string> oldEvent, prevEvent;
            oldEvent = cdCallback;
            do
            {
                prevEvent = oldEvent;
                var newEvent = (Action<string>)Delegate.Remove(prevEvent, value);
                oldEvent = Interlocked.CompareExchange(ref cdCallback, newEvent, prevEvent);
            }
            while (oldEvent != prevEvent);
        }
    }

    public event EventHandler<LineChangedEventArgs> FileOpenRequested
    {
        // Uses the same compare-exchange loop as DirectoryChanged, here over fileOpenRequested.
        add
        {
            EventHandler<LineChangedEventArgs> oldEvent, prevEvent;
            oldEvent = fileOpenRequested;
            do
            {
                prevEvent = oldEvent;
                var newEvent = (EventHandler<LineChangedEventArgs>)Delegate.Combine(prevEvent, value);
                oldEvent = Interlocked.CompareExchange(ref fileOpenRequested, newEvent, prevEvent);
            }
            while (oldEvent != prevEvent);
        }
        remove
        {
            EventHandler<LineChangedEventArgs> oldEvent, prevEvent;
            oldEvent = fileOpenRequested;
            do
            {
                prevEvent = oldEvent;
                var newEvent = (EventHandler<LineChangedEventArgs>)Delegate.Remove(prevEvent, value);
                oldEvent = Interlocked.CompareExchange(ref fileOpenRequested, newEvent, prevEvent);
            }
            while (oldEvent != prevEvent);
        }
    }

    public void RaiseFileOpenRequested(string text, int? cursor, int? anchor)
    {
        // The field is read once through ?., so an unsubscribe that happens at the same time
        // cannot leave a null delegate to be invoked.
        fileOpenRequested?.Invoke(this, new LineChangedEventArgs()
        {
            Text = text,
            Anchor = anchor,
            Cursor = cursor
        });
    }

    /// <summary>
    /// Lines submitted in this terminal, in order. Execute appends to it, and LoadHistory merges it
    /// after the analyzer's saved history.
    /// </summary>
    private List<string> commandHistory = new List<string>();

    /// <summary>
    /// Forwards bytes sent by the base emulator to the running command's channel. The bytes are
    /// dropped when no command is running.
    /// </summary>
    private void OnDataSent(object sender, byte[] data, SendSource source)
    {
        interactiveSession?.Write(data, source);
    }

    /// <summary>
    /// Keeps the remote pty's size in step with the grid while a command runs.
    /// </summary>
    private void OnTerminalSizeChanged(TerminalEmulator source, int width, int height)
    {
        interactiveSession?.Resize(width, height);
    }

    /// <summary>
    /// Replaces the home prefix with "~". With home "/home/u" and lastCdDir "/home/u/src", the
    /// result is "&lt;TitleWithUserName&gt;:~/src". ShowPrompt uses the same text as the prompt
    /// label.
    /// </summary>
    private string TitleText {
        get {
            string displayedHomeDir = lastCdDir ?? "";
            if (displayedHomeDir.StartsWith(homeDirectory))
            {
                displayedHomeDir = "~" + displayedHomeDir.Substring(homeDirectory.Length);
            }
            return session.TitleWithUserName + ":" + displayedHomeDir;
        }
    }

    public bool IsAutoLinkExtension(string extension)
    {
        // An exact match with the set's default comparer, so it is case-sensitive.
        return autoLinkExtensions?.Contains(extension) ?? false;
    }

    /// <summary>
    /// Variables set by "export NAME=value". BuildCommand writes them as NAME=value assignments in
    /// front of each remote command.
    /// </summary>
    private Dictionary<string, string> exports = new Dictionary<string, string>();

    /// <summary>
    /// One PatternTokenizer per launched command, added in Execute and kept for the life of the
    /// terminal.
    /// </summary>
    private List<PatternTokenizer> histories = new List<PatternTokenizer>();

    private void UpdateTitleText()
    {
        base.Title = TitleText;
    }

    /// <summary>
    /// Resolves dir against lastCdDir and runs cd remotely only to check it. The tracked directory
    /// changes only when the exit code is 0. Otherwise the remote output is shown, or a message
    /// with the exit code if there was none (-1 when the code is unknown). The method always ends
    /// by showing a new prompt.
    /// </summary>
    public void ChangeDirectory(string dir)
    {
        // "~" or "~/x" expands against homeDirectory. With home "/home/u", "~/a" becomes
        // "/home/u/a".
        if (dir.StartsWith("~"))
        {
            dir = homeDirectory + dir.Substring(1);
        }
        // A quoted argument loses its surrounding quotes, so "'my dir'" becomes "my dir". An
        // unquoted one has escaped spaces unescaped, so "my\ dir" becomes "my dir".
        if (dir.StartsWith("\"") || dir.StartsWith("'"))
        {
            dir = dir.Trim(new char[] { '\'', '"' });
        }
        else
        {
            dir = dir.Replace("\\ ", " ");
        }
        var dirToCd = SlashPath.NormalizePath(SlashPath.CombinePaths(lastCdDir, dir));
        // Drops trailing slashes, but keeps the result when that would leave it empty, so "/"
        // stays "/".
        string trimmedDir = dirToCd.TrimEnd(new char[] { '/' });
        if (trimmedDir.Length > 0)
        {
            dirToCd = trimmedDir; // don't trim the root dir
        }
        int? exit;
        var lines = session.Session.RunCommand("cd \"" + dirToCd + "\"", out exit, null) ?? new List<string>();
        foreach (var line in lines)
        {
            WriteText(line);
        }
        if (exit == 0)
        {
            lastCdDir = dirToCd;
            cdCallback?.Invoke(dirToCd);
        }
        else if (lines.Count == 0)
        {
            WriteText(Colorize(string.Format("'cd {0}' exited with code {1}", dirToCd, exit ?? -1), 1));
        }

        ShowPrompt();
    }

    protected override bool HasNoPrompt => currentCommand == null;

    private void ShowPrompt()
    {
        // Switches back to the primary screen and removes a trailing blank line, for example the
        // one HaltCurrentCommand appended, so that the prompt follows the output directly.
        ActiveScreenIndex = 0;
        if (Document.LineCount > 0 && Document.GetLine(Document.LineCount - 1).Trim() == "")
        {
            Document.RemoveLines(Document.LineCount - 1, 1);
        }
        char promptChar = '$';
        if (session.IsRoot)
        {
            promptChar = '#';
        }
        // The prompt starts at the current line count, which is the index of the line about to be
        // appended. Its label is the title text plus '$', or '#' for root, plus a space, for
        // example "user@host:~/src$ ".
        currentCommand = new PromptLine(this, Document.LineCount, string.Format("{0}{1} ", TitleText, promptChar));
        Document.AppendLine(currentCommand.label);
        // Rewraps the line if it is wider than the screen before the caret goes to the end, and
        // then unlocks editing.
        UpdateCommandBoxLines();
        ResetLayout();
        MoveCaret(Document.EndPosition, SelectionOrigin.None);
        IsReadOnly = false;
    }

    protected override bool CanScrollBack => currentCommand != null;

    public void ShowWelcome()
    {
        if (!initialized)
        {
            WriteText("Welcome to Smart Terminal.");
            initialized = true;
            ShowPrompt();
        }
    }

    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseMove(e);
    }

    /// <summary>
    /// Looks up the row on the active screen and hit-tests the column. It returns the hyperlink
    /// session of that cell, or null when the row has no cells or the column is out of range.
    /// </summary>
    private IRenderState GetLinkForPosition(int line, Point position)
    {
        LineState realLine = ActiveScreen?.lines?.GetRow(line);
        if (realLine?.Cells != null)
        {
            TextPosition charPos = HitTest(position, false);
            if (charPos.Column >= 0 && charPos.Column < realLine.Cells.Length)
            {
                return realLine.Cells[charPos.Column].Hyperlink.Session;
            }
        }
        return null;
    }

    /// <summary>
    /// A highlighted link gets a hand cursor, and a click calls its ReleaseState. Everything else
    /// uses the base behaviour.
    /// </summary>
    protected override LinkTarget GetHoverTarget(int line, Point position)
    {
        var autoLink = GetLinkForPosition(line, position);
        if (autoLink != null && autoLink.IsHighlighted)
        {
            return new LinkTarget()
            {
                HoverCursor = System.Windows.Forms.Cursors.Hand,
                Click = new Action(autoLink.ReleaseState)
            };
        }
        return base.GetHoverTarget(line, position);
    }

    /// <summary>
    /// True when the position is at or after the start of the editable text, that is, past the
    /// prompt label.
    /// </summary>
    private bool HasPendingTextInCommand(TextPosition cursor)
    {
        return currentCommand != null && !(cursor < currentCommand.Cursor);
    }

    /// <summary>
    /// Checks whether the prompt lines are already hard-wrapped at the current width. With
    /// VisibleColumns 80, lengths 80,80,12 give false, while 80,50,12 or a single line of 95 give
    /// true, which makes UpdateCommandBoxLines rewrap.
    /// </summary>
    private bool HasTextToCarriageReturn()
    {
        if (currentCommand == null)
        {
            return false;
        }
        for (int i = currentCommand.startLine; i < Document.LineCount; i++)
        {
            int lineLen = Document.GetLine(i).Length;
            bool isLastLine = i == Document.LineCount - 1;
            if (lineLen > VisibleColumns)
            {
                return true;
            }
            if (!isLastLine && lineLen != VisibleColumns)
            {
                return true;
            }
        }
        return false;
    }

    protected override void OnResize(EventArgs e)
    {
        // The offset inside the command is captured before the base resize, because a new column
        // count shifts where that offset lies. When no rewrap happens, the same offset is restored
        // directly.
        int? oldCursor = currentCommand?.region?.CursorOffset;
        base.OnResize(e);
        if (!UpdateCommandBoxLines(oldCursor) && oldCursor != null && currentCommand != null)
        {
            currentCommand.region.CursorOffset = oldCursor.Value;
        }
    }

    /// <summary>
    /// Edits that fall inside the command text are applied, rewrapped and passed on to the
    /// completion popup. Other edits use the base behaviour. In overwrite mode only p has to be
    /// inside the command.
    /// </summary>
    public override void ReplaceText(TextPosition p, TextPosition q, bool overwrite, string text)
    {
        if (HasPendingTextInCommand(p) &&
            (overwrite || HasPendingTextInCommand(q)) &&
            currentCommand != null)
        {
            int currentPos = currentCommand.region.OffsetOf(p);
            int desiredPos;
            if (overwrite)
            {
                desiredPos = currentPos;
            }
            else
            {
                desiredPos = currentCommand.region.OffsetOf(q);
            }

            // Orders the two offsets so that the replaced length is never negative. p at offset 7
            // and q at offset 3 give start 3 and length 4.
            if (desiredPos < currentPos)
            {
                int tmp = desiredPos;
                desiredPos = currentPos;
                currentPos = tmp;
            }

            ApplyReplacement(p, q, overwrite, text);
            UpdateCommandBoxLines();
            var fullCommand = currentCommand?.Text;
            popup?.SetFilter(fullCommand);
            // The inserted length counts no CR or LF characters. When UpdateLine returns true, the
            // completion popup is disposed and dropped.
            if (popupCompletions?.UpdateLine(fullCommand, currentPos, desiredPos - currentPos, (text ?? "").Replace("\n", "").Replace("\r", "").Length) ?? false)
            {
                popupCompletions.Dispose();
                popupCompletions = null;
            }
            return;
        }
        base.ReplaceText(p, q, overwrite, text);
    }

    /// <summary>
    /// Rebuilds the prompt by cutting label plus text into chunks of VisibleColumns characters. It
    /// returns true only when it rewrote the lines. The cursor offset is taken beforehand, so the
    /// caret keeps its place in the command after the rewrite.
    /// </summary>
    private bool UpdateCommandBoxLines(int? cursor = null)
    {
        if (!HasTextToCarriageReturn())
        {
            return false;
        }
        var command = currentCommand;
        var text = command?.label + command?.Text;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        
        int desiredCursor = cursor ?? currentCommand.region.CursorOffset;

        var wrappedText = new StringBuilder();
        int si = 0;
        // With VisibleColumns 10, 23 characters become chunks of 10, 10 and 3 with a newline after
        // the first two. 20 characters become two chunks with no trailing newline, because 10 + 10
        // is not less than 20.
        while (si < text.Length)
        {
            int len = Math.Min(text.Length - si, VisibleColumns);
            wrappedText.Append(text.Substring(si, len));
            if (si + VisibleColumns < text.Length)
            {
                wrappedText.Append("\n");
            }
            
            si += VisibleColumns;
        }

        // Replaces everything from the prompt's first line to the end of the document. EditRegion
        // joins lines without separators, so offsets do not change across the wrap.
        ApplyReplacement(new TextPosition(0, command.startLine), new TextPosition(0, Document.LineCount), false, wrappedText.ToString());
        ResetLayout();

        command.region.CursorOffset = desiredCursor;

        return true;
    }

    protected override void HandlePointerDown(System.Drawing.Point p)
    {
        // A click inside the command text moves the caret there before the base handling runs.
        if (currentCommand != null)
        {
            TextPosition pos = HitTest(p, true);
            if (pos.IsValid && HasPendingTextInCommand(pos))
            {
                MoveCaret(pos, SelectionOrigin.None);
            }
        }
        base.HandlePointerDown(p);
    }

    /// <summary>
    /// Moves at least one step, then keeps moving while the characters on both sides of word_pos
    /// are word characters, as IsWordChar decides. The result is clamped to 0..cmd.Length.
    /// </summary>
    private int FindWordBreakPosition(int word_pos, string cmd, bool reverse)
    {
        if (reverse)
        {
            do
            {
                word_pos--;
            }
            while ((word_pos > 0 && IsWordChar(cmd[word_pos - 1]) && IsWordChar(cmd[word_pos])));
            if (word_pos < 0)
            {
                word_pos = 0;
            }
        }
        else
        {
            do
            {
                word_pos++;
            }
            while ((word_pos > 0 && word_pos < cmd.Length && IsWordChar(cmd[word_pos - 1]) && IsWordChar(cmd[word_pos])));
            if (word_pos > cmd.Length)
            {
                word_pos = cmd.Length;
            }
        }
        return word_pos;
    }

    protected override TextPosition ComputeMoveTarget(CaretMove move, Keys keys, TextPosition from, bool isNavigate = false)
    {
        // Control is added to line-start and line-end moves before the base computes the target.
        if (move == CaretMove.LineStart || move == CaretMove.LineEnd)
        {
            keys |= Keys.Control;
        }
        var outcome = base.ComputeMoveTarget(move, keys, from, isNavigate);
        // Word moves are recomputed over the command string only when the start offset lies inside
        // the text. At the very end of the text the base result is kept.
        if (move == CaretMove.WordLeft || move == CaretMove.WordRight)
        {
            if (currentCommand != null)
            {
                int charNum = currentCommand.region.OffsetOf(from);
                string cmd = currentCommand?.Text;
                if (cmd != null && charNum >= 0 && charNum < cmd.Length)
                {
                    int newPos = FindWordBreakPosition(charNum, cmd, move == CaretMove.WordLeft);
                    outcome = currentCommand.region.PositionAt(newPos);
                }
            }
        }

        // The target is clamped so that the caret can never move into the prompt label or earlier
        // output.
        var commandRange = currentCommand;
        if (commandRange != null && outcome < commandRange.Cursor)
        {
            outcome = commandRange.Cursor;
        }
        return outcome;
    }

    protected override bool AllowCrossLineSelection => currentCommand != null;

    public string CurrentDirectory {
        get {
            return lastCdDir;
        }
    }

    public SshConnection Session
    {
        get { return session.Session; }
    }

    public bool HasExports
    {
        get {
            return exports.Count > 0;
        }
    }

    public string HomeDirectory {
        get {
            return homeDirectory;
        }
    }

    /// <summary>
    /// While a prompt exists, the drag cursor follows every caret change.
    /// </summary>
    protected override void SetCaretPosition(TextPosition pos, SelectionUpdateSource source, SelectionOrigin origin = SelectionOrigin.None)
    {
        base.SetCaretPosition(pos, source, origin);
        if (currentCommand != null)
        {
            SetDragCursor(pos);
        }
    }

    /// <summary>
    /// Selects only the command text, from the end of the label on the prompt's first line to the
    /// end of the last line. When no prompt exists, nothing is selected.
    /// </summary>
    protected override void SelectAll()
    {
        if (currentCommand != null)
        {
            SetDragCursor(new TextPosition(Document.GetLine(Document.LineCount - 1).Length, Document.LineCount - 1));
            SetSelection(true, new TextPosition(currentCommand.label.Length, currentCommand.startLine));
        }
    }

    /// <summary>
    /// When the selection starts inside the command text, a drag cannot extend it back into the
    /// label or earlier output.
    /// </summary>
    protected override void AdjustDragTarget(ref TextPosition target)
    {
        if (currentCommand != null && HasSelection && !(SelectionCursor < currentCommand.Cursor) && target < currentCommand.Cursor)
        {
            target = currentCommand.Cursor;
        }
        base.AdjustDragTarget(ref target);
    }

    public event EventHandler CloseRequested;

    /// <summary>
    /// Does nothing while either popup is open or while no prompt exists. Space mode is skipped
    /// when the command's completion says SuppressAutoTriggers. Options mode needs the command to
    /// have Options. The popup itself comes from a SuggestionsRequested subscriber, and none is
    /// created when no subscriber sets request.Popup.
    /// </summary>
    private void ShowCompletion(CompletionMode mode = CompletionMode.Default)
    {
        if ((popup?.IsOpen ?? false) || (popupCompletions?.IsPopupOpen ?? false))
        {
            return;
        }
        
        var currentCommand = this.currentCommand;
        if (currentCommand == null)
        {
            return;
        }

        var command = currentCommand.Text;
        int cursorPos = currentCommand.region.CursorOffset;
        CommandCompletion commandCompletion = analyzer.provider?.LookupCommand(command);

        if (mode == CompletionMode.Space)
        {
            if (commandCompletion?.SuppressAutoTriggers == true)
            {
                return;
            }
        }
        else if (mode == CompletionMode.Options)
        {
            if (commandCompletion?.Options == null)
            {
                return;
            }
        }

        ShellCompletionPopup.CommandToken[] words = ShellCompletionPopup.SplitWords(command);
        // The index of the token that contains the cursor, or null when no token does. When there
        // is none, the word before the cursor is taken as the last token.
        int? wordIndex = Enumerable.Range(0, words.Length).Select(index => (int?)index).FirstOrDefault(index => words[index.Value].Contains(cursorPos));
        int? previousWordIndex = null;
        if (wordIndex != null)
        {
            previousWordIndex = wordIndex.Value - 1;
        }
        else if (words.Length != 0)
        {
            previousWordIndex = words.Length - 1;
        }

        ShellCompletionPopup.CommandToken lastWord = default(ShellCompletionPopup.CommandToken);
        if (wordIndex != null)
        {
            lastWord = words[wordIndex.Value];
        }

        CompletionKind completionKind;
        // The first word, an empty line, or a word after "|" completes as a shell command.
        // Anything after a first word of "cd" completes as a path, and everything else as Any. For
        // "ls | " with the cursor past every token, the previous word is "|", which gives Shell.
        if (words.Length == 0 || wordIndex == 0 || (previousWordIndex != null && words[previousWordIndex.Value].Text == "|"))
        {
            completionKind = CompletionKind.Shell;
        }
        else
        {
            if (words.Length != 0 && words[0].Text == "cd")
            {
                completionKind = CompletionKind.Paths;
            }
            else
            {
                completionKind = CompletionKind.Any;
            }

            // When the cursor is in no token, completion works on a zero-length token at the end
            // of the command.
            if (lastWord.Text == null)
            {
                lastWord = new ShellCompletionPopup.CommandToken(command, command.Length, command.Length);
            }
        }

        var location = PointToScreen(Point.Round(PositionToPoint(CaretPosition.Column, CaretPosition.Line)));
        CompletionRequest request = new CompletionRequest()
        {
            Location = location,
            DefaultItemHeight = CellHeight,
            Items = null,
            NoMatchesText = "Loading suggestions..."
        };

        SuggestionsRequested?.Invoke(this, request);

        if (request.Popup != null)
        {
            popupCompletions = new ShellCompletionPopup(this, command, completionKind, lastWord, request.Popup, mode == CompletionMode.Tab, commandCompletion);
            popupCompletions.LineEdited += PopupCompletions_LineEdited;
        }
    }

    /// <summary>
    /// Writes the applied completion into the command region and moves the caret to it. A committed
    /// completion submits the line at once.
    /// </summary>
    private void PopupCompletions_LineEdited(object sender, ShellCompletionPopup.CompletionAppliedEventArgs e)
    {
        EditRegion region = this.currentCommand?.region;
        if (region != null)
        {
            region.Text = e.Text;
            region.CursorOffset = e.Cursor;
        }
        if (e.IsCommitted)
        {
            Submit();
        }
    }

    public VirtualTerminalSettings VTSettings
    {
        get { return session.VTSettings; }
    }

    /// <summary>
    /// Tab always counts as handled, so it never inserts a tab character. It opens Tab-mode
    /// completion unless a popup is already open. Enter submits, and falls through to the base only
    /// when Execute finds no prompt.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        bool? startTab = null;

        if (currentCommand != null)
        {
            if (e.KeyChar == '\t')
            {
                if (popupCompletions?.IsPopupOpen != true)
                {
                    ShowCompletion(CompletionMode.Tab);
                }
                e.Handled = true;
                return;
            }
            else if (e.KeyChar == '\r')
            {
                if (Submit())
                {
                    e.Handled = true;
                    return;
                }
            }
            // Records whether the caret was at a word start before this character is inserted.
            // That decides the first-character trigger after the base handling.
            if (e.KeyChar > ' ' && session.VTSettings.CompletionTriggers.FirstCharacterInWord)
            {
                startTab = currentCommand?.AtWordStart;
            }
            // When the open completion popup consumes the key, the reference is dropped and the
            // base never sees the key. A space or slash can then open a fresh popup.
            if (popupCompletions?.IsPopupOpen == true && popupCompletions.HandleKeyPress(e.KeyChar))
            {
                popupCompletions = null;
                e.Handled = true;
                switch (e.KeyChar)
                {
                    case ' ':
                        if (session.VTSettings.CompletionTriggers.Space)
                        {
                            ShowCompletion(CompletionMode.Space);
                        }
                        break;
                    case '/':
                        if (session.VTSettings.CompletionTriggers.Slash)
                        {
                            ShowCompletion();
                        }
                        break;
                }
            }
            if (e.Handled)
            {
                return;
            }
        }
        // After the base inserts the character, completion starts on a space, a slash or the first
        // character of a word. A '-' at a word start asks for Options mode.
        base.OnKeyPress(e);
        if (currentCommand != null)
        {
            switch (e.KeyChar)
            {
                case ' ':
                    if (session.VTSettings.CompletionTriggers.Space)
                    {
                        ShowCompletion(CompletionMode.Space);
                    }
                    break;
                case '/':
                    if (session.VTSettings.CompletionTriggers.Slash)
                    {
                        ShowCompletion();
                    }
                    break;
                case '\n':
                case '\r':
                case '\t':
                    break;
                default:
                    if (session.VTSettings.CompletionTriggers.FirstCharacterInWord && startTab == true)
                    {
                        ShowCompletion(e.KeyChar == '-' ? CompletionMode.Options : CompletionMode.Space);
                    }
                    break;
            }
        }
    }

    private ShellCompletionPopup popupCompletions;

    public event EventHandler<CompletionRequest> SuggestionsRequested;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Popups get the key first. If the applied completion was a directory and the key was not
        // Enter, completion reopens so the user can go into that directory.
        var autocomplete = popupCompletions;
        if ((popup?.TryHandleKeyEvent(e) ?? false) || autocomplete?.HandleKeyEvent(e) == true)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (autocomplete?.LastEdit?.IsDirectory == true && e.KeyCode != Keys.Enter)
            {
                popupCompletions = null;
                ShowCompletion();
            }
            return;
        }

        if (currentCommand != null)
        {
            if (e.KeyCode == Keys.Escape)
            {
                CancelTypingHint();
            }

            // Ctrl+L clears the screen and redraws the prompt with the text kept. Ctrl+C clears
            // only the typed text. Ctrl+D raises CloseRequested. Ctrl+R opens the history popup,
            // filtered by the current text.
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.L:
                        if (currentCommand != null)
                        {
                            string currentText = currentCommand.Text;
                            ResetScreen();
                            ShowPrompt();
                            currentCommand?.SetText(currentText);
                        }
                        break;
                    case Keys.C:
                        currentCommand?.SetText("");
                        break;
                    case Keys.D:
                        CloseRequested?.Invoke(this, EventArgs.Empty);
                        break;
                    case Keys.R:
                        {
                            var request = new CompletionRequest()
                            {
                                Location = PointToScreen(Point.Round(PositionToPoint(CaretPosition.Column, CaretPosition.Line))),
                                DefaultItemHeight = CellHeight,
                                Items = currentCommand.LoadHistory()?.Select(line => new CompletionItem() { Icon = VirtualTerminalPopupItemIcon.Command, DisplayText = line, Value = line }).ToArray(),
                                PopupPath = "Command history",
                                PopupType = VirtualTerminalPopupIcon.History
                            };
                            this.SuggestionsRequested?.Invoke(this, request);
                            popup = request.Popup;
                            if (request.Popup != null)
                            {
                                request.Popup.ItemSelected += Popup_ItemSelected;
                            }
                            popup?.SetFilter(currentCommand?.Text);
                        }
                        break;
                    case Keys.Space:
                        if (session.VTSettings.CompletionTriggers.CtrlSpace)
                        {
                            ShowCompletion();
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            return;
                        }
                        break;
                }
            }
            else
            {
                switch (e.KeyCode)
                {
                    // Up and Down step through history instead of moving the caret. The base
                    // OnKeyDown still runs afterwards, because the switch does not return.
                    case Keys.Up:
                    case Keys.Down:
                        currentCommand?.Navigate(e.KeyCode == Keys.Up);
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        break;
                }
            }
        }
        base.OnKeyDown(e);
    }

    protected override bool IsEditable => currentCommand != null;

    /// <summary>
    /// currentCommand is cleared first, so that the prompt-dependent overrides report no prompt
    /// during the relayout. The appended blank line is where command output starts, and the caret
    /// and scroll offset are moved onto it.
    /// </summary>
    private void HaltCurrentCommand()
    {
        currentCommand = null;
        Document.AppendLine("");
        IsReadOnly = true;

        MoveCaret(new TextPosition(0, Document.LineCount - 1), SelectionOrigin.None);
        ActiveScreen.ScrollOffset = Document.LineCount - 1;

        CursorPosition = new Point(0, 0);
        PaintCursor();
        RecalculateLayout();
        CancelTypingHint();
    }

    private void CancelTypingHint()
    {
        popup?.Close();
        popup = null;
        popupCompletions?.Dispose();
        popupCompletions = null;
    }

    /// <summary>
    /// With lastCdDir "/home/u/src", cmd "make" and exports {CC: "clang"}, the result is cd
    /// "/home/u/src" &amp;&amp; CC=clang make. The interactive wrapper is applied before the
    /// exports, so the assignments go in front of the shell invocation.
    /// </summary>
    public string BuildCommand(string cmd, bool? interactiveMode = null)
    {
        string prefix = "cd \"" + lastCdDir + "\" && ";
        interactiveMode = interactiveMode ?? session.VTSettings.InteractiveModeWrapper;
        if (interactiveMode.Value)
        {
            cmd = session.VTSettings.DefaultShell + " -i -c \"" + SessionAnalyzer.Escape(cmd) + "\"";
        }
        foreach (var ext in exports)
        {
            cmd = ext.Key + "=" + ext.Value + " " + cmd;
        }
        return prefix + cmd;
    }

    public bool Submit()
    {
        return Execute(null);
    }

    /// <summary>
    /// Returns false only when there is no prompt. A given line first replaces the prompt text. An
    /// empty line only redraws the prompt. Every other line is recorded in history, and then the
    /// prompt is halted before dispatch.
    /// </summary>
    public bool Execute(string line)
    {
        if (currentCommand == null)
        {
            return false;
        }
        if (line != null)
        {
            currentCommand.SetText(line);
        }
        else
        {
            line = currentCommand?.Text;
        }
        if (String.IsNullOrEmpty(line))
        {
            ShowPrompt();
            return true;
        }
        
        HaltCurrentCommand();
        try
        {
            commandHistory.Add(line);
            analyzer.AddCommand(line);
            if (line.StartsWith("cd "))
            {
                string path = line.Substring("cd ".Length).Trim();
                ChangeDirectory(path);
            }
            else if (line.StartsWith("export "))
            {
                // "export A=1" sets exports["A"] to "1", "export A=" removes A, and a line with no
                // '=' changes nothing.
                string text = line.Substring("export ".Length).Trim();
                int equals = text.IndexOf('=');
                if (equals != -1)
                {
                    var varname = text.Substring(0, equals);
                    if (equals == text.Length - 1)
                    {
                        exports.Remove(varname);
                    }
                    else
                    {
                        exports[varname] = text.Substring(equals + 1);
                    }
                }
                ShowPrompt();
            }
            else
            {
                var channel = session.Session.OpenChannel(BuildCommand(line), DefaultTerminalName, ChannelMode.Command);
                if (channel == null)
                {
                    throw new Exception("Failed to open an SSH channel");
                }
                // The tokenizer starts at the blank line that HaltCurrentCommand appended, which
                // is where this command's output begins.
                var history = new PatternTokenizer(this, line, lastCdDir, Document.LineCount - 1);
                histories.Add(history);
                var channelSession = new ChannelSession(channel, this, history);
                this.interactiveSession = channelSession;
                // When the channel closes, EndCommand runs for this exact session, so a later
                // command is not affected.
                channel.Closed += new ObjectHandler(sender => EndCommand(line, channelSession));
                channel.ReadAsyncEnabled = true;

                channel.ResizePty(CellGridSize.Width, CellGridSize.Height, 0, 0);
            }
        }
        catch (Exception ex)
        {
            // A failure prints the message and restores the prompt. The line still counts as
            // handled.
            WriteText(Colorize(ex.Message, 1));
            ShowPrompt();
            return true;
        }
        return true;
    }

    /// <summary>
    /// Treats everything from column start of document line `line` to the end of the document as
    /// one string. The lines are joined without separators, so hard wraps add nothing to offsets.
    /// </summary>
    public class EditRegion
    {
        private readonly SmartTerminal term;
        private readonly int start;
        private readonly int line;
        public TextPosition Start => PositionAt(0);

        public EditRegion(SmartTerminal term, int line, int start)
        {
            this.term = term;
            this.start = start;
            this.line = line;
        }


        public string Text {
            get
            {
                StringBuilder vtOut = new StringBuilder();
                TextBuffer vt = term.Document;
                for (int i = this.line; i < vt.LineCount; i++)
                {
                    string line = vt.GetLine(i);
                    vtOut.Append(line);
                }
                return vtOut.ToString().Substring(this.start);
            }
            // Replacing through the terminal's ReplaceText sends the change through the command
            // branch, which rewraps the lines and updates popups.
            set
            {
                TextBuffer vt = term.Document;
                term.ReplaceText(Start, vt.EndPosition, false, value ?? "");
            }
        }

        /// <summary>
        /// With start 10 and lines of length 80 and 80, position (5, line+1) gives -10+80+5 = 75.
        /// Columns before start on the first line give negative values, and lines outside the
        /// region give -1.
        /// </summary>
        public int OffsetOf(TextPosition p)
        {
            TextBuffer vt = term.Document;
            int pos = -this.start;
            for (int i = this.line; i < vt.LineCount; i++)
            {
                int lineLen = vt.GetLine(i).Length;
                if (i == p.Line)
                {
                    return pos + p.Column;
                }
                pos += lineLen;
            }
            return -1;
        }

        /// <summary>
        /// The inverse of OffsetOf. With start 10 and line lengths 80,80, offset 70 maps to column
        /// 80 of the first line, because the check uses &lt;=, and offset 71 maps to column 1 of
        /// the next line. Negative or out-of-range offsets map to the document end.
        /// </summary>
        public TextPosition PositionAt(int pos)
        {
            if (pos >= 0)
            {
                int targetPos = pos + start;
                int currentPos = 0;
                for (int i = this.line; i < term.Document.LineCount; i++)
                {
                    int lineLen = term.Document.GetLine(i).Length;
                    if (targetPos >= currentPos && targetPos <= currentPos + lineLen)
                    {
                        return new TextPosition(targetPos - currentPos, i);
                    }
                    currentPos += lineLen;
                }
            }
            return term.Document.EndPosition;
        }

        /// <summary>
        /// SetText relies on the setter mapping -1 to the document end.
        /// </summary>
        public int CursorOffset {
            get
            {
                return OffsetOf(term.CaretPosition);
            }
            set
            {
                term.MoveCaret(PositionAt(value), SelectionOrigin.None);
            }
        }
    }

    /// <summary>
    /// The label, first line and editable region of the active prompt, plus its Up/Down history
    /// cursor.
    /// </summary>
    private class PromptLine
    {
        public readonly EditRegion region;
        public readonly int startLine;
        public readonly string label;
        private readonly SmartTerminal term;
        private List<string> history;
        private int historyIndex;

        public PromptLine(SmartTerminal term, int startLine, string label)
        {
            this.term = term;
            this.startLine = startLine;
            this.region = new EditRegion(term, startLine, label.Length);
            this.label = label;
        }

        public TextPosition Cursor
        {
            get { return region.Start; }
        }

        public string Text
        {
            get { return region.Text; }
        }

        /// <summary>
        /// True at offset 0 or right after a space. Any other character before the caret counts as
        /// mid-word.
        /// </summary>
        public bool AtWordStart
        {
            get
            {
                int pos = region.OffsetOf(term.CaretPosition);
                string text = Text;
                if (text != null && pos >= 0 && pos <= text.Length)
                {
                    if (pos == 0)
                    {
                        return true;
                    }
                    if (text[pos - 1] == ' ')
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void SetText(string text)
        {
            region.Text = text;
            region.CursorOffset = -1;
        }

        /// <summary>
        /// The first call loads history newest-first and puts the current text at index 0 as a
        /// draft, after removing any duplicate of it. Later calls save edits back into the current
        /// slot unless the text is empty. With [draft, "make", "ls"], Up goes to "make", then "ls",
        /// then wraps to draft, and Down from the draft goes to "ls".
        /// </summary>
        public void Navigate(bool up)
        {
            string current = Text;
            if (history == null)
            {
                history = LoadHistory();
                history.Remove(current ?? "");
                history.Insert(0, current ?? "");
            }
            else if (historyIndex >= 0 && historyIndex < history.Count && !string.IsNullOrEmpty(current))
            {
                history[historyIndex] = current;
            }
            if (up)
            {
                if (++historyIndex >= history.Count)
                {
                    historyIndex = 0;
                }
            }
            else
            {
                if (--historyIndex < 0)
                {
                    historyIndex = history.Count - 1;
                }
            }
            try
            {
                SetText(history[historyIndex]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saved history comes first and this terminal's commands after it. The combined list is
        /// reversed so the newest come first, and the first occurrence of each line is kept. Saved
        /// ["a","b"] plus local ["a"] gives ["a","b"].
        /// </summary>
        internal List<string> LoadHistory()
        {
            string[] saved = term.analyzer?.GetHistory();
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            if (saved == null)
            {
                saved = new string[0];
            }
            foreach (string line in saved.Concat(term.commandHistory).Reverse())
            {
                if (!seen.Contains(line))
                {
                    result.Add(line);
                    seen.Add(line);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Binds one remote channel to the terminal. It forwards input and resizes, posts output to the
    /// UI thread, and disposes the channel.
    /// </summary>
    private class ChannelSession : IDisposable
    {
        private Libssh2Channel channel;
        private SmartTerminal term;
        public readonly PatternTokenizer log;
        private bool receivedFirstOutput;
        private Utf8ChunkDecoder utf8Decoder = new Utf8ChunkDecoder();

        public int ExitStatus => channel.ExitStatus;

        public ChannelSession(Libssh2Channel channel, SmartTerminal term, PatternTokenizer log)
        {
            this.channel = channel;
            this.term = term;
            this.log = log;
            channel.DataReceived += new ChannelDataHandler(HandleChunk);
        }

        /// <summary>
        /// Leading CR and LF are stripped until the first non-empty output, so chunks holding only
        /// newlines before then are dropped. Writes are queued onto the UI thread, and they are
        /// dropped if a different session has become current in the meantime.
        /// </summary>
        private void HandleChunk(object sender, byte[] chunk, int index, int count, int stream)
        {
            var output = utf8Decoder.Decode(chunk, index, count);
            if (!receivedFirstOutput)
            {
                output = output.TrimStart('\r', '\n');
                if (output == "")
                {
                    return;
                }
                receivedFirstOutput = true;
            }
            term.doInvoke(new Action(() =>
            {
                if (this.term.interactiveSession == this)
                {
                    this.term.WriteText(output);
                }
            }));
        }

        public void Write(byte[] data, SendSource source)
        {
            channel.OutputStream.Write(data, 0, data.Length);
        }

        public void Resize(int width, int height)
        {
            this.channel.ResizePty(width, height, 0, 0);
        }

        public void Dispose()
        {
            this.channel.Dispose();
        }
    }

    /// <summary>
    /// Returns no highlighter when no auto-link extensions are set or no command is running.
    /// Otherwise it builds one from the running command's tokenizer.
    /// </summary>
    internal override ISpanHighlighter CreateHighlighter()
    {
        if (string.IsNullOrEmpty(this.VTSettings.AutoLinkExtensions))
        {
            return null;
        }
        return interactiveSession?.log?.CreateSplitter();
    }

    /// <summary>
    /// Batches cross-thread work. Only an enqueue that finds the queue empty posts BeginInvoke, and
    /// that one _InvokeAll drains every queued action in FIFO order.
    /// </summary>
    private Queue<Action> invokeQueue = new Queue<Action>();
    private void doInvoke(Action action)
    {
        bool wasEmpty;
        lock (invokeQueue)
        {
            wasEmpty = invokeQueue.Count == 0;
            invokeQueue.Enqueue(action);
        }
        if (wasEmpty)
        {
            BeginInvoke(new Action(_InvokeAll));
        }
    }
    private void _InvokeAll()
    {
        // Each action runs outside the lock, so it can enqueue more work. Any exception it throws
        // is swallowed, so the remaining actions still run.
        while (true)
        {
            Action action;
            lock (invokeQueue)
            {
                if (invokeQueue.Count == 0)
                {
                    break;
                }
                action = invokeQueue.Dequeue();
            }
            try
            {
                action();
            } catch
            {

            }
        }
    }
    /// <summary>
    /// Called from the channel's Closed event, then queued behind any pending output so that the
    /// output is written before the prompt. The exit status is read before disposal, and a null
    /// session counts as 0.
    /// </summary>
    private void EndCommand(string line, ChannelSession item)
    {
        doInvoke(new Action(() =>
        {
            int exitCode = item?.ExitStatus ?? 0;
            item?.Dispose();
            if (exitCode != 0)
            {
                WriteText(Colorize(string.Format("'{0}' exited with code {1}", line, exitCode), 1));
            }
            // Clearing interactiveSession makes later output chunks from this channel be dropped,
            // and it stops input and resizes from reaching the channel.
            ResetHighlighter();
            this.interactiveSession = null;
            ShowPrompt();
        }));
    }
    /// <summary>
    /// A selected history entry replaces the prompt text, and choosing it with Return also submits
    /// it.
    /// </summary>
    private void Popup_ItemSelected(CompletionItem arg1, Keys arg2)
    {
        currentCommand?.SetText(arg1.Value);
        if (arg2 == Keys.Return)
        {
            Submit();
        }
    }

    /// <summary>
    /// Default comes from Ctrl+Space, a slash, or reopening after a directory completion. Space
    /// comes from a space or the first character of a word. Options comes from '-' at a word start.
    /// Tab is passed to the popup as a flag.
    /// </summary>
    private enum CompletionMode
    {
        Default = 0,
        Space = 1,
        Options = 2,
        Tab = 3,
    }
}
