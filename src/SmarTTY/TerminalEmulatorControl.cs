/*
 * A WinForms terminal display built on CodeEditor that keeps screen text in a line-based document
 * and each character's colours in a parallel LineBuffer. Two ScreenState objects each own a
 * document, styles, scroll offset and saved cursor: screen 0 keeps unlimited scrollback and screen
 * 1 keeps none, and ActiveScreenIndex swaps which one is shown. The cursor and most arguments are
 * screen rows, which ToBufferPosition turns into document lines by adding the active ScrollOffset.
 * Writes go through WriteText, which wraps, scrolls, pads the document and records styles, and
 * painting reads those styles back through GetLineColorRuns. BeginUpdate and EndUpdate defer
 * relayout, redraw and caret moves during a batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VisualTTY;
using TextPosition = TextDocument.TextPosition;
using LineEnding = TextDocument.LineEnding;

/// <summary>
/// Simulate a text based terminal display.
/// Basic model is that there is a grid of "chars", each with colors etc.
/// </summary>
public class TerminalEmulatorControl : CodeEditor {

	string title;
	/// <summary>
	/// Screen-relative, zero-based. X may equal VisibleColumns, meaning the last column was filled
	/// and the wrap to the next row is still pending.
	/// </summary>
	Point cursor;

	/// <summary>
	/// Set true to batch changes
	/// </summary>
	bool updating;
	/// <summary>
	/// Set by RequestRelayout and ScheduleRender while updating is true, and consumed by EndUpdate.
	/// </summary>
	bool pendingRelayout;
	bool pendingRedraw;

	/// <summary>
	/// InsertText passes this as WriteText's insert argument, so when true new text is inserted and
	/// pushes existing characters right.
	/// </summary>
	protected bool overwriteMode;

	/// <summary>
	/// Created lazily by WriteText when no session is active and CreateHighlighter returns one;
	/// discarded by ResetHighlighter.
	/// </summary>
	SyntaxHighlightSession highlightSession;

	/// <summary>Style used for newly written text</summary>
	public TextCell currentStyle;

	int activeScreenIndex;

	/// <summary>Limit scrolling to only parts of the screen</summary>
	ScrollRegion scrollRegion;

	/// <summary>
	/// While true, LineBuffer.WriteCells allocates row state even for default-styled writes.
	/// </summary>
	public bool isLoading;

	// alternate screen buffers (as in XTerm)
	readonly ScreenState[] screens = new ScreenState[2];

	/// <summary>
	/// Used for bold text with the default foreground, and as the foreground of inverse cells that
	/// have no palette background.
	/// </summary>
	SolidBrush foregroundBrush = new SolidBrush(Color.White);
	SolidBrush backgroundBrush = new SolidBrush(Color.Black);

	/// <summary>
	/// Colour indexes in TextCell are looked up here; SetPalette replaces it without redrawing.
	/// </summary>
	PaletteBrushes paletteBrushes = new PaletteBrushes(ConsolePalette.PuTTY);

	public Brush inactiveBrush = Brushes.DarkGray;

	public TabStops tabStops = new TabStops();

	public bool copyOnSelect = true;

	bool autoWrap = true;

	public string timestampFormat = "HH:mm:ss";

	/// <summary>
	/// Screen 0 is created with an unlimited scroll bound and screen 1 with zero, so the alternate
	/// screen never keeps lines above its view. ActiveScreenIndex is set only after both exist,
	/// because its setter reads ActiveScreen and switches documents. The timestamp margin is added
	/// but hidden while SuppressMargins is true.
	/// </summary>
	public TerminalEmulatorControl() {
		InitializeComponent();
		CaretEnabled = true;
		RoundUpVisibleCount = false;
		for (int i = 0; i < screens.Length; i++)
			screens[i] = new ScreenState(this, i != 0 ? 0 : int.MaxValue);
		ActiveScreenIndex = 0;
		ClearMargins();
		AddMargin(new TimestampMarginRenderer(this));
		SuppressMargins = true;
	}

	public new bool CaretEnabled {
		get { return base.CaretEnabled; }
		set { base.CaretEnabled = value; }
	}

	/// <summary>
	/// TitleChanged is raised only when the new title differs from the old one.
	/// </summary>
	public string Title {
		get { return title; }
		set {
			bool changed = title != value;
			title = value;
			if (changed && TitleChanged != null)
				TitleChanged(this, EventArgs.Empty);
		}
	}

	public event EventHandler TitleChanged;

	public Size CellGridSize {
		get { return new Size(VisibleColumns, VisibleRows); }
	}

	/// <summary>Zero based position of cursor</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Point CursorPosition {
		get { return cursor; }
		// X is clamped to 0..VisibleColumns inclusive to allow the pending-wrap column; Y values
		// above VisibleRows are moved to the last row. Setting the current value returns early,
		// and during a batch the caret is not moved until EndUpdate.
		set {
			if (value.X > VisibleColumns)
				value.X = VisibleColumns;
			if (value.X < 0)
				value.X = 0;
			if (value.Y > VisibleRows)
				value.Y = VisibleRows - 1;
			if (value.Y < 0)
				value.Y = 0;
			if (value == cursor)
				return;
			cursor = value;
			if (!updating)
				PaintCursor();
		}
	}

	/// <summary>Allow changes to be made that dont update screen</summary>
	public void BeginUpdate() {
		// A single flag, not a counter: one EndUpdate ends any number of BeginUpdate calls.
		updating = true;
	}

	/// <summary>Re-enables screen updates that were disabled by BeginUpdate</summary>
	public void EndUpdate() {
		// The relayout branch redraws on its own, so with both flags set the screen is redrawn
		// twice; the caret is repainted in every case.
		updating = false;
		if (pendingRelayout) {
			RecalculateLayout();
			Redraw();
			pendingRelayout = false;
		}
		if (pendingRedraw) {
			pendingRedraw = false;
			Redraw();
		}
		PaintCursor();
	}

	///<summary>Places the blinking cursor where it needs to be</summary>
	protected void PaintCursor() {
		// With autoWrap on, a pending-wrap cursor is shown at the start of the next row: with 80
		// columns, (80, 3) shows the caret at (0, 4). EnsurePosition pads the document so that
		// caret position exists.
		Point p = cursor;
		if (autoWrap && p.X == VisibleColumns)
			p = new Point(0, p.Y + 1);
		TextPosition pos = EnsurePosition(p);
		MoveCaret(pos, SelectionOrigin.None);
	}

	protected TextPosition ToBufferPosition(Point point) {
		TextPosition pos = new TextPosition(point.X, point.Y);
		pos.Line += ActiveScreen.ScrollOffset;
		return pos;
	}

	TextPosition EnsurePosition(Point point) {
		TextPosition pos = ToBufferPosition(point);
		EnsureLineExists(pos);
		return pos;
	}

	void RequestRelayout() {
		if (updating) {
			pendingRelayout = true;
			return;
		}
		RecalculateLayout();
		Redraw();
	}

	protected void ScheduleRender() {
		if (updating) {
			pendingRedraw = true;
			return;
		}
		Redraw();
	}

	/// <summary>
	/// Appends empty lines until the line exists, then pads it with spaces up to the column, and
	/// requests a relayout only if something was added.
	/// </summary>
	void EnsureLineExists(TextPosition pos) {
		bool changed = false;
		while (pos.Line >= base.Document.LineCount) {
			base.Document.AppendLine("");
			changed = true;
		}
		int length = base.Document.GetLine(pos.Line).Length;
		if (length < pos.Column) {
			base.Document.ReplaceInLine(pos.Line, length, 0, new string(' ', pos.Column - length), LineEnding.CrLf);
			changed = true;
		}
		if (!changed)
			return;
		RequestRelayout();
	}

	protected virtual bool CanScrollBack {
		get { return false; }
	}

	/// <summary>
	/// Scrolls so the last VisibleRows document lines fill the screen and moves the cursor by the
	/// same amount so it stays on its document line. With 50 lines, 20 rows and a previous offset
	/// of 25, top becomes 30 and the cursor moves up 5 rows. The null check covers resizes that
	/// happen before the screens are created in the constructor.
	/// </summary>
	protected override void OnResize(EventArgs e) {
		base.OnResize(e);
		if (ActiveScreen == null)
			return;
		int top = base.Document.LineCount - VisibleRows;
		if (top < 0)
			top = 0;
		TopLine = top;
		int shift = top - ActiveScreen.ScrollOffset;
		ActiveScreen.ScrollOffset = top;
		if (shift != 0)
			MoveCursor(0, -shift, false);
		TrimScrollback();
		Redraw();
	}

	/// <summary>
	/// Negative rows are clamped here; column clamping is left to the CursorPosition setter.
	/// </summary>
	public void MoveCursor(int dx, int dy, bool scroll = false) {
		Point point = cursor;
		point.Offset(dx, dy);
		if (point.Y < 0)
			point.Y = 0;
		SetCursor(point, scroll);
	}

	/// <summary>
	/// With scroll set, moving below the end of a scroll region scrolls that region up one line per
	/// row of overshoot. Moving below the screen then either grows ScrollOffset, adding lines to
	/// the document, or clamps to the last row: with 24 rows, Y 26 and scroll true, the offset
	/// grows by 3 and Y becomes 23. Scrollback is trimmed only when the offset changed.
	/// </summary>
	protected void SetCursor(Point point, bool scroll = false) {
		bool scrolled = false;
		if (scrollRegion != null && scroll) {
			while (point.Y > scrollRegion.end) {
				ScrollUp(scrollRegion.start, 1, true);
				point.Y--;
				ForceRedraw();
			}
		}
		if (point.Y >= VisibleRows) {
			if (scroll) {
				ActiveScreen.ScrollOffset += point.Y - VisibleRows + 1;
				point.Y = VisibleRows - 1;
				scrolled = true;
			} else {
				point.Y = VisibleRows - 1;
			}
		}
		CursorPosition = point;
		EnsurePosition(cursor);
		if (scrolled)
			TrimScrollback();
	}

	protected void OnTextWriting(string text) {
	}

	/// <summary>Print a string at the current cursor position</summary>
	public void InsertText(string text, bool moveCursor = true) {
		if (string.IsNullOrEmpty(text))
			return;
		OnTextWriting("'" + text + "'");
		Point end = WriteText(cursor, text, currentStyle, true, overwriteMode);
		if (moveCursor)
			CursorPosition = end;
	}

	/// <summary>
	/// Copies the character and style of the cell left of the cursor, falling back to a space in
	/// the default style at column 0 or past the line's end. The copies overwrite rather than
	/// insert, and the cursor moves past them.
	/// </summary>
	protected void RepeatLastCharacter(int count) {
		TextPosition pos = ToBufferPosition(CursorPosition);
		string line = base.Document.GetLine(pos.Line);
		char c = ' ';
		if (pos.Column > 0 && line != null && pos.Column <= line.Length)
			c = line[pos.Column - 1];
		TextCell style = default(TextCell);
		LineState row = ActiveScreen.lines.GetRow(pos.Line);
		if (row != null && row.Cells != null && pos.Column > 0 && pos.Column - 1 < row.Cells.Length)
			style = row.Cells[pos.Column - 1];
		CursorPosition = WriteText(CursorPosition, new string(c, count), style, true, false);
	}

	/// <summary>
	/// The cursor never moves. Erased rows get currentStyle, so a coloured background fills the
	/// erased area; unknown modes do nothing.
	/// </summary>
	public void EraseInDisplay(EraseMode mode) {
		Point p = CursorPosition;
		int line;
		switch (mode) {
		case EraseMode.Below:
			EraseInLine(mode);
			for (line = p.Y + 1; line < VisibleRows; line++)
				ClearLine(line, 0, currentStyle);
			break;
		case EraseMode.Above:
			EraseInLine(mode);
			for (line = 0; line < p.Y; line++)
				ClearLine(line, 0, currentStyle);
			break;
		case EraseMode.All:
			for (line = 0; line < VisibleRows; line++)
				ClearLine(line, 0, currentStyle);
			break;
		default:
			return;
		}
	}

	/// <summary>Removes characters in the line</summary>
	public void EraseInLine(EraseMode mode) {
		Point p = CursorPosition;
		switch (mode) {
		case EraseMode.Below:
			ClearLine(p.Y, p.X, currentStyle);
			break;
		case EraseMode.Above:
			// Above clears from column 0 through the cursor cell itself: with the cursor at X 4,
			// five spaces cover columns 0 to 4.
			WriteText(new Point(0, p.Y), new string(' ', p.X + 1), currentStyle, true, false);
			break;
		case EraseMode.All:
			ClearLine(p.Y, 0, currentStyle);
			break;
		default:
			return;
		}
	}

	/// <summary>Deletes <paramref name="count"/> characters at the cursor, shifting the rest of the line left</summary>
	public void DeleteCharacters(int count) {
		TextPosition pos = ToBufferPosition(CursorPosition);
		base.Document.ReplaceInLine(pos.Line, pos.Column, count, "", LineEnding.CrLf);
		ActiveScreen.lines.ShiftCellsLeft(CursorPosition, count);
		Redraw();
	}

	public void InsertCharacters(int count, char c = ' ') {
		TextPosition pos = ToBufferPosition(CursorPosition);
		base.Document.ReplaceInLine(pos.Line, pos.Column, 0, new string(c, count), LineEnding.CrLf);
		// ShiftCellsRight gives the inserted cells the style that was at the cursor.
		ActiveScreen.lines.ShiftCellsRight(CursorPosition, count);
		Redraw();
	}

	/// <summary>
	/// Returning null here means WriteText never starts a highlight session unless a subclass
	/// overrides this.
	/// </summary>
	internal virtual ISpanHighlighter CreateHighlighter() {
		return null;
	}

	/// <summary>
	/// Combined write for text and cell styles - Primary way to write text.
	/// Wraps a line when it gets to the end of the screen.
	/// </summary>
	protected Point WriteText(Point position, string text, TextCell style, bool scroll = true, bool insert = false) {
		if (autoWrap && position.X >= VisibleColumns) {
			// Marking the row as wrapped makes copied text join it to the next row without a line
			// break.
			ActiveScreen.lines.MarkRowWrapped(position.Y);
			position = new Point(0, position.Y + 1);
		}
		int linesScrolled;
		if (scroll && position.Y >= VisibleRows) {
			linesScrolled = position.Y - VisibleRows + 1;
			ActiveScreen.ScrollOffset += linesScrolled;
			position.Offset(0, -linesScrolled);
		}
		// Padding the line first means currentLength is at least pos.Column, so the replaced count
		// below cannot go negative.
		EnsurePosition(position);

		// If the line is too long to fit, write it in chunks of the screen width
		if (autoWrap) {
			int spare = VisibleColumns - position.X;
			if (text.Length > spare) {
				position = WriteText(position, text.Substring(0, spare), style, true, false);
				int index = spare;
				while (index < text.Length) {
					int length = Math.Min(text.Length - index, VisibleColumns);
					position = WriteText(position, text.Substring(index, length), style, true, false);
					index += length;
				}
				return position;
			}
		}

		TextPosition pos = ToBufferPosition(position);
		int currentLength = base.Document.GetLine(pos.Line).Length;
		ISpanHighlighter highlighter;
		if (highlightSession?.IsActive != true) {
			highlighter = CreateHighlighter();
			if (highlighter != null)
				highlightSession = new SyntaxHighlightSession(highlighter, pos);
		}
		HighlightSpan[] spans = highlightSession?.Highlight(text, pos);
		if (insert) {
			base.Document.ReplaceInLine(pos.Line, pos.Column, 0, text, LineEnding.CrLf);
			ActiveScreen.lines.ShiftCellsRight(position, text.Length);
		} else {
			// Replaces only as many existing characters as the line has: with line "hello", column
			// 3 and text "XYZ", 2 characters are replaced and the line becomes "helXYZ".
			int replaced = Math.Min(text.Length, currentLength - pos.Column);
			base.Document.ReplaceInLine(pos.Line, pos.Column, replaced, text, LineEnding.CrLf);
		}
		ActiveScreen.lines.WriteCells(position.Y, position.X, text.Length, style, spans);
		ScheduleRender();

		// The returned column can equal VisibleColumns, which leaves the wrap pending for the next
		// write.
		position.Offset(text.Length, 0);
		if (scroll && position.Y >= VisibleRows) {
			linesScrolled = position.Y - VisibleRows + 1;
			ActiveScreen.ScrollOffset += linesScrolled;
			position.Offset(0, -linesScrolled);
		}
		// Only when wrapping is off is the written line passed to UpdateMaxScrollLine and a
		// relayout requested.
		if (!autoWrap) {
			UpdateMaxScrollLine(pos.Line);
			RequestRelayout();
		}
		return position;
	}

	/// <summary>
	/// Erase characters on given line, starting at given column
	/// </summary>
	protected void ClearLine(int line, int column, TextCell style) {
		TextPosition pos = ToBufferPosition(new Point(column, line));
		base.Document.ReplaceInLine(pos.Line, pos.Column, -1, "", LineEnding.CrLf);
		if (column == 0)
			ActiveScreen.lines.ClearRow(line);
		else
			ActiveScreen.lines.WriteCells(line, column, -1, TextCell.Default, null);
		EnsurePosition(cursor);
		if (!style.IsDefault) {
			int remaining = VisibleColumns - column;
			if (remaining > 0) {
				base.Document.ReplaceInLine(pos.Line, pos.Column, -1, new string(' ', remaining), LineEnding.CrLf);
				ActiveScreen.lines.WriteCells(line, column, remaining, style, null);
			}
		}
	}

	/// <summary>
	/// After this, the next WriteText may start a new session.
	/// </summary>
	protected void ResetHighlighter() {
		highlightSession?.Release();
		highlightSession = null;
	}

	/// <summary>Default colour for text</summary>
	public Color ForegroundColor {
		get { return foregroundBrush.Color; }
		set {
			foregroundBrush = new SolidBrush(value);
			Redraw();
		}
	}

	/// <summary>
	/// Also replaces the brush used for inverse cells without a palette background.
	/// </summary>
	public override Color BackColor {
		get { return base.BackColor; }
		set {
			base.BackColor = value;
			backgroundBrush = new SolidBrush(value);
		}
	}

	public void SetPalette(ConsolePalette palette) {
		paletteBrushes = new PaletteBrushes(palette);
	}

	/// <summary>
	/// A colour of 0 means default and yields a null palette brush; bold with the default
	/// foreground uses foregroundBrush, while other bold colours use the bright palette. Inverse
	/// swaps the brushes and fills any null side from the control's defaults. A customization brush
	/// overrides the foreground after the swap, and a highlighted hyperlink session underlines the
	/// run.
	/// </summary>
	ColorRun CreateColorRun(int start, int end, TextCell cell) {
		Brush foreground;
		if (cell.Foreground == 0 && cell.Bold)
			foreground = foregroundBrush;
		else
			foreground = paletteBrushes.GetBrush(cell.Foreground, cell.Bold);
		Brush background = paletteBrushes.GetBrush(cell.Background, false);
		if (cell.Inverse) {
			Brush swap = foreground;
			foreground = background;
			background = swap;
			if (foreground == null)
				foreground = backgroundBrush;
			if (background == null)
				background = DefaultColorRuns[0].Foreground;
		}
		if (cell.Customization != null && cell.Customization.Brush != null)
			foreground = cell.Customization.Brush;
		return new ColorRun {
			Foreground = foreground,
			Background = background,
			Start = start,
			End = end,
			Underline = cell.Hyperlink.Session?.IsHighlighted ?? false
		};
	}

	/// <summary>
	/// line is a document line. Inactive rows get one grey run over the whole line. Otherwise
	/// neighbouring cells that Match are merged and only non-default groups become runs: cells
	/// default, default, red, red, default give one run from 2 to 4. Null is returned when nothing
	/// needs colour.
	/// </summary>
	protected override ColorRun[] GetLineColorRuns(int line) {
		LineState row = ActiveScreen.lines.GetRow(line);
		if (row == null)
			return null;
		if (row.IsInactive)
			return new ColorRun[] { new ColorRun { Start = 0, End = int.MaxValue, Foreground = inactiveBrush } };
		if (row.Cells == null || row.Cells.Length == 0)
			return null;

		TextCell current = default(TextCell);
		int start = 0;
		List<ColorRun> runs = null;
		for (int i = 0; i < row.Cells.Length; i++) {
			if (!current.Matches(row.Cells[i])) {
				if (!current.IsDefault) {
					if (runs == null)
						runs = new List<ColorRun>();
					runs.Add(CreateColorRun(start, i, current));
				}
				current = row.Cells[i];
				start = i;
			}
		}
		if (!current.IsDefault) {
			if (runs == null)
				runs = new List<ColorRun>();
			runs.Add(CreateColorRun(start, row.Cells.Length, current));
		}
		if (runs == null)
			return null;
		return runs.ToArray();
	}

	/// <summary>
	/// An out-of-range index falls back to the primary screen.
	/// </summary>
	protected ScreenState ActiveScreen {
		get {
			if (activeScreenIndex < 0 || activeScreenIndex >= screens.Length)
				return screens[0];
			return screens[activeScreenIndex];
		}
	}

	/// <summary>Which screen we are showing, in case we are using an alternate one</summary>
	public int ActiveScreenIndex {
		get { return activeScreenIndex; }
		// Only values that are too large are clamped. The outgoing screen's cursor and top line
		// are saved before the index changes, because ActiveScreen reads the index; then the
		// incoming screen's document, cursor and top line are restored and the selection is
		// cleared.
		set {
			if (value >= screens.Length)
				value = screens.Length - 1;
			ActiveScreen.cursorPosition = CursorPosition;
			ActiveScreen.savedTopLine = TopLine;
			activeScreenIndex = value;
			SetDocument(screens[value].document);
			CursorPosition = screens[activeScreenIndex].cursorPosition;
			TopLine = ActiveScreen.savedTopLine;
			SetSelection(false, SelectionAnchor);
		}
	}

	/// <summary>
	/// Lines above the visible rows are dropped from the top once they exceed the screen's
	/// scrollBound, and ScrollOffset is reduced to match. With a bound of 1000, 1030 lines and 24
	/// rows, 1006 lines are hidden, so 6 are removed and the offset drops by 6.
	/// </summary>
	void TrimScrollback() {
		ScreenState screen = ActiveScreen;
		int hidden = screen.document.LineCount - VisibleRows;
		if (hidden <= screen.scrollBound)
			return;
		int excess = hidden - screen.scrollBound;
		screen.document.RemoveLines(0, excess);
		screen.lines.RemoveRows(0, excess);
		ActiveScreen.ScrollOffset -= excess;
		if (ActiveScreen.ScrollOffset < 0)
			ActiveScreen.ScrollOffset = 0;
		RecalculateLayout();
		Redraw();
	}

	/// <summary>How many lines are kept above the screen on the primary screen</summary>
	public int ScrollbackLimit {
		// Sets the primary screen's bound, but TrimScrollback trims the active screen, so the
		// limit is applied to the primary screen while it is showing.
		get { return screens[0].scrollBound; }
		set {
			screens[0].scrollBound = value;
			TrimScrollback();
		}
	}

	protected Point ToScreenPoint(Point point) {
		// Turns a pixel point into a screen cell; a point that hits no text gives (0, 0).
		TextPosition pos = HitTest(point, false);
		if (!pos.IsValid)
			return default(Point);
		return new Point(pos.Column, pos.Line - ActiveScreen.ScrollOffset);
	}

	protected override void OnPaint(PaintEventArgs e) {
		try {
			// Any exception from base painting is caught and discarded instead of leaving the
			// paint handler.
			base.OnPaint(e);
		} catch {
		}
	}

	/// <summary>
	/// Affects only the active screen, and also resets the write style to default.
	/// </summary>
	public virtual void ResetScreen() {
		base.Document.Clear();
		ActiveScreen.ScrollOffset = 0;
		CursorPosition = new Point(0, 0);
		SetSelection(false, new TextPosition(0, 0));
		ActiveScreen.lines.ClearAll();
		currentStyle = default(TextCell);
		ClearHistory();
	}

	/// <summary>Removes lines at <paramref name="line"/>, optionally inserting blank lines at the bottom of the scroll area</summary>
	void ScrollUp(int line, int count, bool insertBlank) {
		int insertAt;
		if (insertBlank) {
			insertAt = Math.Min(base.Document.LineCount, ActiveScreen.ScrollOffset + VisibleRows);
			if (scrollRegion != null)
				insertAt = Math.Min(insertAt, ActiveScreen.ScrollOffset + scrollRegion.end + 1);
			base.Document.InsertText(new TextPosition(0, insertAt), new string('\n', count), false);
			ActiveScreen.lines.InsertRows(insertAt, count);
		}
		int first = line + ActiveScreen.ScrollOffset;
		int removed = Math.Min(count, base.Document.LineCount - first);
		base.Document.RemoveLines(first, removed);
		ActiveScreen.lines.RemoveRows(first, removed);
		ClearHistory();
	}

	protected void DeleteLines(int line, int count) {
		ScrollUp(line, count, true);
	}

	/// <summary>
	/// Blank lines are inserted at the row, then the same number of lines that were pushed past the
	/// region or screen bottom are removed. With region 5 to 10, InsertLines(7, 2) pushes old rows
	/// 9 and 10 to 11 and 12 and removes them. A row outside the region uses the full screen
	/// height.
	/// </summary>
	protected void InsertLines(int line, int count, bool removeBelow = true) {
		int bottom = VisibleRows;
		if (scrollRegion != null && scrollRegion.Contains(line))
			bottom = scrollRegion.end + 1;
		int first = line + ActiveScreen.ScrollOffset;
		base.Document.InsertText(new TextPosition(0, first), new string('\n', count), false);
		ActiveScreen.lines.InsertRows(first, count);
		if (removeBelow && base.Document.LineCount > ActiveScreen.ScrollOffset + bottom)
			ScrollUp(bottom, count, false);
		ClearHistory();
	}

	public string GetLineText(int line) {
		TextPosition pos = ToBufferPosition(new Point(0, line));
		return base.Document.GetLine(pos.Line);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		base.OnMouseUp(e);
		if (e.Button == MouseButtons.Left && HasSelection && copyOnSelect)
			CopySelection(true);
	}

	/// <summary>
	/// Used when copying text: a row that wrapped joins the next with no separator, so one long
	/// wrapped line copies as one line.
	/// </summary>
	string GetLineSeparator(int line) {
		ScreenState screen = ActiveScreen;
		bool wrapped;
		if (screen == null)
			wrapped = false;
		else
			wrapped = screen.lines?.GetRow(line)?.IsWrapped == true;
		if (wrapped)
			return "";
		return "\r\n";
	}

	protected override string GetTextBetween(TextPosition start, TextPosition end) {
		return base.Document.GetTextBetween(start, end, new TextDocument.LineEndingSelector(GetLineSeparator));
	}

	public void ScrollToEnd() {
		if (base.Document.LineCount == 0)
			return;
		SetDragCursor(new TextPosition(base.Document.GetLine(base.Document.LineCount - 1).Length, base.Document.LineCount - 1));
		SetSelection(true, new TextPosition(0, 0));
	}

	/// <summary>
	/// The horizontal scroll bar is shown only when wrapping is off.
	/// </summary>
	public bool AutoWrap {
		get { return autoWrap; }
		set {
			autoWrap = value;
			base.ShowHorizontalScrollBar = !value;
			RecalculateLayout();
		}
	}

	public int ContentWidth {
		get { return Width - TextArea.Width; }
	}

	public bool HasScrollRegion {
		get { return scrollRegion != null; }
	}

	public void SetScrollRegion(int top, int bottom) {
		// A region covering the whole screen, or one whose bottom is not below its top, clears the
		// region instead. Either way the cursor goes home.
		if (top == 0 && bottom == VisibleRows - 1 || bottom <= top) {
			ClearScrollRegion();
			return;
		}
		scrollRegion = new ScrollRegion { start = top, end = bottom };
		CursorPosition = new Point(0, 0);
		EnsurePosition(cursor);
	}

	public void ClearScrollRegion() {
		scrollRegion = null;
		CursorPosition = new Point(0, 0);
		EnsurePosition(cursor);
	}

	/// <summary>
	/// Without a region these give the full screen, 0 to VisibleRows - 1.
	/// </summary>
	protected int ScrollRegionTop {
		get {
			if (scrollRegion == null)
				return 0;
			return scrollRegion.start;
		}
	}

	protected int ScrollRegionBottom {
		get {
			if (scrollRegion == null)
				return VisibleRows - 1;
			return scrollRegion.end;
		}
	}

	/// <summary>
	/// Grays out the lines written so far and moves to the start of the next line.
	/// </summary>
	public void GrayOut() {
		ActiveScreenIndex = 0;
		ActiveScreen.lines.MarkRowsInactive(ToBufferPosition(cursor).Line + 1);
		if (cursor.X > 0)
			MoveCursor(-CursorPosition.X, 1, true);
		Redraw();
	}

	public virtual void Reset() {
		GrayOut();
	}

	public void ClearScreen() {
		Text = "";
		// The field is set directly, bypassing the setter's clamping and caret update; PaintCursor
		// below moves the caret.
		cursor = default(Point);
		ActiveScreen.ScrollOffset = 0;
		PaintCursor();
		Redraw();
	}

	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
		this.SuspendLayout();
		this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
		this.BackColor = System.Drawing.Color.Black;
		base.IsEditMode = true;
		this.ForeColor = System.Drawing.Color.LightGray;
		((ReadonlyTextBrowser)this).IsReadOnly = true;
		this.SuppressMargins = true;
		base.ShowHorizontalScrollBar = false;
		this.Name = "TerminalEmulatorControl";
		base.IsReadOnly = true;
		this.ResumeLayout(false);
	}
	#endregion

	/// <summary>Colours and attributes of a single character cell</summary>
	public struct TextCell {
		public byte Foreground;
		public byte Background;
		public bool Bold;
		public bool Inverse;
		public CellBrushOverride Customization;
		internal HighlightSpan Hyperlink;

		/// <summary>
		/// Customization and Hyperlink are compared with object.Equals; bold and inverse count as
		/// differences.
		/// </summary>
		public bool Matches(TextCell other) {
			return Foreground == other.Foreground
				&& Background == other.Background
				&& Bold == other.Bold
				&& Inverse == other.Inverse
				&& object.Equals(Customization, other.Customization)
				&& object.Equals(Hyperlink, other.Hyperlink);
		}

		/// <summary>
		/// Indexes past the name table give "Invalid".
		/// </summary>
		private static string ColorName(byte color) {
			if (color >= colorNames.Length)
				return "Invalid";
			return colorNames[color];
		}

		public bool IsDefault {
			get {
				return Foreground == 0
					&& Background == 0
					&& !Bold
					&& !Inverse
					&& Customization == null
					&& Hyperlink.Session == null;
			}
		}

		/// <summary>
		/// Only colours and inverse are shown; bold is left out.
		/// </summary>
		public override string ToString() {
			if (IsDefault)
				return "Default";
			string result = string.Format("{0} on {1}", ColorName(Foreground), ColorName(Background));
			if (Inverse)
				result += " [inverse]";
			return result;
		}

		private static readonly string[] colorNames = { "Default", "Black", "Red", "Green", "Yellow", "Blue", "Magenta", "Cyan", "White" };
		public static readonly TextCell Default = default(TextCell);

		public class CellBrushOverride {
			public Brush Brush;
		}
	}

	/// <summary>
	/// Keeps one highlighter fed while writes are contiguous. A write must start where the previous
	/// one ended or at column 0 of the next line; any other position releases the highlighter and
	/// deactivates the session. After "abc" at (0, 2), writes at (3, 2) or (0, 3) continue it,
	/// while (10, 2) ends it.
	/// </summary>
	private class SyntaxHighlightSession {
		private ISpanHighlighter highlighter;
		private TextPosition position;
		private bool isActive = true;

		public SyntaxHighlightSession(ISpanHighlighter highlighter, TextPosition position) {
			this.highlighter = highlighter;
			this.position = position;
		}

		public bool IsActive {
			get { return isActive; }
			private set { isActive = value; }
		}

		public TextPosition Position {
			get { return position; }
			set { position = value; }
		}

		private static TextPosition NextLine(TextPosition pos) {
			return new TextPosition(0, pos.Line + 1);
		}

		public HighlightSpan[] Highlight(string text, TextPosition pos) {
			if (!IsActive || text == null)
				return null;
			if (pos != position && pos != NextLine(position)) {
				highlighter?.ReleaseSession();
				IsActive = false;
				return null;
			}
			position = new TextPosition(pos.Column + text.Length, pos.Line);
			return highlighter.Highlight(text);
		}

		/// <summary>
		/// Does not clear IsActive; ResetHighlighter drops the reference instead.
		/// </summary>
		public void Release() {
			highlighter?.ReleaseSession();
		}
	}

	protected class LineState {
		public TextCell[] Cells;
		public bool IsInactive;
		public bool IsWrapped;
		/// <summary>
		/// Set on every WriteCells; DateTime.MinValue means never written, and the margin then
		/// shows no time.
		/// </summary>
		public DateTime Timestamp;
	}

	/// <summary>Cell styles for each line of the buffer</summary>
	protected class LineBuffer {
		private TerminalEmulatorControl owner;
		private List<LineState> rows = new List<LineState>();

		public LineBuffer(TerminalEmulatorControl owner) {
			this.owner = owner;
		}

		public LineState GetRow(int line) {
			if (line >= rows.Count)
				return null;
			return rows[line];
		}

		/// <summary>
		/// A default style with no spans skips creating rows, unless loading or margins are shown,
		/// since timestamps need row state. Cells grow to the screen width with old values kept. A
		/// column or count of -1 means the row end, and counts are cut to fit: with 80 columns,
		/// column 70 and count 20 writes 10 cells. spans[i] becomes the hyperlink of the i-th
		/// written cell.
		/// </summary>
		internal void WriteCells(int row, int column, int count, TextCell style, HighlightSpan[] spans = null) {
			TextPosition pos = owner.ToBufferPosition(new Point(0, row));
			while (pos.Line >= rows.Count) {
				if (style.IsDefault && spans == null && !owner.isLoading && owner.SuppressMargins)
					return;
				rows.Add(null);
			}
			if (rows[pos.Line] == null) {
				if (style.IsDefault && spans == null && !owner.isLoading && owner.SuppressMargins)
					return;
				rows[pos.Line] = new LineState();
			}
			LineState state = rows[pos.Line];
			state.IsInactive = false;
			state.IsWrapped = false;
			state.Timestamp = DateTime.Now;
			if (state.Cells == null || state.Cells.Length < owner.VisibleColumns) {
				TextCell[] cells = new TextCell[owner.VisibleColumns];
				if (state.Cells != null)
					state.Cells.CopyTo(cells, 0);
				state.Cells = cells;
			}
			if (column == -1 || column > owner.VisibleColumns)
				column = owner.VisibleColumns;
			int room = owner.VisibleColumns - column;
			if (count == -1 || count > room)
				count = room;
			for (int i = 0; i < count; i++) {
				state.Cells[column + i] = style;
				if (spans != null && i < spans.Length)
					state.Cells[column + i].Hyperlink = spans[i];
				else
					state.Cells[column + i].Hyperlink = default(HighlightSpan);
			}
		}

		public void ClearRow(int row) {
			TextPosition pos = owner.ToBufferPosition(new Point(0, row));
			if (pos.Line < rows.Count)
				rows[pos.Line] = null;
		}

		public void RemoveRows(int start, int count) {
			if (start >= rows.Count)
				return;
			count = Math.Min(count, rows.Count - start);
			rows.RemoveRange(start, count);
		}

		/// <summary>
		/// Starts past the end are ignored, since missing rows already mean default styling.
		/// </summary>
		public void InsertRows(int start, int count) {
			if (start >= rows.Count)
				return;
			rows.InsertRange(start, new LineState[count]);
		}

		/// <summary>
		/// Cells after the gap move left and the tail becomes default: a b c d e with column 1 and
		/// count 2 becomes a d e, default, default.
		/// </summary>
		public void ShiftCellsLeft(Point point, int count) {
			TextPosition pos = owner.ToBufferPosition(point);
			if (pos.Line >= rows.Count || rows[pos.Line] == null || rows[pos.Line].Cells == null)
				return;
			LineState state = rows[pos.Line];
			state.IsInactive = false;
			state.IsWrapped = false;
			for (int i = pos.Column; i < state.Cells.Length; i++) {
				int source = i + count;
				if (source < state.Cells.Length)
					state.Cells[i] = state.Cells[source];
				else
					state.Cells[i] = TextCell.Default;
			}
		}

		/// <summary>
		/// Cells move right and those pushed past the end are dropped; the opened cells repeat the
		/// style at the column. a b c d e with column 1 and count 2 becomes a b b b c.
		/// </summary>
		public void ShiftCellsRight(Point point, int count) {
			TextPosition pos = owner.ToBufferPosition(point);
			if (pos.Line >= rows.Count || rows[pos.Line] == null || rows[pos.Line].Cells == null)
				return;
			LineState state = rows[pos.Line];
			state.IsInactive = false;
			state.IsWrapped = false;
			if (pos.Column >= state.Cells.Length)
				return;
			for (int i = state.Cells.Length - 1; i >= pos.Column + count; i--)
				state.Cells[i] = state.Cells[i - count];
			for (int i = 0; i < count && pos.Column + i < state.Cells.Length; i++)
				state.Cells[pos.Column + i] = state.Cells[pos.Column];
		}

		internal void ClearAll() {
			rows.Clear();
		}

		/// <summary>
		/// count is measured from the first document line, creating row state as needed.
		/// </summary>
		internal void MarkRowsInactive(int count) {
			for (int i = 0; i < count; i++) {
				if (i == rows.Count)
					rows.Add(new LineState());
				else if (rows[i] == null)
					rows[i] = new LineState();
				rows[i].IsInactive = true;
			}
		}

		public void MarkRowWrapped(int row) {
			TextPosition pos = owner.ToBufferPosition(new Point(0, row));
			while (pos.Line >= rows.Count)
				rows.Add(null);
			if (rows[pos.Line] == null)
				rows[pos.Line] = new LineState();
			rows[pos.Line].IsWrapped = true;
		}
	}

	/// <summary>
	/// GetBrush takes a 1-based index; 0 or an index past the array returns null, meaning default.
	/// </summary>
	private class PaletteBrushes {
		public Brush[] normalBrushes;
		public Brush[] brightBrushes;

		public PaletteBrushes(ConsolePalette palette) {
			normalBrushes = new Brush[palette.NormalColors.Length];
			brightBrushes = new Brush[palette.BrightColors.Length];
			for (int i = 0; i < palette.NormalColors.Length; i++)
				normalBrushes[i] = new SolidBrush(palette.NormalColors[i]);
			for (int i = 0; i < palette.BrightColors.Length; i++)
				brightBrushes[i] = new SolidBrush(palette.BrightColors[i]);
		}

		public Brush GetBrush(byte color, bool bright) {
			Brush[] brushes = bright ? brightBrushes : normalBrushes;
			if (color == 0 || color > brushes.Length)
				return null;
			return brushes[color - 1];
		}
	}

	/// <summary>
	/// ScrollOffset is the document line shown at screen row 0; scrollBound caps how many lines may
	/// sit above it.
	/// </summary>
	protected class ScreenState {
		public readonly LineBuffer lines;
		public Point cursorPosition;
		public int savedTopLine;
		public int scrollBound;
		private int scrollOffset;

		public int ScrollOffset {
			get { return scrollOffset; }
			set { scrollOffset = value; }
		}

		public TextBuffer document = new TextBuffer();

		public ScreenState(TerminalEmulatorControl owner, int scrollBound = int.MaxValue) {
			lines = new LineBuffer(owner);
			this.scrollBound = scrollBound;
		}
	}

	/// <summary>
	/// Stops are kept in a bool array that grows on SetTabStop, with columns capped at 65536.
	/// </summary>
	public class TabStops {
		private bool[] stops = new bool[0];

		public void SetTabStop(int column) {
			if (column > 65536)
				column = 65536;
			if (column >= stops.Length)
				Array.Resize(ref stops, column + 1);
			stops[column] = true;
		}

		/// <summary>
		/// Returns a distance, not a column. Beyond the array, stops fall every defaultWidth
		/// columns, 8 if not positive: column 13 gives 3. Inside the array the next set stop is
		/// used: with stops at 10 and 20, column 12 gives 8; with no later stop the result is 1.
		/// </summary>
		public int NextTabStop(int column, int defaultWidth) {
			if (column >= stops.Length) {
				if (defaultWidth <= 0)
					defaultWidth = 8;
				return defaultWidth - column % defaultWidth;
			}
			for (int i = column + 1; i < stops.Length; i++) {
				if (stops[i])
					return i - column;
			}
			return 1;
		}

		public void ClearAllTabStops() {
			for (int i = 0; i < stops.Length; i++)
				stops[i] = false;
		}

		internal void ClearTabStop(int column) {
			if (column < stops.Length)
				stops[column] = false;
		}

		/// <summary>
		/// Returns how far back the previous stop is, clamping the column to the array. A stop at
		/// column 0 is never matched, so with no earlier stop the result is the column itself, back
		/// to column 0. With stops at 8 and 16 and column 12, the result is 4.
		/// </summary>
		internal int PreviousTabStop(int column) {
			if (column >= stops.Length)
				column = stops.Length - 1;
			if (column <= 0)
				return 0;
			for (int i = column - 1; i > 0; i--) {
				if (stops[i])
					return column - i;
			}
			return column;
		}
	}

	/// <summary>
	/// start and end are inclusive screen rows.
	/// </summary>
	private class ScrollRegion {
		public int start;
		public int end;

		public override string ToString() {
			return string.Format("Lines {0}-{1}", start, end);
		}

		public bool Contains(int line) {
			return line >= start && line <= end;
		}
	}

	/// <summary>Shows when each line was written, at the left of the screen</summary>
	private class TimestampMarginRenderer : ILineNumberPainter {
		private const int MarginPadding = 5;
		private TerminalEmulatorControl owner;
		private StringFormat format;

		public TimestampMarginRenderer(TerminalEmulatorControl owner) {
			this.owner = owner;
			format = new StringFormat(StringFormat.GenericTypographic) {
				Alignment = StringAlignment.Near,
				LineAlignment = StringAlignment.Center
			};
		}

		/// <summary>
		/// firstLine is passed straight to GetRow, so it is a document line. Rows with no state or
		/// no timestamp are left blank, and a half-transparent separator is drawn MarginPadding
		/// pixels inside the right edge.
		/// </summary>
		public void DrawLineNumbers(Graphics graphics, Rectangle bounds, SizeF cellSize, int column, int firstLine, int lineCount, ReadonlyTextBrowser browser) {
			ScreenState screen = owner.ActiveScreen;
			if (screen == null)
				return;
			using (SolidBrush brush = new SolidBrush(owner.ForeColor)) {
				for (int i = 0; i < lineCount; i++) {
					LineState row = screen.lines.GetRow(firstLine + i);
					if (row != null && row.Timestamp != DateTime.MinValue) {
						int top = (int)(bounds.Top + i * cellSize.Height);
						int bottom = top + (int)cellSize.Height;
						string text = row.Timestamp.ToString(owner.timestampFormat);
						graphics.DrawString(text, browser.Font, brush, Rectangle.FromLTRB(bounds.Left, top, bounds.Right, bottom), format);
					}
				}
			}
			using (Pen pen = new Pen(Color.FromArgb(128, owner.ForeColor), 1f)) {
				graphics.DrawLine(pen, bounds.Right - MarginPadding, bounds.Top, bounds.Right - MarginPadding, bounds.Bottom);
			}
		}

		public int MeasureWidth(ReadonlyTextBrowser browser, Graphics graphics, int lineCount) {
			// Width is measured from the current time in timestampFormat, plus 10 pixels.
			return (int)Math.Ceiling(graphics.MeasureString(DateTime.Now.ToString(owner.timestampFormat), browser.Font).Width) + 10;
		}

		public bool HitTest(Point point, ReadonlyTextBrowser browser, int firstLine, int lineCount, SizeF cellSize, int width) {
			return true;
		}
	}

	internal interface IRenderState {
		bool IsHighlighted { get; }
		void ReleaseState();
	}

	/// <summary>
	/// Highlight returns one span per character of text, matched to cells by index in WriteCells.
	/// </summary>
	internal interface ISpanHighlighter {
		HighlightSpan[] Highlight(string text);
		void ReleaseSession();
	}

	public enum EraseMode {
		Below = 0,
		Above = 1,
		All = 2,
	}

	/// <summary>
	/// A null Session means the cell has no link; IsHighlighted controls its underline.
	/// </summary>
	internal struct HighlightSpan {
		public IRenderState Session;
	}
}
