using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;


/// <summary>
/// Extends CodeEditor with features driven by a SyntaxHighlighter's spans: span-based coloring,
/// bracket-pair highlighting, folding, diagnostic markers, a completion popup, a parameter tooltip,
/// delayed hover tips and configurable key bindings.
/// </summary>
public class CodeEditor2 : CodeEditor, ICompletionHost
{
    /// <summary>
    /// Combined delegate passed to the highlighter on every Reset, RetokenizeLine and
    /// ApplyLineChange; ScanRequested subscribers form it, and it stays null while nobody
    /// subscribes.
    /// </summary>
    private SyntaxHighlighter.SpanBuilder spanBuilder;
    public event SyntaxHighlighter.SpanBuilder ScanRequested
    {
        add { spanBuilder += value; }
        remove { spanBuilder -= value; }
    }
    /// <summary>
    /// Any platform other than Unix and MacOSX counts as Windows; the result picks the focus and
    /// key handling in DispatchMessage, ShowTooltip and OnMouseDown.
    /// </summary>
    public static bool IsWindowsPlatform()
    {
        PlatformID os = Environment.OSVersion.Platform;
        if (os == PlatformID.Unix || os == PlatformID.MacOSX)
            return false;
        return true;
    }

    #region vars
    /// <summary>
    /// One highlighter instance feeds coloring, word lookup, FindNext, bracket highlighting, hover
    /// tips and the FoldingState built in the constructor.
    /// </summary>
    private readonly SyntaxHighlighter highlighter = new SyntaxHighlighter();
    /// <summary>
    /// RaiseSelectionChanged picks one of these palettes from the first character of a paired span;
    /// the low alpha values let the text show through the fill.
    /// </summary>
    public HighlightPalette parenHighlight = new HighlightPalette(
        new System.Drawing.SolidBrush(Color.FromArgb(100, Color.LightYellow)),
        new Pen(Color.FromArgb(50, Color.Blue), 1), null);
    public HighlightPalette braceHighlight = new HighlightPalette(
        new System.Drawing.SolidBrush(Color.FromArgb(50, Color.LightGreen)),
        new Pen(Color.FromArgb(50, Color.Blue), 1), null);
    public HighlightPalette bracketHighlight = new HighlightPalette(
        new System.Drawing.SolidBrush(Color.FromArgb(50, Color.LightBlue)),
        new Pen(Color.FromArgb(50, Color.Blue), 1), null);
    public HighlightPalette angleHighlight = new HighlightPalette(
        new System.Drawing.SolidBrush(Color.FromArgb(50, Color.LightGray)),
        new Pen(Color.FromArgb(50, Color.Blue), 1), null);
    /// <summary>
    /// Indexed by span nesting level in GetLineColorRuns; a null or empty array falls back to the
    /// default foreground.
    /// </summary>
    public Brush[] LevelBrushes;
    /// <summary>
    /// Used instead of the bracket palettes when a paired span has no partner.
    /// </summary>
    public HighlightPalette mismatchHighlight = new HighlightPalette(
        new System.Drawing.SolidBrush(Color.FromArgb(100, Color.Red)),
        new Pen(Color.FromArgb(50, Color.Black), 1), null);
    /// <summary>
    /// Empty palette for paired spans whose first character is none of the four bracket kinds.
    /// </summary>
    public HighlightPalette plainHighlight = new HighlightPalette(null, null, null);

    private DiagnosticMarkers markers;
    private FoldingState folding;
    public ImageList Icons;
    /// <summary>
    /// Looked up first in OnKeyDown, so a bound chord takes priority over every other key handling
    /// here.
    /// </summary>
    protected CommandRegistry keyBindings = new CommandRegistry(DefaultCommands.All);
    /// <summary>
    /// Id of the current bracket-match highlight, or -1 when none; passed back to SetHighlight and
    /// RemoveHighlight so the highlight is replaced rather than stacked.
    /// </summary>
    private int highlightId = -1;

    private CommandHandler commandHandler;
    private CompletionListPopup completion;
    private ParameterTooltip tooltip;
    /// <summary>
    /// True only while ShowTooltip runs, so the brief focus change caused by opening the tooltip
    /// does not make OnLostFocus close it again.
    /// </summary>
    private bool focusingTooltip;
    /// <summary>
    /// Offered each TAB key press before base handling; setting handled to true swallows the key.
    /// </summary>
    internal TabPressHandler tabHandler;
    internal SnippetSession snippetSession;
    #endregion

    /// <summary>
    /// InitializeComponent must run first because it creates the hover timer; markers and folding
    /// are registered as line maps so they follow line edits, and folding gets the highlighter to
    /// find foldable ranges.
    /// </summary>
    public CodeEditor2()
    {
        InitializeComponent();
        markers = new DiagnosticMarkers();
        folding = new FoldingState(highlighter);
        LineMaps.Add(markers);
        LineMaps.Add(folding);
        AddMargin(new FoldingState.FoldMarginRenderer(folding));
    }

    #region Commands
    public delegate void CommandHandler(CodeEditor2 sender, CompletionListItem item, Keys keys);
    public event CommandHandler CommandInvoked
    {
        add { commandHandler += value; }
        remove { commandHandler -= value; }
    }
    /// <summary>
    /// Invokes every CommandInvoked subscriber with this editor; does nothing when there are none.
    /// </summary>
    public void RaiseCommand(CompletionListItem item, Keys keys)
    {
        if (commandHandler != null)
            commandHandler(this, item, keys);
    }
    public delegate void SegmentChangedHandler(CodeEditor2 sender, int line, int from, int to, object data, bool flag);
    private SegmentChangedHandler segmentChanged;
    public Control EditorControl
    {
        get { return this; }
    }
    public string CurrentLineText
    {
        // Null when there is no document or the caret line is -1.
        get { return base.Document == null || CaretPosition.Line == -1 ? null : base.Document.GetLine(CaretPosition.Line); }
    }
    /// <summary>
    /// Retargets a message forwarded from elsewhere to this control's handle so it is handled as if
    /// sent here. PreProcessMessage gets the first chance (shortcut keys). On non-Windows platforms
    /// a message with this code goes straight to OnKeyPress with WParam as the character, instead
    /// of through WndProc.
    /// </summary>
    public void DispatchMessage(System.Windows.Forms.Message message)
    {
        message.HWnd = this.Handle;
        if (this.PreProcessMessage(ref message))
            return;
        if (!IsWindowsPlatform() && message.Msg == 0x0102)
            OnKeyPress(new KeyPressEventArgs((char)(int)message.WParam));
        else
            WndProc(ref message);
    }
    #endregion
    #region AC
    /// <summary>
    /// Creates the popup on first use and reuses it after that. Filtering right after Show means a
    /// popup opened mid-word lists only entries matching the word already typed.
    /// </summary>
    public void ShowCompletions(IEnumerable<CompletionListItem> items)
    {
        if (this.completion == null)
            this.completion = new CompletionListPopup(this);
        this.completion.BackgroundColor = BackgroundColor;
        this.completion.Show(new CompletionSource(this, items), true, false);
        UpdateCompletions();
    }
    #endregion
    #region Tooltip
    /// <summary>
    /// Keeps an open tooltip aligned with the scrolled text, and drops any hover tip while
    /// restarting the hover delay.
    /// </summary>
    protected override void OnScroll(ScrollEventArgs e)
    {
        base.OnScroll(e);
        if (IsTooltipVisible)
            tooltip.Reposition();
        ResetHoverTip();
    }
    /// <summary>
    /// Always replaces an existing tooltip. The hint text is built only for a non-null action, e.g.
    /// action "insert" gives "Press TAB to insert". Focus is taken back so typing continues in the
    /// editor.
    /// </summary>
    public void ShowTooltip(IItemCollection items, int index, string action)
    {
        HideTooltip();
        tooltip = new ParameterTooltip(this);
        //hack for Unix: ScrollableControl periodically steals the input focus from the memo-control, therefore we  need to handle arrows
        //differently than on Windows
        focusingTooltip = true;
        Control owner = null;
        if (!IsWindowsPlatform())
            owner = this;
        tooltip.Show(items, index, action == null ? null : "Press TAB to " + action, owner);
        this.Focus();
        focusingTooltip = false;
    }
    protected override void OnLostFocus(EventArgs e)
    {
        if (!focusingTooltip)
            HideTooltip();
        base.OnLostFocus(e);
    }
    public void HideTooltip()
    {
        if (tooltip != null)
        {
            this.tooltip.Close();
            this.tooltip = null;
        }
    }
    public bool IsCompletionOpen
    {
        get { return completion != null && completion.IsOpen; }
    }
    public bool IsTooltipVisible
    {
        get { return tooltip != null && tooltip.IsVisible; }
    }
    #endregion
    #region Typing
    /// <summary>
    /// A character is a delimiter when it is missing from ReadonlyTextBrowser.WordCharacters.
    /// </summary>
    protected virtual bool IsDelimiter(char ch)
    {
        return ReadonlyTextBrowser.WordCharacters.IndexOf(ch) == -1;
    }
    /// <summary>
    /// Typing a delimiter such as a space or '(' closes the completion popup before the character
    /// is inserted; with Ctrl held the popup stays open.
    /// </summary>
    protected override void RaisePreKeyPress(char ch, ref string text, ref TextDocument.TextPosition offset)
    {
        if (completion != null && completion.IsOpen && IsDelimiter(ch) && (ModifierKeys & Keys.Control) == 0)
            completion.Close();
        base.RaisePreKeyPress(ch, ref text, ref offset);
    }
    /// <summary>
    /// A current word starting with a digit hides the popup, since a number is being typed; any
    /// other word, including null, is passed to Filter.
    /// </summary>
    private void UpdateCompletions()
    {
        if (completion != null && completion.IsOpen)
        {
            string word = GetCurrentWord();
            if (word != null && word.Length > 0 && word[0] >= '0' && word[0] <= '9')
                this.completion.Hide();
            else
                this.completion.Filter(word, true);
        }
    }
    #endregion
    /// <summary>
    /// When tabHandler claims the TAB, base handling is skipped, so no tab character is inserted.
    /// After base handling, printable characters and backspace refilter completions; other control
    /// characters do not.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (e.KeyChar == '\t' && tabHandler != null)
        {
            bool handled = false;
            tabHandler(ref handled);
            if (handled)
                return;
        }
        base.OnKeyPress(e);
        if (!Char.IsControl(e.KeyChar) || e.KeyChar == '\b')
            UpdateCompletions();
    }
    /// <summary>
    /// When the caret is off-screen this is the whole display rectangle; otherwise it runs from the
    /// caret to the right edge of the text area, one cell tall, in screen coordinates.
    /// </summary>
    public Rectangle CaretScreenRectangle
    {
        get
        {
            int column;
            if (!IsPositionVisible(CaretPosition, out column))
                return RectangleToScreen(DisplayRectangle);
            Point point = Point.Round(PositionToPoint(column, CaretPosition.Line));
            Rectangle rect = new Rectangle(point.X, point.Y, TextArea.Right - point.X, (int)base.CellSize.Height);
            return RectangleToScreen(rect);
        }
    }
    public float LineHeight
    {
        get { return base.CellSize.Height; }
    }
    private Color backgroundColor = SystemColors.Window;
    public Color BackgroundColor
    {
        get
        {
            return backgroundColor;
        }
        set
        {
            backgroundColor = value;
        }
    }
    public SyntaxHighlighter.Span GetCurrentToken()
    {
        return highlighter.SpanAt(CaretPosition.Line, CaretPosition.Column);
    }
    /// <summary>
    /// Returns the full text of the highlighter span under the caret, whatever its kind, or null
    /// when no span covers the caret.
    /// </summary>
    public virtual string GetCurrentWord()
    {
        SyntaxHighlighter.Span span = highlighter.SpanAt(CaretPosition.Line, CaretPosition.Column);
        if (span == null)
            return null;
        return base.Document.GetLine(span.LineIndex).Substring(span.startColumn, span.endColumn - span.startColumn);
    }
    /// <summary>
    /// Turning auto focus off also disables the caret and pulls focus to the editor.
    /// </summary>
    public void SetAutoFocus(bool enabled)
    {
        CaretEnabled = enabled;
        if (!enabled)
            Focus();
    }
    public void NavigateTooltip(int direction)
    {
        if (!IsTooltipVisible)
            return;
        tooltip.Navigate(direction);
    }
    public void ExecuteAction(SnippetTemplate template)
    {
        template.BeginSession(this, CaretPosition);
    }
    /// <summary>
    /// Walks spans from the caret in the chosen direction and tests only spans that have a Pair. A
    /// span whose partner lies ahead makes the walk jump past that partner, so enclosed content is
    /// skipped. toStart picks the span's start when it matches backward and its end otherwise. A
    /// target equal to the caret is skipped, so repeated calls move on.
    /// </summary>
    public bool FindNext(bool backward, bool toStart, bool extendSelection, SearchPredicate predicate)
    {
        if (highlighter == null)
            return false;
        int step = backward ? -1 : 1;
        // Exclusive bound: -1 when searching backward, LineCount when searching forward.
        int endLine = backward ? -1 : LineCount;
        List<SyntaxHighlighter.Span> spans = highlighter.GetLineSpans(CaretPosition.Line);
        int index = highlighter.FindSpanIndex(spans, CaretPosition.Column, backward ? SyntaxHighlighter.MatchMode.Before : SyntaxHighlighter.MatchMode.After);
        int startLine = CaretPosition.Line;
        // Index -1 means the caret line has no span in the search direction, so the walk starts on
        // the next line.
        if (index == -1)
            startLine += step;
        int line = startLine;
        while (line != endLine)
        {
            spans = highlighter.GetLineSpans(line);
            int endIndex = backward ? -1 : spans.Count;
            // Entering a line without a carried index starts at its first span (forward) or its
            // last span (backward).
            if (index == -1)
                index = backward ? spans.Count - 1 : 0;
            bool jumped = false;
            while (index != endIndex)
            {
                if (index == -1 || index >= spans.Count)
                    break;
                SyntaxHighlighter.Span span = spans[index];
                if (span.Pair != null)
                {
                    if ((span.Pair.StartPoint > span.StartPoint) != backward)
                    {
                        index = span.Pair.ordinal + step;
                        line = span.Pair.LineIndex - (index == -1 ? 0 : step);
                        jumped = true;
                        break;
                    }
                    string text = base.GetLine(span.LineIndex).Substring(span.startColumn, span.endColumn - span.startColumn);
                    if (predicate(text))
                    {
                        TextDocument.TextPosition target = backward == toStart ? span.StartPoint : span.EndPoint;
                        if (!(target == CaretPosition))
                        {
                            // Sets the selection anchor before the caret moves, so extendSelection
                            // can select from the old caret position to the match.
                            SetSelection(extendSelection, CaretPosition);
                            MoveCaret(target, ReadonlyTextBrowser.SelectionOrigin.None);
                            return true;
                        }
                    }
                }
                index += step;
            }
            // Without a jump, the next line is scanned from its edge in the search direction.
            if (!jumped)
                index = backward ? -1 : 0;
            line += step;
        }
        return false;
    }
    #region line markings
    /// <summary>
    /// Lock-free subscribe and unsubscribe: CompareExchange swaps in the new combined delegate only
    /// if the field still holds the value it was built from, and otherwise retries with the current
    /// value.
    /// </summary>
    public event SegmentChangedHandler SegmentChanged
    {
        add
        {
            SegmentChangedHandler current = segmentChanged;
            SegmentChangedHandler previous;
            do
            {
                previous = current;
                SegmentChangedHandler combined = (SegmentChangedHandler)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<SegmentChangedHandler>(ref segmentChanged, combined, previous);
            } while (current != previous);
        }
        remove
        {
            SegmentChangedHandler current = segmentChanged;
            SegmentChangedHandler previous;
            do
            {
                previous = current;
                SegmentChangedHandler combined = (SegmentChangedHandler)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<SegmentChangedHandler>(ref segmentChanged, combined, previous);
            } while (current != previous);
        }
    }
    internal virtual void RaiseSegmentChanged(int line, int from, int to, object data, bool flag)
    {
        if (segmentChanged != null)
            segmentChanged(this, line, from, to, data, flag);
    }
    #endregion
    #region Folding
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        //hack for unix where a panel doesn't get focus on a click
        if (!IsWindowsPlatform())
            Focus();
    }
    /// <summary>
    /// Layout and redraw happen only when some fold on the caret line was removed.
    /// </summary>
    public void UnfoldAtCaret()
    {
        if (folding.RemoveFoldsOnLine(CaretPosition.Line))
        {
            RecalculateLayout();
            Redraw();
        }
    }
    public void FoldAtCaret()
    {
        if (this.folding.FoldAt(CaretPosition.Line, this))
        {
            RecalculateLayout();
            Redraw();
        }
    }
    /// <summary>
    /// Snapshot meant for ApplyFoldState; each entry records a line index and that line's text.
    /// </summary>
    public FoldEntry[] GetFoldState()
    {
        return folding.GetFoldRegions();
    }
    public void ApplyFoldState(FoldEntry[] entries)
    {
        foreach (FoldEntry entry in entries)
        {
            int line = entry.Index;
            if (line >= highlighter.LineCount || highlighter.Document.GetLine(line) != entry.Signature)
            {
                int found = -1;
                bool ambiguous = false;
                for (int i = 0; i < highlighter.Document.LineCount; i++)
                {
                    if (highlighter.Document.GetLine(i) == entry.Signature)
                    {
                        if (found == -1)
                            found = i;
                        else
                        {
                            ambiguous = true;
                            break;
                        }
                    }
                }
                if (ambiguous)
                    continue;
                line = found;
            }
            if (line != -1)
                folding.FoldAt(line, this);
        }
        RecalculateLayout();
        Redraw();
    }
    #endregion
    #region mouse
    private DateTime lastMouseMove;
    private System.Drawing.Point mousePosition;
    /// <summary>
    /// Closes the hover tip as soon as the pointer leaves the text or the span that opened it.
    /// Setting mouseMoved lets the next timer tick consider a new tip.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        lastMouseMove = DateTime.Now;
        mousePosition = e.Location;
        if (hoverControl != null)
        {
            TextDocument.TextPosition position = HitTest(mousePosition, false);
            if (!position.IsValid || highlighter.SpanAt(position.Line, position.Column) != hoveredSpan)
            {
                hoverControl.Dispose();
                hoverControl = null;
            }
        }
        mouseMoved = true;
    }
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Timer hoverTimer;
    private SyntaxHighlighter.Span hoveredSpan;
    private Control hoverControl;
    private HoverTipHandler hoverTipHandler;
    public event HoverTipHandler HoverTipRequested
    {
        add
        {
            HoverTipHandler current = hoverTipHandler;
            HoverTipHandler previous;
            do
            {
                previous = current;
                HoverTipHandler combined = (HoverTipHandler)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange<HoverTipHandler>(ref hoverTipHandler, combined, previous);
            } while (current != previous);
        }
        remove
        {
            HoverTipHandler current = hoverTipHandler;
            HoverTipHandler previous;
            do
            {
                previous = current;
                HoverTipHandler combined = (HoverTipHandler)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange<HoverTipHandler>(ref hoverTipHandler, combined, previous);
            } while (current != previous);
        }
    }
    #region delayed tooltip
    /// <summary>
    /// Pairs the items with the editor's image list; Icons.Images is read each time Images is
    /// accessed, so Icons must be set by then.
    /// </summary>
    private class CompletionSource : ICompletionSource
    {
        private CodeEditor2 editor;
        private IEnumerable<CompletionListItem> items;
        public CompletionSource(CodeEditor2 editor, IEnumerable<CompletionListItem> items)
        {
            this.editor = editor;
            this.items = items;
        }
        public System.Collections.IEnumerable Images
        {
            get { return editor.Icons.Images; }
        }
        public IEnumerable<CompletionListItem> Items
        {
            get { return items; }
        }
    }

    private bool mouseMoved;
    /// <summary>
    /// The timer runs all the time; a tip is requested only after the mouse moved and then rested
    /// at least 300 ms, and only if someone subscribed. Clearing mouseMoved limits this to one
    /// request per rest. Hovering the same span while its tip exists keeps that tip.
    /// </summary>
    private void OnHoverTimerTick(object sender, System.EventArgs e)
    {
        if (mouseMoved && (DateTime.Now - lastMouseMove).TotalMilliseconds >= 300 && hoverTipHandler != null)
        {
            TextDocument.TextPosition position = HitTest(mousePosition, false);
            mouseMoved = false;
            if (position.IsValid)
            {
                SyntaxHighlighter.Span span = highlighter.SpanAt(position.Line, position.Column);
                if (span == hoveredSpan && hoverControl != null)
                    return;
                hoveredSpan = span;
                if (hoverControl != null)
                {
                    hoverControl.Dispose();
                    hoverControl = null;
                }
                hoverTipHandler(position, ref hoverControl);
                if (hoverControl != null)
                {
                    hoverControl.Parent = this;
                    if (hoveredSpan != null)
                        hoverControl.Left = (int)PositionToPoint(base.Document.GetColumn(hoveredSpan.LineIndex, hoveredSpan.startColumn, TabSize), hoveredSpan.LineIndex).X + 5;
                    else
                        hoverControl.Left = this.mousePosition.X + 10;
                    // Places the tip 5 px below the bottom of the hovered line.
                    hoverControl.Top = (int)(PositionToPoint(0, position.Line).Y + base.CellSize.Height) + 5;
                    hoverControl.Show();
                }
            }
        }
    }
    /// <summary>
    /// Restarts the 300 ms rest period and disposes the hover tip only while it is visible.
    /// </summary>
    private void ResetHoverTip()
    {
        lastMouseMove = DateTime.Now;
        if (hoverControl != null && hoverControl.Visible)
        {
            hoverControl.Dispose();
            hoverControl = null;
        }
    }
    #endregion
    #endregion
    #region public override functions
    public int GetLineLengthWithEnding(int line)
    {
        return base.Document.GetLineLengthWithEnding(line);
    }
    /// <summary>
    /// Also resets the highlighter to the current document and span builder, forcing a full rescan;
    /// Rescan goes through here, so it also runs base.ClearHistory.
    /// </summary>
    protected override void ClearHistory()
    {
        base.ClearHistory();
        highlighter.Reset(base.Document, spanBuilder);
    }
    public void Rescan()
    {
        ClearHistory();
    }
    /// <summary>
    /// Produces one color run per span, and null for lines the highlighter has not produced.
    /// Example: with three level brushes, a span at nesting level 4 falls back to LevelBrushes[0].
    /// </summary>
    protected override ReadonlyTextBrowser.ColorRun[] GetLineColorRuns(int line)
    {
        if (line >= highlighter.LineCount)
            return null;
        List<SyntaxHighlighter.Span> spans = highlighter.GetLineSpans(line);
        ReadonlyTextBrowser.ColorRun[] runs = new ReadonlyTextBrowser.ColorRun[spans.Count];
        for (int i = 0; i < spans.Count; i++)
        {
            runs[i].Start = spans[i].startColumn;
            runs[i].End = spans[i].endColumn;
            if (LevelBrushes == null || LevelBrushes.Length == 0)
                runs[i].Foreground = this.DefaultColorRuns[0].Foreground;
            else
                runs[i].Foreground = spans[i].nestingLevel >= LevelBrushes.Length ? LevelBrushes[0] : LevelBrushes[spans[i].nestingLevel];
        }
        return runs;
    }
    protected override void OnTextChanged(int line, int column, int oldLength, int newLength)
    {
        DateTime started = DateTime.Now;
        int changedLines = highlighter.RetokenizeLine(line, this.spanBuilder);
        this.LastScanMilliseconds = (DateTime.Now - started).TotalMilliseconds;
        if (changedLines > 1)
            InvalidateLines(line, line + changedLines - 1);
        base.OnTextChanged(line, column, oldLength, newLength);
        ResetHoverTip();
    }
    /// <summary>
    /// Markers, highlighter and folds are shifted in that order, before base handling, and layout
    /// is recalculated only when folds moved.
    /// </summary>
    protected override void OnRangeChanged(TextDocument.TextPosition start, TextDocument.TextPosition oldEnd, TextDocument.TextPosition newEnd)
    {
        int line = start.Line, oldCount = oldEnd.Line - start.Line, newCount = newEnd.Line - start.Line;
        if (start.Column == 0 && oldEnd == start && newEnd.Line == start.Line + 1 && newEnd.Column == 0 && line > 0)
            line--;
        // The same adjustment for removing a whole line from column 0 up to column 0 of the next
        // line.
        if (start.Column == 0 && newEnd == start && oldEnd.Line == start.Line + 1 && oldEnd.Column == 0 && line > 0)
            line--;
        markers.ShiftMarkers(line, oldCount, newCount);

        DateTime started = DateTime.Now;
        highlighter.ApplyLineChange(line, oldCount, newCount, this.spanBuilder);
        this.LastScanMilliseconds = (DateTime.Now - started).TotalMilliseconds;
        bool layoutChanged;
        folding.ShiftFolds(line, oldCount, newCount, out layoutChanged);
        base.OnRangeChanged(start, oldEnd, newEnd);
        if (layoutChanged)
            RecalculateLayout();
        ResetHoverTip();
    }
    #endregion
    #region utils
    public void EndSnippetSession()
    {
        if (snippetSession == null)
            return;
        snippetSession.EndSession();
        snippetSession = null;
    }
    /// <summary>
    /// Bracket matching runs only when the selection is not being dragged and the caret sits right
    /// after a span marked Paired; in any other case the previous highlight is removed.
    /// </summary>
    protected override void RaiseSelectionChanged(TextDocument.TextPosition start, TextDocument.TextPosition end, bool selecting, ReadonlyTextBrowser.SelectionUpdateSource source)
    {
        ResetHoverTip();
        if (!selecting)
        {
            SyntaxHighlighter.Span span = highlighter.SpanAt(end.Line, end.Column);
            if (span == null || span.role != SyntaxHighlighter.Span.BoundaryKind.Paired || CaretPosition.Line != span.LineIndex || CaretPosition.Column != span.endColumn)
            {
                RemoveHighlight(highlightId);
                highlightId = -1;
            }
            else
            {
                string lineText = base.Document.GetLine(span.LineIndex);
                string text = "";
                // Span columns may be stale relative to the line text; the length check avoids an
                // out-of-range Substring and leaves text empty.
                if (span.endColumn <= lineText.Length)
                    text = lineText.Substring(span.startColumn, span.endColumn - span.startColumn);
                if (text.Length >= 1)
                {
                    HighlightPalette palette;
                    switch (text[0])
                    {
                        case '(':
                        case ')':
                            palette = parenHighlight;
                            break;
                        case '[':
                        case ']':
                            palette = bracketHighlight;
                            break;
                        case '{':
                        case '}':
                            palette = braceHighlight;
                            break;
                        case '<':
                        case '>':
                            palette = angleHighlight;
                            break;
                        default:
                            palette = plainHighlight;
                            break;
                    }
                    TextDocument.TextPosition from, to;
                    if (span.Pair == null)
                    {
                        palette = mismatchHighlight;
                        from = span.StartPoint;
                        to = span.EndPoint;
                        if (from < to)
                        {
                            to = span.StartPoint;
                            from = span.EndPoint;
                        }
                    }
                    else if (span.StartPoint < span.Pair.StartPoint)
                    {
                        from = span.StartPoint;
                        to = span.Pair.EndPoint;
                    }
                    else
                    {
                        from = span.Pair.StartPoint;
                        to = span.EndPoint;
                    }
                    highlightId = SetHighlight(highlightId, from, to, palette);
                }
            }
        }
        base.RaiseSelectionChanged(start, end, selecting, source);
    }
    public void ClearMarkers()
    {
        markers.Clear();
        Redraw();
        RecalculateLayout();
    }
    public void AddMarker(int line, DiagnosticMarkers.MarkerSeverity severity, string text, int column)
    {
        markers.Add(line - 1, severity, text, column);
    }
    public void RefreshLayout()
    {
        Redraw();
        RecalculateLayout();
    }
    /// <summary>
    /// A negative column is clamped to 0, and the line argument is translated through
    /// markers.GetLineForId before use. Folds covering the target are removed first, so the caret
    /// does not land in hidden text.
    /// </summary>
    public void MoveCaret(int line, int column)
    {
        if (column < 0)
            column = 0;
        line = markers.GetLineForId(line);
        if (folding.RemoveFoldsAt(line, column))
        {
            RebuildVisualLines();
            Redraw();
        }
        MoveCaret(new TextDocument.TextPosition(column, line), ReadonlyTextBrowser.SelectionOrigin.None);
    }
    #endregion

    #region keyboard mapping
    /// <summary>
    /// The getter lists command name to chord; the setter clears every binding, then looks each
    /// command up by name, so a repeated chord keeps the last command given for it.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IEnumerable<KeyValuePair<string, CommandRegistry.KeyChord>> KeyMappings
    {
        get
        {
            var result = new List<KeyValuePair<string, CommandRegistry.KeyChord>>();
            foreach (var binding in keyBindings.CommandsByKey)
                result.Add(new KeyValuePair<string, CommandRegistry.KeyChord>(binding.Value.Name, binding.Key));
            return result;
        }
        set
        {
            keyBindings.CommandsByKey.Clear();
            foreach (var mapping in value)
                keyBindings.CommandsByKey[mapping.Value] = keyBindings.GetCommand(mapping.Key);
        }
    }
    /// <summary>
    /// A bound chord runs its command and suppresses the key entirely. Escape closes the tooltip
    /// and hover tip and still reaches base handling, unless Escape itself is bound.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        CommandRegistry.EditorCommand command;
        if (keyBindings.CommandsByKey.TryGetValue(new CommandRegistry.KeyChord(e), out command))
        {
            command.Execute(this);
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Escape)
        {
            HideTooltip();
            if (hoverControl != null)
            {
                hoverControl.Dispose();
                hoverControl = null;
            }
        }
        base.OnKeyDown(e);
    }
    #endregion

    /// <summary>
    /// The components container owns the hover timer, so disposing it stops the timer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }
    /// <summary>
    /// The hover timer is created enabled with its default interval and ticks for the control's
    /// whole lifetime.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.hoverTimer = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        this.hoverTimer.Enabled = true;
        this.hoverTimer.Tick += new System.EventHandler(this.OnHoverTimerTick);
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
        this.Name = "CodeEditorPP";
        this.ResumeLayout(false);
    }

    /// <summary>
    /// A handler sets tip to the control it wants shown; leaving it null shows nothing.
    /// </summary>
    public delegate void HoverTipHandler(TextDocument.TextPosition position, ref Control tip);
    /// <summary>
    /// Receives a span's text in FindNext; returning true makes that span the match.
    /// </summary>
    public delegate bool SearchPredicate(string text);
    internal delegate void TabPressHandler(ref bool handled);
}
/// <summary>
/// Fold record in which Signature holds the text of line Index, used to find the line again after
/// edits.
/// </summary>
public class FoldEntry
{
    public int Index;
    public string Signature;
}
