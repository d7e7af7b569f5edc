using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class ReadonlyTextBrowser : BaseContainerControl, IHostControl {
	private bool highlightBinaryDigits;
	private bool showTabs;
	/// <summary>
	/// Size of the letter "M" in the current font and format; every conversion between pixels and
	/// rows or columns multiplies or divides by it.
	/// </summary>
	private SizeF cellSize;
	/// <summary>
	/// Number of whole cells that fit the text area, or partly fitting cells too when
	/// RoundUpVisibleCount is set; RecalculateLayout never lets either count drop below 1.
	/// </summary>
	protected int VisibleColumns;
	protected int VisibleRows;
	/// <summary>
	/// Pixel area for text: right of the margins and left padding, excluding the scroll bars.
	/// </summary>
	private Rectangle textArea;
	/// <summary>
	/// Letters, digits and underscore; IsWordChar uses this set to decide where word moves and
	/// double-click word selection stop.
	/// </summary>
	public const string WordCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";
	private ICaret caret;
	/// <summary>
	/// caretPosition is the caret outside edit mode, and editCursor is the moving end of the
	/// selection in edit mode; SelectionCursor picks between them and selectionAnchor is the fixed
	/// end.
	/// </summary>
	private TextDocument.TextPosition caretPosition;
	private TextDocument.TextPosition selectionAnchor;
	private TextDocument.TextPosition editCursor;
	protected bool SelectionActive;
	private bool editMode;
	private bool readOnly;
	private bool suppressMargins;
	private bool centerContent;
	private bool freezeHorizontalScroll;
	/// <summary>
	/// When true, SetCaretPosition runs in full even if the target equals the current caret;
	/// ForceRedraw sets it and SetCaretPosition clears it when it finishes.
	/// </summary>
	private bool forceCaretUpdate;
	protected bool RoundUpVisibleCount;
	private bool noLeftPadding;
	/// <summary>
	/// Holds the last measured cell size with the font, format and width it was measured for, so
	/// RecalculateLayout only measures again when one of them changes.
	/// </summary>
	private TextMetricsCache metricsCache;
	private readonly int doubleClickTime;
	/// <summary>
	/// Time and place of the last left click, and time of the last handled double click;
	/// OnMouseDown compares against them to detect double and triple clicks.
	/// </summary>
	private DateTime lastClickTime;
	private DateTime lastDoubleClickTime;
	private Point lastClickLocation;
	/// <summary>
	/// Link under the pointer, set by OnMouseMove from GetHoverTarget; a left press while it has a
	/// Click action runs that action instead of moving the caret.
	/// </summary>
	private LinkTarget hoverLink;
	private bool fillRemainder;
	private int lastHighlightId;
	protected bool LayoutDeferred;
	protected bool ResizePending;
	/// <summary>
	/// CompositeLineMap over LineMaps; it decides which virtual rows appear under a logical line
	/// and how many logical lines a line hides.
	/// </summary>
	private ILineMap lineMap;
	/// <summary>
	/// One entry per visible row, rebuilt by RebuildVisualLines.
	/// </summary>
	private VisualLine[] visualLines;
	/// <summary>
	/// Logical lines shown in the first and last plain (non-virtual) rows; IsPositionVisible and
	/// the invalidation methods test lines against this range.
	/// </summary>
	private int firstVisibleLine;
	private int lastVisibleLine;
	public double LastScanMilliseconds;
	/// <summary>
	/// Logical lines just outside the view; GetPreviousLine and GetNextLine fall back to them when
	/// the neighbouring line has no row on screen.
	/// </summary>
	private int lineBeforeView;
	private int lineAfterView;
	/// <summary>
	/// Denominator for the flash frame scaling: a frame at step 10 is drawn at the full gap, one at
	/// step 0 on the word rectangle itself.
	/// </summary>
	private const int FlashSteps = 10;
	private int flashStep;
	/// <summary>
	/// While non-null a flash is running and OnPaint draws this captured image plus the flash
	/// frames instead of the live text.
	/// </summary>
	private Bitmap flashSnapshot;
	private Rectangle flashRectangle;
	private Rectangle compositionRectangle;
	private bool caretSuspended;
	/// <summary>
	/// Button whose press was taken as a double click or by HandleExtraMouseDown; while it is the
	/// left button, OnMouseMove does no drag selection, and OnMouseUp clears it.
	/// </summary>
	private MouseButtons handledButton;
	private IContainer components;
	private Timer flashTimer;

	[DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
	private static extern int GetDoubleClickTime();

	public int CellHeight {
		get {
			// Rounded up so a row rectangle of this height covers the whole fractional cell.
			return (int)Math.Ceiling(this.cellSize.Height);
		}
	}

	public int TabSize {
		get {
			return this.tabSize;
		}
		set {
			this.tabSize = value;
			// Tab width changes every visual column, so the widest-line value, scroll limits and
			// rows must be laid out again.
			this.RecalculateLayout();
		}
	}

	internal TextBuffer Document {
		get {
			return this.buffer;
		}
	}

	public HighlightPalette SelectionStyle {
		get {
			return this.selectionPalette;
		}
		set {
			this.selectionPalette = value;
		}
	}

	public bool HighlightBinaryDigits {
		get {
			return this.highlightBinaryDigits;
		}
		set {
			this.highlightBinaryDigits = value;
			this.Redraw();
		}
	}

	public int TopLine {
		get {
			return this.ScrollLine;
		}
		set {
			// The value is clamped to the scroll bar range first; the default adapter passes it to
			// a WinForms ScrollBar, which throws on a value outside Minimum..Maximum.
			if (value < 0) {
				value = 0;
			}
			if (value > this.verticalScroll.Maximum) {
				value = this.verticalScroll.Maximum;
			}
			this.ScrollLine = value;
		}
	}

	public int LeftColumn {
		get {
			return this.HorizontalOffset;
		}
	}

	/// <summary>
	/// Overwrite mode is stored only on the caret, as its width setting; OnKeyDown toggles it when
	/// Insert is pressed without modifiers.
	/// </summary>
	public bool OverwriteMode {
		get {
			return this.caret.UseCharWidth;
		}
		set {
			this.caret.UseCharWidth = value;
		}
	}

	public bool IsEditMode {
		get {
			return this.editMode;
		}
		set {
			// Entering or leaving edit mode switches the caret between its block and normal shape
			// in the same step.
			this.editMode = this.caret.UseBlockCaret = value;
		}
	}

	public void EnableCaret() {
		this.caret.UseBlockCaret = true;
	}

	public bool IsReadOnly {
		get {
			return this.readOnly;
		}
		set {
			this.readOnly = value;
		}
	}

	protected bool CaretEnabled {
		get {
			return this.caret.KeepAlive;
		}
		set {
			this.caret.KeepAlive = value;
		}
	}

	public bool SuppressMargins {
		get {
			return this.suppressMargins;
		}
		set {
			this.suppressMargins = value;
			this.RecalculateLayout();
			this.Redraw();
		}
	}

	public bool CenterContent {
		get {
			return this.centerContent;
		}
		set {
			this.centerContent = value;
			this.RecalculateLayout();
			this.Redraw();
		}
	}

	public bool ShowLineNumbers {
		get {
			return this.lineNumbersVisible;
		}
		set {
			// Only acts when the value changes; adding puts a new line-number margin at the right
			// of the existing margins.
			if (value != this.lineNumbersVisible) {
				if (value) {
					this.AddMargin(new LineNumberRenderer(this));
				} else {
					// Removes the first line-number margin found and leaves the loop at once,
					// because a List enumeration cannot continue after the list is modified.
					foreach (MarginSegment segment in this.margins) {
						if (segment.Margin is LineNumberRenderer) {
							this.margins.Remove(segment);
							break;
						}
					}
				}
				this.RecalculateLayout();
			}
			this.lineNumbersVisible = value;
		}
	}

	public int LineCount {
		get {
			return this.buffer.LineCount;
		}
	}

	public TextDocument.TextPosition SelectionAnchor {
		get {
			return this.selectionAnchor;
		}
	}

	public TextDocument.TextPosition SelectionCursor {
		get {
			// In edit mode the moving end of a selection is editCursor, otherwise it is the caret.
			if (this.IsEditMode) {
				return this.editCursor;
			}
			return this.caretPosition;
		}
	}

	public bool IsCaretAtLineEnd {
		get {
			return this.buffer.GetLine(this.caretPosition.Line).Length == this.caretPosition.Column;
		}
	}

	public bool HasSelection {
		get {
			return this.SelectionActive;
		}
	}

	protected Rectangle TextArea {
		get {
			return this.textArea;
		}
	}

	protected SizeF CellSize {
		get {
			return this.cellSize;
		}
	}

	public TextDocument.TextPosition CaretPosition {
		get {
			return this.caretPosition;
		}
	}

	public TextSpan SelectionRange {
		get {
			// Returns a span from (0, -1), whose Length is 0, when there is no selection or it is
			// empty; otherwise the earlier end's line comes first whichever way the selection was
			// made.
			if (!this.SelectionActive || this.SelectionCursor == this.SelectionAnchor) {
				return new TextSpan(0, -1);
			}
			if (this.SelectionCursor < this.SelectionAnchor) {
				return new TextSpan(this.SelectionCursor.Line, this.SelectionAnchor.LogicalLine);
			}
			return new TextSpan(this.SelectionAnchor.Line, this.SelectionCursor.LogicalLine);
		}
	}

	private int ScrollLine {
		get {
			// With centered content only one line is shown, so the top is always 0. Otherwise the
			// scroll value is capped so the last page stays full: 100 lines, 30 rows and a scroll
			// value of 90 give 70.
			if (this.centerContent) {
				return 0;
			}
			return Math.Min(this.verticalScroll.Value, Math.Max(this.LineCount - this.VisibleRows, 0));
		}
		set {
			this.verticalScroll.Value = value;
		}
	}

	public bool FreezeHorizontalScroll {
		get {
			return this.freezeHorizontalScroll;
		}
		set {
			this.freezeHorizontalScroll = value;
			// Freezing also scrolls back to column 0.
			this.HorizontalOffset = 0;
		}
	}

	protected int HorizontalOffset {
		get {
			return this.horizontalScroll.Value;
		}
		set {
			try {
				// A frozen view always stays at column 0. int.MaxValue means the rightmost
				// position, Maximum minus VisibleColumns and not below 0; with Maximum 120 and 80
				// columns that is 40. An exception from the gauge is swallowed.
				if (this.freezeHorizontalScroll) {
					value = 0;
				}
				if (value == int.MaxValue) {
					value = Math.Max(0, this.horizontalScroll.Maximum - this.VisibleColumns);
				}
				this.horizontalScroll.Value = value;
			} catch (Exception) {
			}
		}
	}

	/// <summary>
	/// Lets the row's decorator adjust the position, then clamps the column to the line length. A
	/// line with no plain row on screen is returned untouched, without clamping.
	/// </summary>
	private TextDocument.TextPosition NormalizePosition(TextDocument.TextPosition position) {
		int row = this.FindRow(position.Line);
		if (row == -1) {
			return position;
		}
		if (this.visualLines[row].Decorator != null) {
			position = this.visualLines[row].Decorator.AdjustPosition(this.buffer.GetLine(position.Line), position);
		}
		string text = this.buffer.GetLine(position.Line);
		if (position.Column > text.Length) {
			position.Column = text.Length;
		}
		return position;
	}

	protected void ForceRedraw() {
		// Only sets the flag; the effect appears on the next SetCaretPosition call.
		this.forceCaretUpdate = true;
	}

	public void MoveCaret(TextDocument.TextPosition position, SelectionOrigin origin = SelectionOrigin.None) {
		this.SetCaretPosition(position, SelectionUpdateSource.Programmatic, origin);
	}

	/// <summary>
	/// Skips the work when the caret is already there unless forceCaretUpdate is set. If any line
	/// map reports a change for the target, layout and rows are rebuilt first, because
	/// NormalizePosition and EnsureVisible read visualLines. The event gets the old caret and the
	/// normalized new one, before scrolling and caret placement.
	/// </summary>
	protected virtual void SetCaretPosition(TextDocument.TextPosition position, SelectionUpdateSource source, SelectionOrigin origin = SelectionOrigin.None) {
		if (this.caretPosition == position && !this.forceCaretUpdate) {
			return;
		}
		if (this.lineMap.RefreshRange(position.Line, position.Column)) {
			this.RecalculateLayout();
			this.Redraw();
		}
		TextDocument.TextPosition previous = this.caretPosition;
		this.caretPosition = this.NormalizePosition(position);
		this.RaiseSelectionChanged(previous, this.caretPosition, this.SelectionActive, source);
		this.EnsureVisible(this.caretPosition);
		this.UpdateCaret();
		this.forceCaretUpdate = false;
	}

	public void SetSelection(bool active, TextDocument.TextPosition anchor) {
		this.ApplySelection(active, anchor, SelectionUpdateSource.Programmatic);
	}

	/// <summary>
	/// Changes the selection flag and anchor, but not the caret. Redraw and SelectionChanged happen
	/// only when one of them really changed, and the event's previous and new caret are the same
	/// position.
	/// </summary>
	protected void ApplySelection(bool active, TextDocument.TextPosition anchor, SelectionUpdateSource source) {
		bool changed = false;
		TextDocument.TextPosition previous = this.caretPosition;
		if (this.SelectionActive != active) {
			changed = true;
			this.SelectionActive = active;
		}
		if (this.selectionAnchor != anchor) {
			this.selectionAnchor = anchor;
			this.OnSelectionModified();
			changed = true;
		}
		if (changed) {
			this.Redraw();
			this.RaiseSelectionChanged(previous, this.caretPosition, this.SelectionActive, source);
		}
	}

	/// <summary>
	/// Unlike SetCaretPosition this always normalizes, scrolls and raises SelectionChanged, even if
	/// the column is unchanged.
	/// </summary>
	protected void SetCaretColumn(int column) {
		TextDocument.TextPosition previous = this.caretPosition;
		this.caretPosition.Column = column;
		this.caretPosition = this.NormalizePosition(this.caretPosition);
		this.EnsureVisible(this.caretPosition);
		this.RaiseSelectionChanged(previous, this.caretPosition, this.SelectionActive, SelectionUpdateSource.Programmatic);
		this.UpdateCaret();
	}

	private int RoundToInt(float value) {
		return (int)Math.Round(value);
	}

	/// <summary>
	/// Tab width, wheel steps (lines, columns, and the factor applied while Ctrl is held) and left
	/// padding in pixels.
	/// </summary>
	private int tabSize = 4;
	private int wheelLines = 3;
	private int wheelColumns = 3;
	private int wheelMultiplier = 10;
	private int leftPadding = 5;
	private TextBuffer buffer = new TextBuffer();
	/// <summary>
	/// Both gauges wrap WinForms scroll bars by default; ReplaceScrollBars can swap in other
	/// IProgressGauge implementations.
	/// </summary>
	private IProgressGauge verticalScroll = new ScrollBarAdapter(new VScrollBar());
	private IProgressGauge horizontalScroll = new ScrollBarAdapter(new HScrollBar());
	private HighlightPalette selectionPalette = new HighlightPalette();
	/// <summary>
	/// GenericTypographic drops the extra padding GDI+ adds around measured strings, so the width
	/// measured for "M" matches the step between drawn characters.
	/// </summary>
	internal readonly StringFormat TextFormat = new StringFormat(StringFormat.GenericTypographic);
	private bool lineNumbersVisible = true;
	private List<MarginSegment> margins = new List<MarginSegment>();
	/// <summary>
	/// Widest line in visual columns; -1 means unknown, and RecalculateLayout then measures every
	/// line again.
	/// </summary>
	private int maxLineWidth = -1;
	public bool ScrollFromTop = true;
	/// <summary>
	/// Visual column kept across consecutive Up, Down, PageUp and PageDown presses; -1 when no
	/// vertical move is in progress.
	/// </summary>
	private int desiredColumn = -1;
	/// <summary>
	/// One run covering every character index with black; GetLineColorRuns falls back to it and
	/// OnForeColorChanged changes its brush.
	/// </summary>
	protected ColorRun[] DefaultColorRuns = new ColorRun[] { new ColorRun(0, int.MaxValue, Brushes.Black) };
	private DrawBuffer drawBuffer = new DrawBuffer();
	/// <summary>
	/// Highlights keyed by the id handed out by SetHighlight; all are painted before the selection.
	/// </summary>
	private Dictionary<int, HighlightMarker> highlights = new Dictionary<int, HighlightMarker>();
	public List<ILineMap> LineMaps = new List<ILineMap>();
	protected Pen FlashPen = Pens.Black;
	public Brush ButtonFaceBrush = new SolidBrush(SystemColors.ButtonFace);
	public Brush SeparatorBrush = Brushes.DarkGray;

	/// <summary>
	/// InitializeComponent runs first so the font and timer exist. The line map is created and the
	/// scroll bars are docked before the first RecalculateLayout, which reads both. The caret is
	/// created after that layout pass, and UpdateCaret returns early while it is null. Unix and
	/// macOS get SoftCaret, other platforms Caret. If the system double-click time cannot be read,
	/// 500 ms is used.
	/// </summary>
	public ReadonlyTextBrowser() {
		this.InitializeComponent();
		this.AddMargin(new LineNumberRenderer(this));
		this.lineMap = new CompositeLineMap(this.LineMaps);
		this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		this.verticalScroll.Register(this, DockStyle.Right);
		this.horizontalScroll.Register(this, DockStyle.Bottom);
		this.RecalculateLayout();
		this.verticalScroll.ValueChanged += new EventHandler(this.OnScrollValueChanged);
		this.horizontalScroll.ValueChanged += new EventHandler(this.OnScrollValueChanged);
		PlatformID platform = Environment.OSVersion.Platform;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX) {
			this.caret = new SoftCaret(this);
		} else {
			this.caret = new Caret(this);
		}
		try {
			this.doubleClickTime = SystemInformation.DoubleClickTime;
		} catch (Exception) {
			this.doubleClickTime = 500;
		}
	}

	/// <summary>
	/// -1 drops the cached widest-line value so the next layout measures all lines again. Otherwise
	/// a known value is widened to the given line's width if it is larger; an unknown value is left
	/// for the next full measure.
	/// </summary>
	protected void UpdateMaxScrollLine(int line) {
		if (line == -1) {
			this.maxLineWidth = -1;
			return;
		}
		if (this.maxLineWidth != -1) {
			int width = this.buffer.GetColumn(line, this.buffer.GetLine(line).Length - 1, this.TabSize);
			if (width > this.maxLineWidth) {
				this.maxLineWidth = width;
			}
		}
	}

	/// <summary>
	/// New margins go to the right of the existing ones; their pixel extents are assigned by
	/// RecalculateLayout.
	/// </summary>
	protected internal void AddMargin(ILineNumberPainter margin) {
		this.margins.Add(new MarginSegment(margin));
	}

	protected internal void ClearMargins() {
		this.margins.Clear();
	}

	public bool NoLeftPadding {
		get {
			return this.noLeftPadding;
		}
		set {
			this.noLeftPadding = value;
		}
	}

	public void RecalculateLayout() {
		// Field initializers create both gauges, so this guard only matters when a gauge has been
		// replaced with null.
		if (this.verticalScroll == null || this.horizontalScroll == null) {
			return;
		}
		if (this.maxLineWidth == -1) {
			this.maxLineWidth = this.buffer.GetMaxDisplayWidth(this.TabSize);
		}
		Graphics graphics = null;
		try {
			// Measuring needs a Graphics tied to the window handle; it is created only when
			// something must be measured and is disposed in the finally block.
			if (this.metricsCache.Font != Font || this.metricsCache.Format != this.TextFormat || this.metricsCache.Width != this.Width) {
				if (graphics == null) {
					graphics = Graphics.FromHwnd(this.Handle);
				}
				this.metricsCache.TextSize = graphics.MeasureString("M", Font, this.Width, this.TextFormat);
				this.metricsCache.Font = Font;
				this.metricsCache.Format = this.TextFormat;
				this.metricsCache.Width = this.Width;
			}
			this.cellSize = this.metricsCache.TextSize;
			int marginWidth = 0;
			// Margins are laid out left to right, each starting where the previous one ended.
			// Widths of 30 and 10 pixels give extents 0..30 and 30..40, and the text area then
			// starts at 40 plus padding.
			if (!this.suppressMargins && this.margins.Count > 0) {
				if (graphics == null) {
					graphics = Graphics.FromHwnd(this.Handle);
				}
				for (int i = 0; i < this.margins.Count; i++) {
					this.margins[i].StartX = marginWidth;
					this.margins[i].EndX = this.margins[i].StartX + this.margins[i].Margin.MeasureWidth(this, graphics, this.buffer.LineCount);
					marginWidth = this.margins[i].EndX;
				}
			}
			int scrollBarWidth = this.verticalScroll.Visible ? this.verticalScroll.Width : 0;
			int scrollBarHeight = this.horizontalScroll.Visible ? this.horizontalScroll.Height : 0;
			int padding = this.NoLeftPadding ? 0 : this.leftPadding;
			Rectangle client = this.ClientRectangle;
			// Centered content gets a text area one cell high, placed in the middle of the height
			// left above the horizontal bar: client height 200, bar 17 and cell 18 give a top of
			// (200 - 17 - 18) / 2 = 82.
			if (this.centerContent) {
				int top = (int)(client.Height - scrollBarHeight - this.cellSize.Height) / 2;
				this.textArea = new Rectangle(client.Left + marginWidth + padding, client.Top + top, client.Width - (scrollBarWidth + marginWidth + padding), (int)this.cellSize.Height);
			} else {
				this.textArea = new Rectangle(client.Left + marginWidth + padding, client.Top, client.Width - (scrollBarWidth + marginWidth + padding), client.Height - scrollBarHeight);
			}
			int previousRows = this.VisibleRows;
			int previousColumns = this.VisibleColumns;
			// A 400 pixel area with 9.6 pixel cells holds 41.67 cells: 41 columns normally, 42
			// when partial cells are counted.
			if (this.RoundUpVisibleCount) {
				this.VisibleColumns = (int)Math.Ceiling(this.textArea.Width / this.cellSize.Width);
				this.VisibleRows = (int)Math.Ceiling(this.textArea.Height / this.cellSize.Height);
			} else {
				this.VisibleColumns = (int)Math.Floor(this.textArea.Width / this.cellSize.Width);
				this.VisibleRows = (int)Math.Floor(this.textArea.Height / this.cellSize.Height);
			}
			if (this.VisibleColumns < 1) {
				this.VisibleColumns = 1;
			}
			if (this.VisibleRows < 1) {
				this.VisibleRows = 1;
			}
			// Subclasses are told only when the number of visible rows or columns actually
			// changes.
			if (this.VisibleRows != previousRows || this.VisibleColumns != previousColumns) {
				this.OnLayoutChanged();
			}
			// The scrollable height counts virtual rows and subtracts collapsed lines; centered
			// content scrolls over at most one line.
			int totalLines = this.buffer.LineCount;
			if (this.lineMap != null) {
				totalLines += this.lineMap.GetTotalVirtualLines() - this.lineMap.GetCollapsedLines();
			}
			if (totalLines < 0) {
				totalLines = 0;
			}
			if (this.centerContent && totalLines > 1) {
				totalLines = 1;
			}
			// In top-based mode Maximum is the total and LargeChange is one page, so a WinForms
			// scroll bar can reach at most Maximum - LargeChange + 1; otherwise Maximum is itself
			// the last top position. For 100 lines and 30 rows that is 100 against 71.
			if (this.ScrollFromTop) {
				this.verticalScroll.Limits = new global::TextSpan { End = Math.Max(totalLines, 0), Line = this.VisibleRows };
				this.horizontalScroll.Limits = new global::TextSpan { End = this.maxLineWidth, Line = this.VisibleColumns };
			} else {
				this.verticalScroll.Limits = new global::TextSpan { End = Math.Max(totalLines - this.VisibleRows + 1, 0), Line = this.VisibleRows };
				this.horizontalScroll.Limits = new global::TextSpan { End = Math.Max(this.maxLineWidth - this.VisibleColumns + 1, 0), Line = this.VisibleColumns };
			}
			// After a resize the offsets are pulled back into range, allowing two columns or rows
			// beyond the end: a 120 column widest line with 80 visible columns allows an offset of
			// up to 42.
			int maxOffset = this.maxLineWidth - this.VisibleColumns + 2;
			if (maxOffset < 0) {
				maxOffset = 0;
			}
			this.HorizontalOffset = Math.Min(this.HorizontalOffset, maxOffset);
			int maxTopLine = this.buffer.LineCount - this.VisibleRows + 2;
			if (maxTopLine < 0) {
				maxTopLine = 0;
			}
			this.ScrollLine = Math.Min(this.ScrollLine, maxTopLine);
			this.UpdateCaret();
			this.RebuildVisualLines();
		} finally {
			if (graphics != null) {
				graphics.Dispose();
			}
		}
	}

	protected virtual void OnLayoutChanged() {
	}

	/// <summary>
	/// Hides the caret when its position is outside the visible rows or columns. The caret is drawn
	/// one pixel to the right when a selection is active and the caret differs from the anchor, or
	/// when no selection is active and the caret sits on the start or end of any highlight. It is
	/// only shown again when not suspended.
	/// </summary>
	private void UpdateCaret() {
		if (this.caret == null) {
			return;
		}
		int column;
		if (!this.IsPositionVisible(this.CaretPosition, out column)) {
			this.caret.Hide();
			return;
		}
		int offset = 0;
		if (this.SelectionActive) {
			if (this.CaretPosition.Line < this.selectionAnchor.Line && this.CaretPosition.Line == this.buffer.GetLine(this.CaretPosition.Line).Length) {
				offset = 1;
			}
			if (this.selectionAnchor < this.CaretPosition) {
				offset = 1;
			} else if (this.selectionAnchor > this.CaretPosition) {
				offset = 1;
			}
		} else {
			foreach (HighlightMarker marker in this.highlights.Values) {
				if (marker.EndPosition == this.caretPosition) {
					offset = 1;
				} else if (marker.StartPosition == this.caretPosition) {
					offset = 1;
				}
			}
		}
		Point location = Point.Round(this.PositionToPoint(column, this.CaretPosition.Line));
		location.Offset(offset, 0);
		this.caret.MoveToPoint(location);
		if (!this.caretSuspended) {
			this.caret.Show();
		}
	}

	/// <summary>
	/// The line must lie within the visible plain lines and its visual column, with tabs expanded,
	/// within HorizontalOffset to HorizontalOffset + VisibleColumns - 1. The column is set even
	/// when the horizontal check fails.
	/// </summary>
	protected bool IsPositionVisible(TextDocument.TextPosition position, out int column) {
		column = 0;
		if (position.Line < this.firstVisibleLine || position.Line > this.lastVisibleLine) {
			return false;
		}
		column = this.buffer.GetColumn(position.Line, position.Column, this.TabSize);
		if (column < this.HorizontalOffset || column >= this.HorizontalOffset + this.VisibleColumns) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Columns left or right of the view are clamped to the text area edges. Offset 10, column 25,
	/// 8 pixel cells and a left edge of 45 give 45 + 15 * 8 = 165.
	/// </summary>
	public float ColumnToX(int column) {
		int visibleColumn = column - this.HorizontalOffset;
		if (visibleColumn < 0) {
			visibleColumn = 0;
		}
		if (visibleColumn > this.VisibleColumns) {
			visibleColumn = this.VisibleColumns;
		}
		return this.textArea.Left + visibleColumn * this.cellSize.Width;
	}

	private float RowToY(int row) {
		return this.textArea.Top + row * this.cellSize.Height;
	}

	/// <summary>
	/// Uses the first row whose logical line matches, so a line with virtual rows is located at its
	/// own row. Returns -1 when the line has no row on screen, and rows past VisibleRows - 1 are
	/// pulled back to the last row.
	/// </summary>
	private float LineToY(int line) {
		int row = -1;
		for (int i = 0; i < this.visualLines.Length; i++) {
			if (this.visualLines[i].LogicalLine == line) {
				row = i;
				break;
			}
		}
		if (row == -1) {
			return -1f;
		}
		if (row >= this.VisibleRows) {
			row = this.VisibleRows - 1;
		}
		return this.RowToY(row);
	}

	protected PointF PositionToPoint(int column, int line) {
		return new PointF(this.ColumnToX(column), this.LineToY(line));
	}

	/// <summary>
	/// The y value is clamped into the text area before dividing, so the result always lies between
	/// 0 and VisibleRows - 1.
	/// </summary>
	private int YToRow(float y) {
		y -= this.textArea.Top;
		if (y < 0f) {
			y = 0f;
		}
		if (y > this.textArea.Height) {
			y = this.textArea.Height;
		}
		int row = (int)(y / this.cellSize.Height);
		if (row >= this.VisibleRows && this.VisibleRows != 0) {
			row = this.VisibleRows - 1;
		}
		return row;
	}

	/// <summary>
	/// Virtual rows give -1, as do rows past the end of the document, whose logical line is -1.
	/// </summary>
	protected int YToLine(float y) {
		int row = this.YToRow(y);
		if (this.visualLines[row].VirtualLine != null) {
			return -1;
		}
		return this.visualLines[row].LogicalLine;
	}

	/// <summary>
	/// Half a cell is added before dividing so a click snaps to the nearest gap between characters:
	/// with 8 pixel cells, x 11 gives column 1 and x 13 gives column 2.
	/// </summary>
	private int XToColumn(float x) {
		x -= this.textArea.Left;
		if (x < 0f) {
			x = 0f;
		}
		return this.HorizontalOffset + (int)((x + this.cellSize.Width / 2f) / this.cellSize.Width);
	}

	/// <summary>
	/// The result is the position (-1, -1) for a virtual row, a row past the document, or a point
	/// beyond the line end when clamp is false. With clamp a point beyond the end snaps to the line
	/// end.
	/// </summary>
	protected TextDocument.TextPosition HitTest(Point point, bool clamp = false) {
		int line = this.YToLine(point.Y);
		if (line == -1) {
			return new TextDocument.TextPosition(-1, -1);
		}
		bool beyondEnd;
		TextDocument.TextPosition position = new TextDocument.TextPosition(this.buffer.GetIndexOf(line, this.XToColumn(point.X), this.TabSize, out beyondEnd), line);
		if (position.Line >= this.buffer.LineCount || !clamp & beyondEnd) {
			return new TextDocument.TextPosition(-1, -1);
		}
		int length = this.buffer.GetLine(position.Line).Length;
		if (position.Column > length) {
			if (clamp) {
				position.Column = length;
			} else {
				return new TextDocument.TextPosition(-1, -1);
			}
		}
		return position;
	}

	private void MoveCaretToPoint(Point point) {
		TextDocument.TextPosition position = this.HitTest(point, true);
		if (position.IsValid) {
			this.MoveCaret(position, SelectionOrigin.None);
		}
	}

	/// <summary>
	/// Returns the leading run of spaces and tabs; a line made only of whitespace is returned
	/// whole.
	/// </summary>
	public virtual string GetIndentation(int line) {
		string text = this.Document.GetLine(line);
		int length = 0;
		for (; length < text.Length; length++) {
			if (text[length] != ' ' && text[length] != '\t') {
				break;
			}
		}
		return text.Substring(0, length);
	}

	/// <summary>
	/// Line numbers at or past the end give null instead of an exception from the buffer.
	/// </summary>
	public string GetLine(int line) {
		if (line >= this.buffer.LineCount) {
			return null;
		}
		return this.buffer.GetLine(line);
	}

	/// <summary>
	/// Converts a visual column, with tabs expanded, to a character index on the line.
	/// </summary>
	public int GetCharColumn(int line, int column) {
		return this.buffer.GetIndex(line, column, this.TabSize);
	}

	/// <summary>
	/// Converts a character index to its visual column, with tabs expanded.
	/// </summary>
	public int GetVisualColumn(int line, int index) {
		return this.buffer.GetColumn(line, index, this.TabSize);
	}

	private bool EnsureVisible(TextDocument.TextPosition position) {
		return this.ScrollToPosition(position, false);
	}

	private bool ScrollToPosition(TextDocument.TextPosition position, bool center) {
		int firstLine = this.firstVisibleLine;
		int lastLine = this.lastVisibleLine;
		int leftColumn = this.HorizontalOffset;
		int rightColumn = leftColumn + this.VisibleColumns - 1;
		bool scrolledVertically = true;
		if (!center) {
			if (position.Line < firstLine) {
				this.TopLine = this.LogicalToVirtual(position.Line);
			} else if (position.Line > lastLine || this.RoundUpVisibleCount && position.Line == lastLine && this.FindRow(position.Line) >= this.VisibleRows - 1) {
				this.TopLine = this.LogicalToVirtual(position.Line) - this.VisibleRows + 2;
			} else {
				scrolledVertically = false;
			}
		} else {
			int top = this.LogicalToVirtual(position.Line) - this.VisibleRows / 2;
			if (top < 0) {
				top = 0;
			}
			this.TopLine = top;
			scrolledVertically = true;
		}
		bool scrolledHorizontally = true;
		if (!this.editMode) {
			int column = this.buffer.GetColumn(position.Line, position.Column, this.TabSize);
			if (column < leftColumn) {
				this.HorizontalOffset = column;
			} else if (column >= rightColumn) {
				this.HorizontalOffset = column - this.VisibleColumns + 2;
			} else {
				scrolledHorizontally = false;
			}
		}
		return scrolledVertically | scrolledHorizontally;
	}

	/// <summary>
	/// Hook tried on a left press that comes within the double-click time of the last handled
	/// double click; returning true consumes the press.
	/// </summary>
	protected virtual bool HandleExtraMouseDown(MouseEventArgs e) {
		return false;
	}

	protected virtual bool AllowCrossLineSelection {
		get {
			return false;
		}
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		bool marginHandled = false;
		// A left press on a hovered link with a Click action runs the action and skips caret,
		// selection and base handling.
		if (this.hoverLink != null && this.hoverLink.Click != null && e.Button == MouseButtons.Left) {
			this.hoverLink.Click();
			return;
		}
		if (e.Button == MouseButtons.Left) {
			// Time since the last double click, not the last click; a third press within it counts
			// as a triple click.
			bool withinDoubleClick = (DateTime.Now - this.lastDoubleClickTime).TotalMilliseconds <= this.doubleClickTime;
			if (withinDoubleClick && this.HandleExtraMouseDown(e)) {
				this.handledButton = e.Button;
				return;
			}
			bool doubleClicked = false;
			// A double click needs the same exact pixel as the previous click and the system
			// double-click time.
			if (this.lastClickLocation == e.Location && (DateTime.Now - this.lastClickTime).TotalMilliseconds <= this.doubleClickTime) {
				doubleClicked = true;
				// In edit mode a triple click selects the whole hit line, anchored at column 0
				// with the drag cursor at the line end. A double click selects the word found by
				// word moves from the hit point, unless those moves land on different lines and
				// the subclass does not allow that.
				if (this.editMode) {
					TextDocument.TextPosition position = this.HitTest(e.Location, false);
					if (position.IsValid && position.Line < this.Document.LineCount) {
						if (withinDoubleClick) {
							this.SetSelection(true, new TextDocument.TextPosition(0, position.Line));
							this.SetDragCursor(new TextDocument.TextPosition(this.GetLine(position.Line).Length, position.Line));
							this.InvalidateLine(position.Line);
						} else {
							TextDocument.TextPosition wordStart = this.ComputeMoveTarget(CaretMove.WordLeft, Control.ModifierKeys, position, false);
							TextDocument.TextPosition wordEnd = this.ComputeMoveTarget(CaretMove.WordRight, Control.ModifierKeys, position, false);
							if (wordStart.Line == wordEnd.Line || this.AllowCrossLineSelection) {
								this.SetSelection(true, wordStart);
								this.SetDragCursor(wordEnd);
								this.InvalidateLine(wordStart.Line);
							}
						}
					}
				} else {
					// Outside edit mode the first click has already moved the caret, so the word
					// is found around the caret. It is selected only when both ends stay on the
					// caret's line, and only that line is repainted unless the old selection began
					// on another line.
					TextDocument.TextPosition wordStart = this.ComputeCaretMove(CaretMove.WordLeft, false);
					TextDocument.TextPosition wordEnd = this.ComputeCaretMove(CaretMove.WordRight, false);
					if (wordStart.Line == this.CaretPosition.Line && wordEnd.Line == this.CaretPosition.Line) {
						bool sameLine = true;
						if (this.SelectionActive && this.selectionAnchor.Line != this.CaretPosition.Line) {
							sameLine = false;
						}
						this.selectionAnchor = wordStart;
						this.SelectionActive = true;
						this.OnSelectionModified();
						if (!this.IsReadOnly) {
							this.MoveCaret(wordEnd, SelectionOrigin.None);
						}
						if (sameLine) {
							this.InvalidateLine(wordStart.Line);
						} else {
							this.Redraw();
						}
					}
				}
				this.lastDoubleClickTime = DateTime.Now;
				this.handledButton = e.Button;
				// The double click is handled here rather than through the normal WinForms
				// double-click event.
				base.OnMouseDoubleClick(e);
			}
			if (!doubleClicked) {
				// A click left of the text area goes first to each margin whose span contains x,
				// in local coordinates. If no margin handles it and the row is a real line, the
				// whole line is selected from column 0 with the caret at its end, outside edit
				// mode and when not read-only.
				if (e.Location.X < this.textArea.Left) {
					bool marginClicked = false;
					if (!this.suppressMargins) {
						foreach (MarginSegment segment in this.margins) {
							if (e.X >= segment.StartX && e.X <= segment.EndX) {
								marginClicked = segment.Margin.HitTest(new Point(e.X - segment.StartX, e.Y - this.textArea.Top), this, this.ScrollLine, this.VisibleRows, this.cellSize, this.YToRow(e.Y));
								if (marginClicked) {
									marginHandled = true;
									break;
								}
							}
						}
					}
					int line = this.YToLine(e.Location.Y);
					if (!marginClicked && line != -1) {
						this.SelectionActive = true;
						this.selectionAnchor = new TextDocument.TextPosition(0, line);
						this.OnSelectionModified();
						if (!this.editMode && !this.IsReadOnly) {
							this.MoveCaret(new TextDocument.TextPosition(this.buffer.GetLine(line).Length, line), SelectionOrigin.None);
						}
					}
				} else {
					// Shift-click keeps an active selection or starts one at the current cursor,
					// so moving the pointer extends it; a plain click drops the selection first.
					if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) {
						if (!this.SelectionActive) {
							this.SelectionActive = true;
							this.selectionAnchor = this.SelectionCursor;
							this.OnSelectionModified();
						}
					} else {
						this.SelectionActive = false;
						this.OnSelectionModified();
					}
					this.HandlePointerDown(e.Location);
				}
			}
			// A click a margin handled clears the last click time, so the next click cannot count
			// as its double click.
			if (marginHandled) {
				this.lastClickTime = DateTime.MinValue;
			} else {
				this.lastClickTime = DateTime.Now;
			}
			this.lastClickLocation = e.Location;
			this.Redraw();
		} else if (!this.SelectionActive) {
			this.HandlePointerDown(e.Location);
		}
		base.OnMouseDown(e);
	}

	/// <summary>
	/// In edit mode a press moves editCursor and ends the selection; otherwise it moves the caret
	/// unless the control is read-only.
	/// </summary>
	protected virtual void HandlePointerDown(Point point) {
		if (this.editMode) {
			this.UpdateDragSelection(false, point, false);
			return;
		}
		if (!this.readOnly) {
			this.MoveCaretToPoint(point);
		}
	}

	protected virtual void AdjustDragTarget(ref TextDocument.TextPosition position) {
	}

	/// <summary>
	/// With updateAnchor the hit position, after the AdjustDragTarget hook, becomes the selection
	/// anchor; otherwise it becomes editCursor. Points that hit no text are ignored. Redraw and
	/// SelectionChanged follow only a real change.
	/// </summary>
	private void UpdateDragSelection(bool updateAnchor, Point point, bool active) {
		TextDocument.TextPosition position = this.HitTest(point, true);
		if (!position.IsValid) {
			return;
		}
		bool changed = false;
		TextDocument.TextPosition previous = this.caretPosition;
		if (this.SelectionActive != active) {
			changed = true;
			this.SelectionActive = active;
		}
		if (updateAnchor) {
			this.AdjustDragTarget(ref position);
			if (this.selectionAnchor != position) {
				this.selectionAnchor = position;
				changed = true;
				this.OnSelectionModified();
			}
		} else if (this.editCursor != position) {
			this.editCursor = position;
			changed = true;
		}
		if (changed) {
			this.Redraw();
			this.RaiseSelectionChanged(previous, this.caretPosition, this.SelectionActive, SelectionUpdateSource.Programmatic);
		}
	}

	protected virtual void OnSelectionModified() {
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		// Dragging with the left button over a link with no selection does nothing, so the press
		// stays on the link.
		if (e.Button == MouseButtons.Left && this.hoverLink != null && !this.SelectionActive) {
			return;
		}
		this.hoverLink = null;
		// Drag selection only runs when the left press was not consumed as a double click or by
		// the hook.
		if (e.Button == MouseButtons.Left && this.handledButton != MouseButtons.Left) {
			// A drag starts a selection anchored at the caret; in edit mode only when the pointer
			// is over real text.
			if (!this.SelectionActive && (!this.editMode || this.HitTest(e.Location, true).IsValid)) {
				this.selectionAnchor = this.CaretPosition;
				this.SelectionActive = true;
				this.OnSelectionModified();
			}
			TextDocument.TextPosition previous = this.CaretPosition;
			if (this.editMode) {
				// In edit mode the drag moves the anchor while editCursor stays where the press
				// happened; otherwise the caret follows the pointer.
				this.UpdateDragSelection(true, e.Location, true);
			} else if (!this.readOnly) {
				this.MoveCaretToPoint(e.Location);
			}
			this.UpdateCaret();
			// An empty selection left by the drag is turned off so nothing is painted.
			if (this.SelectionCursor == this.SelectionAnchor) {
				this.SelectionActive = false;
				this.OnSelectionModified();
			}
			// Movement within one line repaints only the caret's line; crossing lines repaints
			// everything.
			if (this.SelectionCursor.Line == previous.Line) {
				this.InvalidateLine(this.CaretPosition.Line);
			} else {
				this.Redraw();
			}
		}
		// Over a real line the cursor is the link's cursor or an I-beam; everywhere else it is an
		// arrow.
		bool cursorSet = false;
		if (this.textArea.Contains(e.Location)) {
			int line = this.YToLine(e.Y);
			if (line != -1) {
				this.hoverLink = this.GetHoverTarget(line, e.Location);
				this.Cursor = (this.hoverLink != null ? this.hoverLink.HoverCursor : null) ?? Cursors.IBeam;
				cursorSet = true;
			}
		}
		if (!cursorSet) {
			this.Cursor = Cursors.Arrow;
		}
		base.OnMouseMove(e);
	}

	protected virtual LinkTarget GetHoverTarget(int line, Point location) {
		return null;
	}

	/// <summary>
	/// Uses the modifier keys held right now and the current caret as the start.
	/// </summary>
	protected TextDocument.TextPosition ComputeCaretMove(CaretMove move, bool extend = false) {
		return this.ComputeMoveTarget(move, Control.ModifierKeys, this.CaretPosition, extend);
	}

	/// <summary>
	/// Word characters are only the ASCII letters, digits and underscore in WordCharacters.
	/// </summary>
	protected virtual bool IsWordChar(char c) {
		return WordCharacters.IndexOf(c) != -1;
	}

	/// <summary>
	/// Hook called when a move would go past the first or last line. delta is -1 or 1 for single
	/// steps, minus or plus VisibleRows for pages, and int.MinValue or int.MaxValue for Ctrl+Home
	/// and Ctrl+End; the caller re-checks bounds afterwards.
	/// </summary>
	protected virtual void ExtendAtBoundary(ref TextDocument.TextPosition position, int delta) {
	}

	/// <summary>
	/// Negative lines or columns give the default position. Left, right and line-end moves cross
	/// lines through GetPreviousLine and GetNextLine, which follow the rows on screen.
	/// </summary>
	protected virtual TextDocument.TextPosition ComputeMoveTarget(CaretMove move, Keys modifiers, TextDocument.TextPosition position, bool extend = false) {
		if (position.Column < 0 || position.Line < 0) {
			return default(TextDocument.TextPosition);
		}
		string text = this.buffer.GetLine(position.Line);
		switch (move) {
		case CaretMove.Left:
		case CaretMove.WordLeft:
			if (position.Column > 0) {
				position.Column--;
				if (move == CaretMove.WordLeft) {
					// Keeps stepping back while both neighbours are word characters, so it stops
					// at the start of a word: in "foo bar" from column 6 it steps to 5, then 4,
					// and stops at 4 before the space.
					while (position.Column > 0 && this.IsWordChar(text[position.Column - 1]) && this.IsWordChar(text[position.Column])) {
						position.Column--;
					}
				}
			} else {
				if (position.Line == 0) {
					this.ExtendAtBoundary(ref position, -1);
				}
				if (position.Line > 0) {
					position.Line = this.GetPreviousLine(position.Line);
					position.Column = this.buffer.GetLine(position.Line).Length;
				}
			}
			return position;
		case CaretMove.Right:
		case CaretMove.WordRight:
			if (position.Column < text.Length) {
				position.Column++;
				if (move == CaretMove.WordRight) {
					// Keeps stepping while both neighbours are word characters, so it stops after
					// a word: in "foo bar" from column 4 it goes to 5, 6, then 7, the line end.
					while (position.Column > 0 && position.Column < text.Length && this.IsWordChar(text[position.Column - 1]) && this.IsWordChar(text[position.Column])) {
						position.Column++;
					}
				}
			} else {
				if (position.Line == this.buffer.LineCount - 1) {
					this.ExtendAtBoundary(ref position, 1);
				}
				if (position.Line < this.buffer.LineCount - 1) {
					position.Line = this.GetNextLine(position.Line);
					position.Column = 0;
				}
			}
			return position;
		case CaretMove.Up:
			if (position.Line == 0) {
				this.ExtendAtBoundary(ref position, -1);
			}
			if (position.Line > 0) {
				position.Line = this.GetPreviousLine(position.Line);
				// Up and Down aim for the remembered visual column and clamp to the new line's
				// length.
				int upIndex = this.buffer.GetIndex(position.Line, this.desiredColumn, this.TabSize);
				position.Column = Math.Min(upIndex, this.buffer.GetLine(position.Line).Length);
			}
			return position;
		case CaretMove.Down:
			if (position.Line == this.buffer.LineCount - 1) {
				this.ExtendAtBoundary(ref position, 1);
			}
			if (position.Line < this.buffer.LineCount - 1) {
				position.Line = this.GetNextLine(position.Line);
				int downIndex = this.buffer.GetIndex(position.Line, this.desiredColumn, this.TabSize);
				position.Column = Math.Min(downIndex, this.buffer.GetLine(position.Line).Length);
			}
			return position;
		case CaretMove.LineStart:
			// Ctrl+Home goes to the document start. Plain Home toggles between the first non-blank
			// character and column 0: on "    x" the caret goes from 5 to 4, then to 0, then back
			// to 4.
			if ((modifiers & Keys.Control) == Keys.Control) {
				this.ExtendAtBoundary(ref position, int.MinValue);
				position.Column = 0;
				position.Line = 0;
			} else {
				string lineText = this.buffer.GetLine(position.Line);
				int indent = 0;
				for (; indent < lineText.Length; indent++) {
					if (lineText[indent] != ' ' && lineText[indent] != '\t') {
						break;
					}
				}
				if (position.Column == indent) {
					position.Column = 0;
				} else {
					position.Column = indent;
				}
			}
			return position;
		case CaretMove.LineEnd:
			// Ctrl+End goes to the last line; both forms end at the line's end.
			if ((modifiers & Keys.Control) == Keys.Control) {
				this.ExtendAtBoundary(ref position, int.MaxValue);
				position.Line = this.buffer.LineCount - 1;
			}
			position.Column = this.buffer.GetLine(position.Line).Length;
			return position;
		case CaretMove.PageUp: {
				// Paging moves by VisibleRows lines and clamps to the first or last line once the
				// hook has had its chance.
				position.Line -= this.VisibleRows;
				if (position.Line < 0) {
					this.ExtendAtBoundary(ref position, -this.VisibleRows);
				}
				if (position.Line < 0) {
					position.Line = 0;
				}
				int pageUpIndex = this.buffer.GetIndex(position.Line, this.desiredColumn, this.TabSize);
				position.Column = Math.Min(pageUpIndex, this.buffer.GetLine(position.Line).Length);
				return position;
			}
		case CaretMove.PageDown: {
				position.Line += this.VisibleRows;
				if (position.Line >= this.buffer.LineCount) {
					this.ExtendAtBoundary(ref position, this.VisibleRows);
				}
				if (position.Line >= this.buffer.LineCount) {
					position.Line = this.buffer.LineCount - 1;
				}
				int pageDownIndex = this.buffer.GetIndex(position.Line, this.desiredColumn, this.TabSize);
				position.Column = Math.Min(pageDownIndex, this.buffer.GetLine(position.Line).Length);
				return position;
			}
		default:
			return position;
		}
	}

	/// <summary>
	/// Moves the caret one step and repaints the whole control only when the move scrolled the
	/// view.
	/// </summary>
	protected void MoveCaretBy(CaretMove move) {
		TextDocument.TextPosition target = this.ComputeCaretMove(move, false);
		this.MoveCaret(target, SelectionOrigin.None);
		this.UpdateCaret();
		if (this.EnsureVisible(this.CaretPosition)) {
			this.Redraw();
		}
	}

	private bool TryGetKeyMove(KeyEventArgs e, bool extend, out TextDocument.TextPosition target, out SelectionOrigin origin) {
		origin = SelectionOrigin.None;
		Keys key = e.KeyCode;
		// The visual column is taken only at the start of a series of vertical moves; any other
		// key clears it. A caret at column 20 moving down past a 5-character line lands back on
		// column 20 on a long line.
		if (key == Keys.PageUp || key == Keys.PageDown || key == Keys.Up || key == Keys.Down) {
			if (this.desiredColumn == -1) {
				this.desiredColumn = this.buffer.GetColumn(this.CaretPosition.Line, this.CaretPosition.Column, this.TabSize);
			}
		} else {
			this.desiredColumn = -1;
		}
		// Left and Right, with Ctrl for word steps, also report which side the caret moved from.
		// Keys that are not moves return false and leave the target on the caret.
		switch (e.KeyCode) {
		case Keys.Left:
			if ((Control.ModifierKeys & Keys.Control) == Keys.Control) {
				target = this.ComputeCaretMove(CaretMove.WordLeft, extend);
			} else {
				target = this.ComputeCaretMove(CaretMove.Left, extend);
			}
			origin = SelectionOrigin.FromLeft;
			return true;
		case Keys.Right:
			if ((Control.ModifierKeys & Keys.Control) == Keys.Control) {
				target = this.ComputeCaretMove(CaretMove.WordRight, extend);
			} else {
				target = this.ComputeCaretMove(CaretMove.Right, extend);
			}
			origin = SelectionOrigin.FromRight;
			return true;
		case Keys.Up:
			target = this.ComputeCaretMove(CaretMove.Up, extend);
			return true;
		case Keys.Down:
			target = this.ComputeCaretMove(CaretMove.Down, extend);
			return true;
		case Keys.Home:
			target = this.ComputeCaretMove(CaretMove.LineStart, extend);
			return true;
		case Keys.End:
			target = this.ComputeCaretMove(CaretMove.LineEnd, extend);
			return true;
		case Keys.PageUp:
			target = this.ComputeCaretMove(CaretMove.PageUp, extend);
			return true;
		case Keys.PageDown:
			target = this.ComputeCaretMove(CaretMove.PageDown, extend);
			return true;
		default:
			target = new TextDocument.TextPosition(this.CaretPosition);
			return false;
		}
	}

	protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e) {
		base.OnPreviewKeyDown(e);
		Keys key = e.KeyCode;
		// Tab and the keys from PageUp to Down (page, Home, End and arrows) are marked as input
		// keys so WinForms passes them here instead of using them for focus changes.
		if (key == Keys.Tab || (key >= Keys.PageUp && key <= Keys.Down)) {
			e.IsInputKey = true;
		}
	}

	/// <summary>
	/// Every character is treated as input for this control.
	/// </summary>
	protected override bool IsInputChar(char charCode) {
		return true;
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		// Outside edit mode Ctrl+Up and Ctrl+Down scroll one line without moving the caret and
		// return before base handling, even when nothing could scroll. Ctrl+A selects all, and
		// Ctrl+Tab raises ShiftStateChanged with the Shift state and suppresses the key press.
		if ((Control.ModifierKeys & Keys.Control) == Keys.Control) {
			switch (e.KeyCode) {
			case Keys.Up:
				if (!this.IsEditMode) {
					if (this.ScrollLine > 0) {
						this.ScrollLine--;
						this.UpdateCaret();
						this.Redraw();
						e.Handled = true;
					}
					return;
				}
				break;
			case Keys.Down:
				if (!this.IsEditMode) {
					if (this.ScrollLine < this.buffer.LineCount - this.VisibleRows + 2) {
						this.ScrollLine++;
						this.UpdateCaret();
						this.Redraw();
						e.Handled = true;
					}
					return;
				}
				break;
			case Keys.A:
				this.SelectAll();
				e.Handled = true;
				break;
			case Keys.Tab:
				this.RaiseShiftStateChanged(e.Shift);
				e.SuppressKeyPress = true;
				break;
			}
		}
		bool moved = false;
		bool needsRedraw = false;
		if (!e.Handled && !this.readOnly) {
			TextDocument.TextPosition target;
			SelectionOrigin origin;
			// Without Shift a move drops any selection; repainting everything is needed when lines
			// change or the dropped selection spanned another line.
			if ((Control.ModifierKeys & Keys.Shift) != Keys.Shift) {
				if (this.TryGetKeyMove(e, true, out target, out origin)) {
					moved = true;
					if (this.SelectionActive) {
						if (this.selectionAnchor.Line != target.Line) {
							needsRedraw = true;
						}
						this.SelectionActive = false;
						this.OnSelectionModified();
					}
					if (target.Line != this.CaretPosition.Line) {
						needsRedraw = true;
					}
					if (!this.IsReadOnly) {
						this.MoveCaret(target, origin);
					}
					e.Handled = true;
					if (this.EnsureVisible(this.CaretPosition)) {
						needsRedraw = true;
					}
				}
			} else {
				// With Shift a selection is started at the caret if none exists and is dropped
				// again if the key turns out not to be a move.
				bool selectionStarted = false;
				if (!this.SelectionActive) {
					this.SelectionActive = true;
					this.selectionAnchor = this.CaretPosition;
					selectionStarted = true;
					this.OnSelectionModified();
				}
				if (this.TryGetKeyMove(e, true, out target, out origin)) {
					moved = true;
					if (target.Line != this.CaretPosition.Line) {
						needsRedraw = true;
					}
					if (!this.IsReadOnly) {
						this.MoveCaret(target, origin);
					}
					e.Handled = true;
					if (this.EnsureVisible(this.CaretPosition)) {
						needsRedraw = true;
					}
				} else if (selectionStarted) {
					this.SelectionActive = false;
					this.OnSelectionModified();
				}
			}
		}
		// A full repaint when lines changed or the view scrolled; otherwise only the caret's line.
		if (needsRedraw) {
			this.Redraw();
		} else if (moved) {
			this.InvalidateLine(this.CaretPosition.Line);
		}
		base.OnKeyDown(e);
		// Insert without Shift or Ctrl toggles overwrite mode; any Insert not handled earlier is
		// marked handled.
		if (!e.Handled && e.KeyCode == Keys.Insert) {
			if (!e.Shift && !e.Control) {
				this.OverwriteMode = !this.OverwriteMode;
			}
			e.Handled = true;
		}
	}

	/// <summary>
	/// Outside edit mode the anchor goes to the document start and the caret to the end of the last
	/// line.
	/// </summary>
	protected virtual void SelectAll() {
		if (!this.IsEditMode) {
			this.selectionAnchor = new TextDocument.TextPosition(0, 0);
			this.OnSelectionModified();
			this.MoveCaret(new TextDocument.TextPosition(this.buffer.GetLine(this.buffer.LineCount - 1).Length, this.buffer.LineCount - 1), SelectionOrigin.None);
			this.SelectionActive = true;
			this.EnsureVisible(this.CaretPosition);
			this.Redraw();
		}
	}

	/// <summary>
	/// Orders the two ends, then walks the visible rows that fall between their lines. Each row's
	/// selected span is in visual columns clamped to the line width. The selection's text brush is
	/// written into textBrushes for visible columns, so DrawTextLine later draws selected text with
	/// it.
	/// </summary>
	private void DrawSelection(Graphics graphics, TextDocument.TextPosition start, TextDocument.TextPosition end, HighlightPalette palette, Brush[,] textBrushes) {
		if (start == end) {
			return;
		}
		TextDocument.TextPosition first, last;
		if (start < end) {
			first = start;
			last = end;
		} else {
			first = end;
			last = start;
		}
		int leftColumn = this.HorizontalOffset;
		int rightColumn = leftColumn + this.VisibleColumns - 1;
		int previousLeft = -1;
		int previousRight = -1;
		for (int row = 0; row < this.VisibleRows; row++) {
			int line = this.visualLines[row].LogicalLine;
			if (line < first.Line) {
				continue;
			}
			if (line > last.Line) {
				break;
			}
			string text = this.buffer.GetLine(line);
			int lineWidth = this.buffer.GetColumn(line, text.Length, this.TabSize);
			int startColumn = 0;
			int endColumn = lineWidth;
			if (line == first.Line) {
				startColumn = this.buffer.GetColumn(line, first.Column, this.TabSize);
				if (startColumn > lineWidth) {
					startColumn = lineWidth;
				}
			}
			if (line == last.Line) {
				endColumn = this.buffer.GetColumn(line, last.Column, this.TabSize);
				if (endColumn > lineWidth) {
					endColumn = lineWidth;
				}
			}
			// A selection within one line stops at that line's first virtual row, so the band does
			// not extend into rows drawn below it.
			if (first.Line == last.Line && this.visualLines[row].LogicalLine == first.Line && this.visualLines[row].VirtualLine != null) {
				break;
			}
			if (palette.TextBrush != null) {
				for (int column = Math.Max(startColumn, leftColumn); column < Math.Min(endColumn, rightColumn + 1); column++) {
					textBrushes[row, column - leftColumn] = palette.TextBrush;
				}
			}
			int x1 = this.RoundToInt(this.ColumnToX(startColumn));
			int x2 = this.RoundToInt(this.ColumnToX(endColumn));
			// In a multi-line selection an empty span gets a quarter-cell stub, 2 pixels with 8
			// pixel cells, so empty lines still show as selected.
			if (line != first.Line || line != last.Line) {
				if (startColumn == endColumn) {
					x2 = x1 + this.RoundToInt(this.cellSize.Width / 4f);
				}
			}
			// Virtual rows reuse the previous row's left and right edges, so the band continues
			// through them at the same width.
			if (this.visualLines[row].VirtualLine != null) {
				x1 = previousLeft;
				x2 = previousRight;
			}
			int y = this.RoundToInt(this.RowToY(row));
			if (palette.HighlightBrush != null) {
				graphics.FillRectangle(palette.HighlightBrush, x1, y, x2 - x1, this.cellSize.Height);
			}
			// The outline is a top edge on the first line, a bottom edge on the last, both sides
			// on every row, and on later rows only the short steps where an edge moved from the
			// previous row.
			if (palette.Outline != null) {
				if (line == first.Line) {
					graphics.DrawLine(palette.Outline, x1, y, x2, y);
				} else {
					if (previousLeft != x1) {
						graphics.DrawLine(palette.Outline, x1, y, previousLeft, y);
					}
					if (previousRight != x2) {
						graphics.DrawLine(palette.Outline, x2, y, previousRight, y);
					}
				}
				if (line == last.Line) {
					graphics.DrawLine(palette.Outline, x1, y + this.cellSize.Height, x2, y + this.cellSize.Height);
				}
				graphics.DrawLine(palette.Outline, x1, y, x1, y + this.cellSize.Height);
				graphics.DrawLine(palette.Outline, x2, y, x2, y + this.cellSize.Height);
			}
			previousLeft = x1;
			previousRight = x2;
		}
	}

	/// <summary>
	/// Repaints a full-width strip one cell high at the line's row; lines without a plain row on
	/// screen are skipped.
	/// </summary>
	protected void InvalidateLine(int line) {
		if (line < this.firstVisibleLine || line > this.lastVisibleLine) {
			return;
		}
		int row = this.FindRow(line);
		if (row == -1) {
			return;
		}
		this.Invalidate(new Rectangle(0, this.RoundToInt(this.textArea.Top + row * this.cellSize.Height), this.Width, (int)Math.Ceiling(this.cellSize.Height)));
	}

	/// <summary>
	/// Accepts the lines in either order and clips them to the visible range; the extra pixel of
	/// height covers the rounding of fractional cells.
	/// </summary>
	protected void InvalidateLines(int firstLine, int lastLine) {
		if (firstLine > lastLine) {
			int swap = firstLine;
			firstLine = lastLine;
			lastLine = swap;
		}
		if (firstLine < this.firstVisibleLine) {
			firstLine = this.firstVisibleLine;
		}
		if (lastLine > this.lastVisibleLine) {
			lastLine = this.lastVisibleLine;
		}
		int firstRow = this.FindRow(firstLine);
		int lastRow = this.FindRow(lastLine);
		if (firstRow == -1 || lastRow == -1) {
			return;
		}
		if (lastRow < firstRow) {
			return;
		}
		this.Invalidate(new Rectangle(0, this.RoundToInt(this.textArea.Top + firstRow * this.cellSize.Height), this.Width, (int)Math.Ceiling((lastRow - firstRow + 1) * this.cellSize.Height + 1f)));
	}

	/// <summary>
	/// Hook for per-line colors. DrawTextLine only walks the runs forward, so they must be ordered
	/// by character index; null or empty means default colors.
	/// </summary>
	protected virtual ColorRun[] GetLineColorRuns(int line) {
		return null;
	}

	protected override void OnForeColorChanged(EventArgs e) {
		base.OnForeColorChanged(e);
		// ColorRun is a struct, so changing it through the array index updates the stored default
		// run itself.
		this.DefaultColorRuns[0].Foreground = new SolidBrush(base.ForeColor);
	}

	private bool IsBinaryDigit(char c) {
		return c == '0' || c == '1';
	}

	protected bool FillRemainder {
		get {
			return this.fillRemainder;
		}
		set {
			this.fillRemainder = value;
		}
	}

	/// <summary>
	/// Draws one row of text starting at the horizontal offset, one character per cell, with tabs
	/// jumping to the next tab stop. Colors come from the decorator brush, the subclass runs or the
	/// defaults, and selection brushes in textBrushes override them. Consecutive characters sharing
	/// a style are batched into one DrawString.
	/// </summary>
	private void DrawTextLine(Graphics graphics, int line, int row, int leftColumn, Brush[,] textBrushes) {
		int startColumn = 0;
		int startIndex = 0;
		CharacterRange decoratedRange = default(CharacterRange);
		Brush decoratorBrush = null;
		string text = this.buffer.GetLine(line);
		if (this.visualLines[row].Decorator != null) {
			// A decorator may replace the text and reports a character range to decorate and an
			// optional brush for the whole line.
			text = this.visualLines[row].Decorator.DecorateText(text, out decoratedRange, out decoratorBrush);
		}
		// Cuts the text at the horizontal offset and reports the column and character index where
		// the remaining text starts.
		text = TextDocument.SubstringFromColumn(text, leftColumn, this.TabSize, out startColumn, out startIndex);
		if (string.IsNullOrEmpty(text)) {
			return;
		}
		int binaryRun = 0;
		// Counts the binary digits in the full line from the start index back toward index 1, so
		// grouping continues across horizontal scrolling; only the remainder modulo 4 is kept.
		if (this.highlightBinaryDigits && this.IsBinaryDigit(text[0])) {
			string fullLine = this.buffer.GetLine(line);
			for (int i = startIndex; i > 0; i--) {
				if (!this.IsBinaryDigit(fullLine[i])) {
					break;
				}
				binaryRun++;
			}
		}
		binaryRun %= 4;
		// Clips the decorated range to the part of the text that is drawn.
		if (startIndex > decoratedRange.First) {
			decoratedRange.First = startIndex;
		}
		int rangeOffset = decoratedRange.First - startIndex;
		if (decoratedRange.Length > text.Length - rangeOffset) {
			decoratedRange.Length = text.Length - rangeOffset;
		}
		int x = this.textArea.Left;
		int y = this.RoundToInt(this.textArea.Top + row * this.cellSize.Height);
		int tabStart = -1;
		ColorRun[] runs = null;
		if (decoratorBrush != null) {
			runs = new ColorRun[] { new ColorRun(0, int.MaxValue, decoratorBrush) };
		} else {
			runs = this.GetLineColorRuns(line);
		}
		if (runs == null || runs.Length == 0) {
			runs = this.DefaultColorRuns;
		}
		int runIndex = 0;
		List<KeyValuePair<int, int>> underlines = null;
		Pen underlinePen = null;
		Brush background = null;
		int lastColumn = 0;
		// Stops at the end of the text or the right edge of the view; column counts cells, so a
		// tab adds extra cells.
		for (int index = 0, column = startColumn; index < text.Length && column < this.VisibleColumns; index++, column++) {
			int absoluteColumn = column + leftColumn;
			int charIndex = index + startIndex;
			lastColumn = column;
			Brush brush = this.DefaultColorRuns[0].Foreground;
			// Skips runs that end at or before this character. Past the last run the defaults take
			// over, and they end at int.MaxValue.
			while (runs[runIndex].End <= charIndex) {
				if (++runIndex >= runs.Length) {
					runs = this.DefaultColorRuns;
					runIndex = 0;
					break;
				}
			}
			bool underline = false;
			// Characters before the current run's start keep the default brush and no background.
			if (runs[runIndex].Start <= charIndex) {
				brush = runs[runIndex].Foreground;
				if (brush == null) {
					brush = this.DefaultColorRuns[0].Foreground;
				}
				background = runs[runIndex].Background;
				underline = runs[runIndex].Underline;
			} else {
				background = null;
			}
			// A selection or highlight brush for this cell wins and drops the run's background.
			if (textBrushes != null && textBrushes[row, column] != null) {
				brush = textBrushes[row, column];
				background = null;
			}
			if (this.showTabs) {
				if (text[index] == '\t') {
					if (tabStart == -1) {
						tabStart = index;
					}
				} else if (tabStart != -1) {
					float middle = y + this.cellSize.Height / 2f;
					graphics.DrawLine(Pens.DarkGray, x + tabStart * this.cellSize.Width, middle, x + column * this.cellSize.Width, middle);
					tabStart = -1;
				}
			}
			if (text[index] == '\t') {
				// Moves to the next tab stop: with tab size 4 and absolute column 5, 4 - 1 - 1 = 2
				// is added, and the loop's own step brings the next character to column 8.
				column += this.TabSize - absoluteColumn % this.TabSize - 1;
			} else {
				this.drawBuffer.Append(graphics, Font, text.Substring(index, 1), x + column * this.cellSize.Width, y, index, brush, background, this.TextFormat, this.cellSize);
			}
			// The decorator draws over its range once the loop reaches the range's first
			// character.
			if (index == decoratedRange.First && this.visualLines[row].Decorator != null) {
				this.visualLines[row].Decorator.DrawDecoration(graphics, this.cellSize, new Rectangle(x + (int)(column * this.cellSize.Width), y, (int)(this.cellSize.Width * decoratedRange.Length), (int)this.cellSize.Height), decoratedRange);
			}
			bool drawUnderline = false;
			// Counts consecutive binary digits and underlines the cell where the count reaches 4,
			// then restarts it. In "11111111" the 4th and 8th digits are underlined.
			if (this.highlightBinaryDigits) {
				if (this.IsBinaryDigit(text[index])) {
					binaryRun++;
				} else {
					binaryRun = 0;
				}
				if (binaryRun >= 4) {
					drawUnderline = true;
				}
			}
			if (underline) {
				drawUnderline = true;
			}
			// Underline segments that touch are merged, and the pen takes the color of the first
			// underlined character's solid brush, otherwise black.
			if (drawUnderline) {
				if (underlines == null) {
					underlines = new List<KeyValuePair<int, int>>();
					SolidBrush solidBrush = brush as SolidBrush;
					underlinePen = new Pen(solidBrush != null ? solidBrush.Color : Color.Black);
				}
				int x1 = (int)(x + column * this.cellSize.Width);
				int x2 = (int)(x + (column + 1) * this.cellSize.Width);
				if (underlines.Count > 0) {
					if (x1 == underlines[underlines.Count - 1].Value) {
						x1 = underlines[underlines.Count - 1].Key;
						underlines.RemoveAt(underlines.Count - 1);
					}
				}
				underlines.Add(new KeyValuePair<int, int>(x1, x2));
				binaryRun = 0;
			}
		}
		// Pending text is drawn before the remainder fill, tab lines and underlines, which go on
		// top.
		this.drawBuffer.Flush(graphics);
		// With FillRemainder the last character's background is extended across the rest of the
		// row.
		if (background != null && this.FillRemainder && lastColumn != this.VisibleColumns) {
			graphics.FillRectangle(background, this.ColumnToX(lastColumn + 1 + this.HorizontalOffset), this.LineToY(line), this.cellSize.Width * (this.VisibleColumns - lastColumn), this.cellSize.Height);
		}
		if (this.showTabs && tabStart != -1) {
			float middle = y + this.cellSize.Height / 2f;
			graphics.DrawLine(Pens.DarkGray, x + tabStart * this.cellSize.Width, middle, x + text.Length * this.cellSize.Width, middle);
		}
		this.PaintLineExtras(graphics, line, leftColumn, x, y, (int)Math.Ceiling(this.cellSize.Height));
		if (underlines != null && underlinePen != null) {
			int bottom = y + (int)this.cellSize.Height;
			foreach (KeyValuePair<int, int> segment in underlines) {
				graphics.DrawLine(underlinePen, segment.Key, bottom - 1, segment.Value, bottom - 1);
			}
		}
	}

	protected virtual void PaintLineExtras(Graphics graphics, int line, int leftColumn, int x, int y, int height) {
	}

	/// <summary>
	/// Registers a new highlight and returns its id, which later goes to SetHighlight or
	/// RemoveHighlight.
	/// </summary>
	public int AddHighlight(TextDocument.TextPosition start, TextDocument.TextPosition end, HighlightPalette style) {
		return this.SetHighlight(-1, start, end, style);
	}

	/// <summary>
	/// -1 is ignored; any other id must exist, since the dictionary indexer throws for an unknown
	/// key.
	/// </summary>
	public void RemoveHighlight(int id) {
		if (id == -1) {
			return;
		}
		HighlightMarker marker = this.highlights[id];
		this.InvalidateLines(marker.StartPosition.Line, marker.EndPosition.Line);
		this.highlights.Remove(id);
	}

	/// <summary>
	/// With -1 a new id one higher than the last is created. An existing id repaints the old lines
	/// before being replaced, and the new lines are repainted in both cases.
	/// </summary>
	public int SetHighlight(int id, TextDocument.TextPosition start, TextDocument.TextPosition end, HighlightPalette style) {
		if (id == -1) {
			id = ++this.lastHighlightId;
		} else {
			HighlightMarker previous = this.highlights[id];
			this.InvalidateLines(previous.StartPosition.Line, previous.EndPosition.Line);
		}
		HighlightMarker marker = new HighlightMarker(start, end, style);
		this.highlights[id] = marker;
		this.InvalidateLines(marker.StartPosition.Line, marker.EndPosition.Line);
		return id;
	}

	public void Redraw() {
		this.Invalidate();
	}

	/// <summary>
	/// While a flash runs only the snapshot and frames are drawn. Highlights are drawn before the
	/// selection so the selection's text brush takes the shared textBrushes cells last. Only rows
	/// touched by the clip rectangle are drawn: clip 40..100 with 18 pixel cells from top 0 gives
	/// rows 2 to 5.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e) {
		if (this.flashSnapshot != null) {
			e.Graphics.DrawImage(this.flashSnapshot, 0, 0);
			this.DrawFlash(e.Graphics);
			return;
		}
		if (!this.suppressMargins) {
			foreach (MarginSegment segment in this.margins) {
				segment.Margin.DrawLineNumbers(e.Graphics, new Rectangle(segment.StartX, 0, segment.EndX - segment.StartX, this.Height), this.cellSize, this.buffer.LineCount, this.ScrollLine, this.VisibleRows, this);
			}
		}
		Brush[,] textBrushes = new Brush[this.VisibleRows, this.VisibleColumns];
		foreach (HighlightMarker marker in this.highlights.Values) {
			this.DrawSelection(e.Graphics, marker.StartPosition, marker.EndPosition, marker.Style, textBrushes);
		}
		if (this.SelectionActive) {
			this.DrawSelection(e.Graphics, this.selectionAnchor, this.SelectionCursor, this.selectionPalette, textBrushes);
		}
		int leftColumn = this.HorizontalOffset;
		int firstRow = e.ClipRectangle.Top < this.textArea.Top ? 0 : (int)Math.Floor((e.ClipRectangle.Top - this.textArea.Top) / this.cellSize.Height);
		int lastRow = (int)Math.Ceiling((e.ClipRectangle.Bottom - this.textArea.Top - this.cellSize.Height) / this.cellSize.Height);
		for (int row = firstRow; row <= Math.Min(this.VisibleRows - 1, lastRow); row++) {
			// Plain rows draw text, stopping at rows past the document; virtual rows draw
			// themselves through their renderer.
			if (this.visualLines[row].VirtualLine == null) {
				int line = this.visualLines[row].LogicalLine;
				if (line >= this.buffer.LineCount) {
					break;
				}
				if (line != -1) {
					this.DrawTextLine(e.Graphics, line, row, leftColumn, textBrushes);
				}
			} else {
				Rectangle bounds = new Rectangle(this.textArea.Left, (int)this.RowToY(row), this.textArea.Width, (int)this.cellSize.Height);
				this.visualLines[row].VirtualLine.Render(e.Graphics, this, row, this.HorizontalOffset, this.visualLines[row].LogicalLine, bounds, this.cellSize);
			}
		}
		base.OnPaint(e);
	}

	public override string Text {
		get {
			return this.buffer.ToString();
		}
		// New text resets the widest-line value and lays everything out again.
		set {
			this.buffer.SetText(value);
			this.ResetLayout();
		}
	}

	public void LoadFile(string path) {
		this.buffer.LoadFile(path);
		this.ResetLayout();
	}

	/// <summary>
	/// Lines are joined by the writer's line ending with none after the last, so the last line is
	/// written without a trailing line break.
	/// </summary>
	public void SaveToFile(string path) {
		StreamWriter writer = new StreamWriter(path, false);
		for (int i = 0; i < this.Document.LineCount; i++) {
			if (i < this.Document.LineCount - 1) {
				writer.WriteLine(this.buffer.GetLine(i));
			} else {
				writer.Write(this.buffer.GetLine(i));
			}
		}
		writer.Dispose();
	}

	/// <summary>
	/// Rows are rebuilt before the caret is placed because UpdateCaret reads them. Subclasses then
	/// see a ThumbTrack scroll for whichever gauge sent the change.
	/// </summary>
	private void OnScrollValueChanged(object sender, EventArgs e) {
		this.Redraw();
		this.RebuildVisualLines();
		this.UpdateCaret();
		IProgressGauge scrollBar = sender as IProgressGauge;
		this.OnScroll(new ScrollEventArgs(ScrollEventType.ThumbTrack, scrollBar.Value, scrollBar == this.horizontalScroll ? ScrollOrientation.HorizontalScroll : ScrollOrientation.VerticalScroll));
	}

	public override Font Font {
		get {
			return base.Font;
		}
		set {
			base.Font = value;
		}
	}

	/// <summary>
	/// While deferred, resizes only mark a pending layout; turning deferral off runs the pending
	/// resize once.
	/// </summary>
	public bool IsLayoutDeferred {
		get {
			return this.LayoutDeferred;
		}
		set {
			this.LayoutDeferred = value;
			if (!this.LayoutDeferred && this.ResizePending) {
				this.ResizePending = false;
				this.OnResize(null);
			}
		}
	}

	/// <summary>
	/// Without deferral layout is recalculated at once; the control is always repainted.
	/// </summary>
	protected override void OnResize(EventArgs e) {
		base.OnResize(e);
		if (!this.LayoutDeferred) {
			this.RecalculateLayout();
		} else {
			this.ResizePending = true;
		}
		this.Redraw();
	}

	/// <summary>
	/// Copies range, page size, value and visibility so a replacement gauge starts where the old
	/// one was.
	/// </summary>
	private void CopyScrollState(IProgressGauge source, IProgressGauge target) {
		target.Limits = source.Limits;
		target.Value = source.Value;
		target.Visible = source.Visible;
	}

	/// <summary>
	/// The new gauges take over the old state, are docked on the right and bottom, and get the
	/// scroll handler in place of the old ones.
	/// </summary>
	public void ReplaceScrollBars(IProgressGauge vertical, IProgressGauge horizontal) {
		this.CopyScrollState(this.verticalScroll, vertical);
		this.CopyScrollState(this.horizontalScroll, horizontal);
		if (this.verticalScroll != null) {
			this.verticalScroll.Dispose();
		}
		if (this.horizontalScroll != null) {
			this.horizontalScroll.Dispose();
		}
		this.verticalScroll.ValueChanged -= new EventHandler(this.OnScrollValueChanged);
		this.horizontalScroll.ValueChanged -= new EventHandler(this.OnScrollValueChanged);
		this.verticalScroll = vertical;
		this.horizontalScroll = horizontal;
		vertical.Register(this, DockStyle.Right);
		horizontal.Register(this, DockStyle.Bottom);
		this.verticalScroll.ValueChanged += new EventHandler(this.OnScrollValueChanged);
		this.horizontalScroll.ValueChanged += new EventHandler(this.OnScrollValueChanged);
	}

	protected override void OnMouseWheel(MouseEventArgs e) {
		IProgressGauge scrollBar;
		int step;
		// Shift scrolls columns instead of lines; wheeling up, a positive delta, scrolls back;
		// Ctrl multiplies the step, so Ctrl with the wheel down moves 3 * 10 = 30 lines.
		if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) {
			scrollBar = this.horizontalScroll;
			step = this.wheelColumns;
		} else {
			scrollBar = this.verticalScroll;
			step = this.wheelLines;
		}
		if (e.Delta > 0) {
			step = -step;
		}
		if ((Control.ModifierKeys & Keys.Control) == Keys.Control) {
			step *= this.wheelMultiplier;
		}
		// The top limit matches how RecalculateLayout set the gauge: in top-based mode a page is
		// subtracted from Maximum.
		global::TextSpan limits = scrollBar.Limits;
		int maximum;
		if (!this.ScrollFromTop) {
			maximum = Math.Max(scrollBar.Maximum, 0);
		} else {
			maximum = Math.Max(scrollBar.Maximum - limits.Line + 1, 0);
		}
		int value = scrollBar.Value + step;
		if (value > maximum) {
			value = maximum;
		}
		if (value < limits.Start) {
			value = limits.Start;
		}
		scrollBar.Value = value;
		this.Redraw();
		base.OnMouseWheel(e);
	}

	/// <summary>
	/// Drops the widest-line value so the next layout measures every line again.
	/// </summary>
	protected virtual void ResetLayout() {
		this.maxLineWidth = -1;
		this.RecalculateLayout();
		this.Redraw();
	}

	internal VisualLine[] VisualLines {
		get {
			return this.visualLines;
		}
	}

	/// <summary>
	/// Only plain rows count; virtual rows carry their owning line's number but are never matched.
	/// </summary>
	private int FindRow(int line) {
		for (int row = 0; row < this.visualLines.Length; row++) {
			if (this.visualLines[row].LogicalLine == line && this.visualLines[row].VirtualLine == null) {
				return row;
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns the logical line of the nearest plain row above the line's row, or lineBeforeView
	/// when no such row is on screen.
	/// </summary>
	public int GetPreviousLine(int line) {
		int row = this.FindRow(line);
		while (--row >= 0) {
			if (this.visualLines[row].VirtualLine == null) {
				return this.visualLines[row].LogicalLine;
			}
		}
		return this.lineBeforeView;
	}

	/// <summary>
	/// Returns the logical line of the nearest plain row below the line's row, or lineAfterView
	/// when the rest of the view has none.
	/// </summary>
	public int GetNextLine(int line) {
		int row = this.FindRow(line);
		while (++row < this.VisibleRows) {
			if (this.visualLines[row].VirtualLine == null) {
				return this.visualLines[row].LogicalLine;
			}
		}
		return this.lineAfterView;
	}

	private int MapVirtualToLogical(int virtualLine, out int partialCount, out int previousLine) {
		int line = 0;
		int position = 0;
		int previous = 0;
		while (true) {
			if (position == virtualLine) {
				partialCount = -1;
				previousLine = previous;
				return line;
			}
			if (position > virtualLine) {
				partialCount = position - virtualLine;
				previousLine = previous;
				return previous;
			}
			previous = line;
			int next = this.lineMap.FindNextVirtualLine(line);
			if (next == -1) {
				next = this.buffer.LineCount;
			}
			int plainLines = next - line;
			if (plainLines > 0) {
				int step = Math.Min(plainLines, virtualLine - position);
				line += step;
				position += step;
				previous = line - 1;
			} else {
				line += this.lineMap.GetVirtualHeight(line);
				position += this.lineMap.GetLogicalSpan(line);
				line++;
				position++;
			}
		}
	}

	/// <summary>
	/// Same walk as MapVirtualToLogical in the other direction, stopping once the logical line is
	/// reached; with no line maps it returns the line itself.
	/// </summary>
	private int LogicalToVirtual(int logicalLine) {
		int line = 0;
		int position = 0;
		while (true) {
			if (line >= logicalLine) {
				return position;
			}
			int next = this.lineMap.FindNextVirtualLine(line);
			if (next == -1) {
				next = this.buffer.LineCount;
			}
			int plainLines = next - line;
			if (plainLines > 0) {
				int step = Math.Min(plainLines, logicalLine - line);
				line += step;
				position += step;
			} else {
				line += this.lineMap.GetVirtualHeight(line);
				position += this.lineMap.GetLogicalSpan(line);
				line++;
				position++;
			}
		}
	}

	internal void RebuildVisualLines() {
		// The array is reallocated only when the number of visible rows changes.
		if (this.visualLines == null || this.visualLines.Length != this.VisibleRows) {
			this.visualLines = new VisualLine[this.VisibleRows];
		}
		int top = this.ScrollLine;
		// Without a line map rows map one to one onto lines from the top line.
		if (this.lineMap == null) {
			this.firstVisibleLine = top;
			this.lastVisibleLine = top + this.VisibleRows;
			for (int i = 0; i < this.VisibleRows; i++) {
				this.visualLines[i].LogicalLine = top + i;
				this.visualLines[i].VirtualLine = null;
				this.visualLines[i].Decorator = null;
			}
			this.lineBeforeView = top == 0 ? top : top - 1;
			this.lineAfterView = top + this.VisibleRows;
			return;
		}
		int partialCount;
		int line = this.MapVirtualToLogical(top, out partialCount, out this.lineBeforeView);
		int row = 0;
		List<IVirtualLineRenderer> virtualLines = new List<IVirtualLineRenderer>();
		// When the top position falls inside a line's virtual rows, the last partialCount of them
		// fill the first rows and the view continues after that line.
		if (partialCount != -1) {
			this.lineMap.CollectVirtualLines(line, virtualLines);
			for (int i = virtualLines.Count - partialCount; i < virtualLines.Count; i++) {
				this.visualLines[row].LogicalLine = line;
				this.visualLines[row].VirtualLine = virtualLines[i];
				this.visualLines[row].Decorator = null;
				row++;
			}
			line += 1 + this.lineMap.GetVirtualHeight(line);
		}
		this.firstVisibleLine = line;
		virtualLines.Clear();
		int lastLine = line;
		// Each plain line fills a row with its decorator, followed by its virtual rows while space
		// remains; the walk then skips the line's virtual height. Rows past the document's last
		// line get -1.
		while (row < this.VisibleRows) {
			this.visualLines[row].VirtualLine = null;
			this.visualLines[row].LogicalLine = line;
			this.visualLines[row].Decorator = this.lineMap.GetDecorator(line);
			this.lineMap.CollectVirtualLines(line, virtualLines);
			if (virtualLines.Count > 0) {
				for (int i = 0; i < virtualLines.Count; i++) {
					if (++row >= this.VisibleRows) {
						break;
					}
					this.visualLines[row].VirtualLine = virtualLines[i];
					this.visualLines[row].LogicalLine = line;
					this.visualLines[row].Decorator = null;
				}
				virtualLines.Clear();
			}
			lastLine = line;
			line += 1 + this.lineMap.GetVirtualHeight(line);
			row++;
			if (line >= this.buffer.LineCount) {
				for (; row < this.VisibleRows; row++) {
					this.visualLines[row].VirtualLine = null;
					this.visualLines[row].LogicalLine = -1;
					this.visualLines[row].Decorator = null;
				}
			}
		}
		this.lineAfterView = line;
		this.lastVisibleLine = lastLine;
	}

	public event SelectionChangedHandler SelectionChanged;

	/// <summary>
	/// The update source is passed to overrides but not to event handlers.
	/// </summary>
	protected virtual void RaiseSelectionChanged(TextDocument.TextPosition previousCaret, TextDocument.TextPosition caret, bool selectionActive, SelectionUpdateSource source) {
		if (this.SelectionChanged != null) {
			this.SelectionChanged(this, previousCaret, caret, selectionActive);
		}
	}

	public event ShiftStateChangedHandler ShiftStateChanged;

	protected virtual void RaiseShiftStateChanged(bool shift) {
		if (this.ShiftStateChanged != null) {
			this.ShiftStateChanged(this, shift);
		}
	}

	/// <summary>
	/// Takes the smaller of the larger vertical gap and the smaller horizontal gap and grows inner
	/// by that amount times numerator / denominator on every side. Gaps of 50 and 100 vertically
	/// and 20 and 300 horizontally give 20; at 5 / 10 inner grows by 10 on each side.
	/// </summary>
	private Rectangle ScaleRectangle(Rectangle inner, Rectangle outer, int numerator, int denominator) {
		int vertical = Math.Max(inner.Top - outer.Top, outer.Bottom - inner.Bottom);
		int horizontal = Math.Min(inner.Left - outer.Left, outer.Right - inner.Right);
		horizontal = vertical = Math.Min(horizontal, vertical);
		horizontal = horizontal * numerator / denominator;
		vertical = vertical * numerator / denominator;
		return new Rectangle(inner.Left - horizontal, inner.Top - vertical, inner.Width + 2 * horizontal, inner.Height + 2 * vertical);
	}

	/// <summary>
	/// Draws the word frame and up to three rings at steps flashStep, -2 and -4 that fall within
	/// 0..10. At flashStep 16 none show; at 10 rings for steps 10, 8 and 6 appear, contracting as
	/// the count drops.
	/// </summary>
	private void DrawFlash(Graphics graphics) {
		graphics.DrawRectangle(Pens.Black, this.flashRectangle);
		for (int i = 0; i < 3; i++) {
			int step = this.flashStep - i * 2;
			if (step >= 0 && step <= FlashSteps) {
				graphics.DrawRectangle(this.FlashPen, this.ScaleRectangle(this.flashRectangle, this.ClientRectangle, step, FlashSteps));
			}
		}
	}

	/// <summary>
	/// Sixteen ticks make up the duration, so 800 ms gives 50 ms ticks. The control is captured
	/// into a bitmap first. The frame runs from the caret, or column 0 when it is off-screen, to
	/// the end of its word, or to the line end when the word move leaves the line.
	/// </summary>
	public void StartFlash(int duration) {
		this.flashTimer.Interval = (int)Math.Ceiling(duration / 16d);
		this.flashStep = 16;
		this.flashTimer.Enabled = true;
		Bitmap snapshot = new Bitmap(this.Width, this.Height);
		this.DrawToBitmap(snapshot, this.ClientRectangle);
		this.flashSnapshot = snapshot;
		int column;
		if (!this.IsPositionVisible(this.CaretPosition, out column)) {
			column = 0;
		}
		Point origin = Point.Round(this.PositionToPoint(column, this.CaretPosition.Line));
		TextDocument.TextPosition wordEnd = this.ComputeCaretMove(CaretMove.WordRight, false);
		if (wordEnd.Line == this.CaretPosition.Line) {
			column = this.buffer.GetColumn(wordEnd.Line, wordEnd.Column, this.TabSize);
		} else {
			column = this.buffer.GetColumn(wordEnd.Line, int.MaxValue, this.TabSize);
		}
		int right = (int)this.ColumnToX(column);
		this.flashRectangle = new Rectangle(origin.X, origin.Y, right - origin.X, (int)this.cellSize.Height);
	}

	/// <summary>
	/// The last tick stops the timer and drops the snapshot so normal painting resumes.
	/// </summary>
	private void OnFlashTick(object sender, EventArgs e) {
		if (--this.flashStep == 0) {
			this.flashTimer.Enabled = false;
			this.flashSnapshot = null;
		}
		this.Redraw();
	}

	public void CenterCaret() {
		this.ScrollToPosition(this.CaretPosition, true);
	}

	public Rectangle CompositionRectangle {
		get {
			return this.compositionRectangle;
		}
		set {
			this.compositionRectangle = value;
		}
	}

	Control IHostControl.Control {
		get {
			return this;
		}
	}

	/// <summary>
	/// Drops any selection, then moves the caret to the start or end of the last line and scrolls
	/// to it.
	/// </summary>
	public void MoveToDocumentEnd(bool atLineStart) {
		TextDocument.TextPosition position = default(TextDocument.TextPosition);
		position.Line = this.buffer.LineCount - 1;
		if (atLineStart) {
			position.Column = 0;
		} else {
			position.Column = this.buffer.GetLine(position.Line).Length;
		}
		if (this.SelectionActive) {
			this.SetSelection(false, default(TextDocument.TextPosition));
		}
		this.MoveCaret(position, SelectionOrigin.None);
		this.EnsureVisible(position);
	}

	public bool IsLastLineVisible {
		get {
			// True when the view from the top line reaches the last line, counting lines, not
			// virtual rows.
			return this.TopLine + this.VisibleRows >= this.LineCount;
		}
	}

	public bool ShowVerticalScrollBar {
		get {
			return this.verticalScroll.Visible;
		}
		set {
			if (this.verticalScroll.Visible != value) {
				this.verticalScroll.Visible = value;
			}
		}
	}

	public bool ShowHorizontalScrollBar {
		get {
			return this.horizontalScroll.Visible;
		}
		set {
			if (this.horizontalScroll.Visible != value) {
				this.horizontalScroll.Visible = value;
			}
		}
	}

	/// <summary>
	/// Replaces the buffer and lays everything out for it.
	/// </summary>
	public virtual void SetDocument(TextBuffer document) {
		this.buffer = document;
		this.ResetLayout();
	}

	public void SetDragCursor(TextDocument.TextPosition position) {
		this.editCursor = position;
	}

	/// <summary>
	/// The caret is placed again for the new cell size, and a visible caret is hidden and shown so
	/// it takes the new size.
	/// </summary>
	protected override void OnFontChanged(EventArgs e) {
		base.OnFontChanged(e);
		this.RecalculateLayout();
		this.UpdateCaret();
		if (this.caret != null && this.caret.IsVisible) {
			this.caret.Hide();
			if (!this.caretSuspended) {
				this.caret.Show();
			}
		}
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		base.OnMouseUp(e);
		this.handledButton = MouseButtons.None;
	}

	/// <summary>
	/// Setting it hides or shows the caret at once; UpdateCaret keeps a suspended caret hidden.
	/// </summary>
	public bool CaretSuspended {
		get {
			return this.caretSuspended;
		}
		set {
			this.caretSuspended = value;
			if (value) {
				this.caret.Hide();
				return;
			}
			this.caret.Show();
		}
	}

	/// <summary>
	/// Without a selection both boundaries are the caret. Otherwise false gives the earlier end and
	/// true the later one.
	/// </summary>
	public TextDocument.TextPosition GetSelectionBoundary(bool end) {
		if (!this.SelectionActive) {
			return this.CaretPosition;
		}
		bool cursorAfterAnchor = this.SelectionCursor > this.SelectionAnchor;
		if (end) {
			cursorAfterAnchor = !cursorAfterAnchor;
		}
		if (!cursorAfterAnchor) {
			return this.SelectionCursor;
		}
		return this.SelectionAnchor;
	}

	/// <summary>
	/// Searches line by line from start in the given direction; the start column applies only to
	/// the first line, later lines are searched whole. Empty text or an empty buffer gives (-1,
	/// -1).
	/// </summary>
	public TextDocument.TextPosition FindText(TextDocument.TextPosition start, string text, bool backwards, bool ignoreCase, bool wrap, SearchOption2 option = SearchOption2.None) {
		if (this.buffer == null || this.buffer.LineCount == 0 || string.IsNullOrEmpty(text)) {
			return new TextDocument.TextPosition(-1, -1);
		}
		int direction = backwards ? -1 : 1;
		int column = start.Column;
		StringComparison comparison = ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
		for (int pass = 0; pass < 2; pass++) {
			int line = start.Line;
			while (line >= 0 && line < this.buffer.LineCount) {
				string lineText = this.buffer.GetLine(line);
				if (lineText != null) {
					int found;
					if (backwards) {
						// Backwards search looks for a match that starts at or before the column.
						int from = column == -1 ? lineText.Length : column;
						found = lineText.LastIndexOf(text, from, from + 1, comparison);
					} else {
						int from = column == -1 ? 0 : column;
						found = lineText.IndexOf(text, from, comparison);
					}
					if (found != -1) {
						TextDocument.TextPosition match = default(TextDocument.TextPosition);
						match.Column = found;
						match.Line = line;
						// With an option set the match is selected: outside edit mode the caret
						// goes to the match start and the anchor to its end; in edit mode the drag
						// cursor takes the start.
						if (option != SearchOption2.None) {
							TextDocument.TextPosition matchEnd = default(TextDocument.TextPosition);
							matchEnd.Line = line;
							matchEnd.Column = found + text.Length;
							if (this.IsEditMode) {
								this.SetDragCursor(match);
								this.ApplySelection(true, matchEnd, SelectionUpdateSource.Search);
								this.EnsureVisible(match);
							} else {
								this.SetCaretPosition(match, SelectionUpdateSource.Search, SelectionOrigin.None);
								this.ApplySelection(true, matchEnd, SelectionUpdateSource.Search);
							}
							// The view goes to column 0 when the match ends within the first
							// screen. Otherwise it goes to the line end when the match lies in the
							// last screen of a long line, or centres a short match: with 80
							// columns, a 10-character match at 200 on a 400-character line gives
							// (200 + 210) / 2 - 40 = 165. A longer match starts the view at it.
							int matchEndColumn = found + text.Length;
							if (matchEndColumn <= this.VisibleColumns) {
								this.HorizontalOffset = 0;
							} else if (lineText.Length - found < this.VisibleColumns && lineText.Length > this.VisibleColumns) {
								this.HorizontalOffset = lineText.Length - this.VisibleColumns;
							} else if (text.Length < this.VisibleColumns) {
								int middle = (found + matchEndColumn) / 2;
								this.HorizontalOffset = middle - this.VisibleColumns / 2;
							} else {
								this.HorizontalOffset = found;
							}
						}
						return match;
					}
					column = -1;
				}
				line += direction;
			}
			// With wrap a second pass starts from the last line going backwards or the first going
			// forwards; without it the search stops after the first pass.
			if (!(pass == 0 & wrap)) {
				break;
			}
			start.Line = backwards ? this.buffer.LineCount - 1 : 0;
			column = -1;
		}
		// ExtendToEnd on a failed search drops the selection; outside edit mode it also moves the
		// caret to the start of the last line.
		if (option == SearchOption2.ExtendToEnd) {
			if (this.IsEditMode) {
				this.SetSelection(false, TextDocument.TextPosition.Invalid);
			} else {
				TextDocument.TextPosition documentEnd = default(TextDocument.TextPosition);
				documentEnd.Column = 0;
				documentEnd.Line = this.buffer.LineCount - 1;
				this.SetCaretPosition(documentEnd, SelectionUpdateSource.Search, SelectionOrigin.None);
				this.ApplySelection(false, this.CaretPosition, SelectionUpdateSource.Search);
			}
		}
		return new TextDocument.TextPosition(-1, -1);
	}

	public TextDocument.TextPosition LocateLine(int index) {
		return this.Document.GetPositionAt(index);
	}

	public int FirstVisibleLine {
		get {
			return this.firstVisibleLine;
		}
	}

	public int VisibleRowCount {
		get {
			return this.VisibleRows;
		}
	}

	/// <summary>
	/// components owns the flash timer, so disposing it stops the timer too.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing && this.components != null) {
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Creates the flash timer and wires its tick, and sets the default monospaced font, colours,
	/// margin and size.
	/// </summary>
	private void InitializeComponent() {
		this.components = new Container();
		this.flashTimer = new Timer(this.components);
		this.SuspendLayout();
		this.flashTimer.Interval = 1;
		this.flashTimer.Tick += new EventHandler(this.OnFlashTick);
		this.AutoScaleDimensions = new SizeF(10f, 18f);
		this.AutoScroll = true;
		this.BackColor = SystemColors.Window;
		Font = new Font("Courier New", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)204);
		this.Margin = new Padding(5, 4, 5, 4);
		this.Name = "ReadonlyTextBrowser";
		this.Size = new Size(673, 492);
		this.ResumeLayout(false);
	}

	/// <summary>
	/// Adapts a WinForms ScrollBar to IProgressGauge. Limits maps Start, End and Line onto Minimum,
	/// Maximum and LargeChange, and ValueChanged is raised with the adapter as sender so
	/// OnScrollValueChanged can tell which gauge moved.
	/// </summary>
	private class ScrollBarAdapter : IProgressGauge, IDisposable {
		private readonly ScrollBar scrollBar;

		public ScrollBarAdapter(ScrollBar scrollBar) {
			this.scrollBar = scrollBar;
			scrollBar.Cursor = Cursors.Arrow;
			scrollBar.ValueChanged += new EventHandler(this.OnScrollBarValueChanged);
		}

		public int Maximum {
			get {
				return this.scrollBar.Maximum;
			}
		}

		public int Value {
			get {
				return this.scrollBar.Value;
			}
			set {
				this.scrollBar.Value = value;
			}
		}

		public bool Visible {
			get {
				return this.scrollBar.Visible;
			}
			set {
				this.scrollBar.Visible = value;
			}
		}

		public global::TextSpan Limits {
			get {
				return new global::TextSpan { Start = this.scrollBar.Minimum, End = this.scrollBar.Maximum, Line = this.scrollBar.LargeChange };
			}
			set {
				this.scrollBar.Minimum = value.Start;
				this.scrollBar.Maximum = value.End;
				this.scrollBar.LargeChange = value.Line;
			}
		}

		public int Width {
			get {
				return this.scrollBar.Width;
			}
		}

		public int Height {
			get {
				return this.scrollBar.Height;
			}
		}

		public event EventHandler ValueChanged;

		public void Dispose() {
			this.scrollBar.Dispose();
		}

		/// <summary>
		/// Docks the scroll bar and adds it to the owner's child controls.
		/// </summary>
		public void Register(ReadonlyTextBrowser owner, DockStyle dock) {
			this.scrollBar.Dock = dock;
			owner.Controls.Add(this.scrollBar);
		}

		private void OnScrollBarValueChanged(object sender, EventArgs e) {
			if (this.ValueChanged != null) {
				this.ValueChanged(this, e);
			}
		}
	}

	/// <summary>
	/// Inclusive range: (3, 5) has length 3, and any span whose end is below its start has length
	/// 0.
	/// </summary>
	public class TextSpan {
		public readonly int Start;
		public readonly int End;

		public TextSpan(int start, int end) {
			this.Start = start;
			this.End = end;
		}

		public int Length {
			get {
				if (this.End < this.Start) {
					return 0;
				}
				return this.End - this.Start + 1;
			}
		}
	}

	/// <summary>
	/// One margin and its pixel span from the left edge; RecalculateLayout sets StartX and EndX.
	/// </summary>
	private class MarginSegment {
		public ILineNumberPainter Margin;
		public int StartX;
		public int EndX;

		public MarginSegment(ILineNumberPainter margin) {
			this.Margin = margin;
		}
	}

	/// <summary>
	/// A clickable area: the cursor shown while hovering and the action run on a left press.
	/// </summary>
	protected class LinkTarget {
		public Cursor HoverCursor;
		public Action Click;
	}

	/// <summary>
	/// Colors for character indexes from Start up to but not including End; a null Foreground falls
	/// back to the default brush.
	/// </summary>
	public struct ColorRun {
		public int Start;
		public int End;
		public Brush Foreground;
		public Brush Background;
		public bool Underline;

		public ColorRun(int start, int end, Brush foreground) {
			this.Start = start;
			this.End = end;
			this.Foreground = foreground;
			this.Underline = false;
			this.Background = null;
		}
	}

	/// <summary>
	/// Collects consecutive characters of one row that share brush, background and format, and
	/// draws them in one DrawString call. A gap in index, another row or a style change draws the
	/// pending text first. The background covers one cell per character: 5 characters in 8 pixel
	/// cells fill 40 pixels.
	/// </summary>
	private class DrawBuffer {
		private float x;
		private float y;
		private int nextIndex;
		private string text;
		private Font font;
		private Brush brush;
		private Brush background;
		private StringFormat format;
		private SizeF cellSize;

		private void FlushPending(Graphics graphics) {
			if (this.text != null) {
				if (this.background != null) {
					graphics.FillRectangle(this.background, this.x, this.y, this.text.Length * this.cellSize.Width, this.cellSize.Height);
				}
				graphics.DrawString(this.text, this.font, this.brush, this.x, this.y, this.format);
			}
			this.text = null;
		}

		public void Append(Graphics graphics, Font font, string text, float x, float y, int index, Brush brush, Brush background, StringFormat format, SizeF cellSize) {
			if (this.nextIndex != index || this.y != y || this.brush != brush || this.format != format || this.background != background) {
				this.FlushPending(graphics);
			}
			if (this.text == null) {
				this.text = text;
				this.x = x;
			} else {
				this.text += text;
			}
			this.cellSize = cellSize;
			this.nextIndex = index + 1;
			this.y = y;
			this.brush = brush;
			this.font = font;
			this.format = format;
			this.background = background;
		}

		public void Flush(Graphics graphics) {
			this.FlushPending(graphics);
		}
	}

	/// <summary>
	/// A highlighted range with its palette; the ends may be given in either order.
	/// </summary>
	public class HighlightMarker {
		public TextDocument.TextPosition StartPosition;
		public TextDocument.TextPosition EndPosition;
		public HighlightPalette Style;

		public HighlightMarker(TextDocument.TextPosition start, TextDocument.TextPosition end, HighlightPalette style) {
			this.StartPosition = start;
			this.EndPosition = end;
			this.Style = style;
		}
	}

	/// <summary>
	/// A row on screen. LogicalLine is -1 past the document; a non-null VirtualLine means the row
	/// is drawn by that renderer under LogicalLine.
	/// </summary>
	internal struct VisualLine {
		public int LogicalLine;
		public IVirtualLineRenderer VirtualLine;
		public ILineDecorator Decorator;

		public override string ToString() {
			if (this.VirtualLine == null) {
				return string.Format("Line {0}", this.LogicalLine);
			}
			return string.Format("Virtual line {0} after line {1}", this.VirtualLine, this.LogicalLine);
		}
	}

	/// <summary>
	/// Combines several maps: counts and heights are summed, the next virtual line is the nearest
	/// one any map reports, and the decorator is the first non-null one in list order.
	/// </summary>
	private class CompositeLineMap : ILineMap {
		private List<ILineMap> maps;

		public CompositeLineMap(List<ILineMap> maps) {
			this.maps = maps;
		}

		public int GetTotalVirtualLines() {
			int total = 0;
			for (int i = 0; i < this.maps.Count; i++) {
				total += this.maps[i].GetTotalVirtualLines();
			}
			return total;
		}

		public int GetCollapsedLines() {
			int total = 0;
			for (int i = 0; i < this.maps.Count; i++) {
				total += this.maps[i].GetCollapsedLines();
			}
			return total;
		}

		public int FindNextVirtualLine(int line) {
			// An empty list yields int.MaxValue instead of -1; callers then treat the rest of the
			// document as plain lines.
			int nearest = int.MaxValue;
			for (int i = 0; i < this.maps.Count; i++) {
				int next = this.maps[i].FindNextVirtualLine(line);
				if (next < nearest) {
					nearest = next;
				}
			}
			return nearest;
		}

		public int GetLogicalSpan(int line) {
			int total = 0;
			for (int i = 0; i < this.maps.Count; i++) {
				total += this.maps[i].GetLogicalSpan(line);
			}
			return total;
		}

		public void CollectVirtualLines(int line, List<IVirtualLineRenderer> result) {
			for (int i = 0; i < this.maps.Count; i++) {
				this.maps[i].CollectVirtualLines(line, result);
			}
		}

		public int GetVirtualHeight(int line) {
			int total = 0;
			for (int i = 0; i < this.maps.Count; i++) {
				total += this.maps[i].GetVirtualHeight(line);
			}
			return total;
		}

		public ILineDecorator GetDecorator(int line) {
			for (int i = 0; i < this.maps.Count; i++) {
				ILineDecorator decorator = this.maps[i].GetDecorator(line);
				if (decorator != null) {
					return decorator;
				}
			}
			return null;
		}

		/// <summary>
		/// Every map is asked, without stopping at the first change, so each one refreshes for the
		/// position.
		/// </summary>
		public bool RefreshRange(int line, int column) {
			bool changed = false;
			foreach (ILineMap map in this.maps) {
				if (map.RefreshRange(line, column)) {
					changed = true;
				}
			}
			return changed;
		}
	}

	/// <summary>
	/// Which side the caret came from; Left arrow passes FromLeft and Right arrow FromRight.
	/// </summary>
	public enum SelectionOrigin {
		FromRight = 0,
		FromLeft = 1,
		None = 2,
	}

	public delegate void ShiftStateChangedHandler(ReadonlyTextBrowser sender, bool shift);

	public enum LineAnchor {
		Default = 0,
		Fixed = 1,
		Stretch = 2,
	}

	public interface ILineMap {
		int GetTotalVirtualLines();
		int GetCollapsedLines();
		int FindNextVirtualLine(int line);
		int GetLogicalSpan(int line);
		void CollectVirtualLines(int line, List<IVirtualLineRenderer> result);
		int GetVirtualHeight(int line);
		ILineDecorator GetDecorator(int line);
		bool RefreshRange(int line, int column);
	}

	public interface IVirtualLineRenderer {
		void Render(Graphics graphics, ReadonlyTextBrowser owner, int row, int leftColumn, int line, Rectangle bounds, SizeF cellSize);
	}

	protected enum CaretMove {
		Left = 0,
		Right = 1,
		Up = 2,
		Down = 3,
		WordLeft = 4,
		WordRight = 5,
		LineStart = 6,
		LineEnd = 7,
		PageUp = 8,
		PageDown = 9,
	}

	/// <summary>
	/// Tells overrides of RaiseSelectionChanged whether the change came from FindText.
	/// </summary>
	public enum SelectionUpdateSource {
		Search = 0,
		Programmatic = 1,
	}

	public delegate void SelectionChangedHandler(ReadonlyTextBrowser sender, TextDocument.TextPosition previousCaret, TextDocument.TextPosition caret, bool selectionActive);

	public enum SearchOption2 {
		None = 0,
		ExtendToEnd = 1,
		SearchAll = 2,
	}

	/// <summary>
	/// The measured cell size with the font, format and control width it belongs to.
	/// </summary>
	private struct TextMetricsCache {
		public SizeF TextSize;
		public Font Font;
		public int Width;
		public StringFormat Format;
	}

	public interface ILineDecorator {
		string DecorateText(string text, out CharacterRange range, out Brush brush);
		void DrawDecoration(Graphics graphics, SizeF cellSize, Rectangle bounds, CharacterRange range);
		TextDocument.TextPosition AdjustPosition(string text, TextDocument.TextPosition position);
	}
}
