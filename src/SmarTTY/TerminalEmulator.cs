/*
 * A terminal control that parses VT100/xterm output from the host into screen changes and encodes
 * keys, pastes and mouse events for the host. Output may arrive on any thread through EnqueueText.
 * It is batched and flushed on the UI thread into WriteText, which prints runs of plain text
 * directly and feeds every other character to a state machine. That machine's state and partial
 * sequence persist between calls, so a sequence split across chunks still parses. Modes set by the
 * host, such as application cursor keys, bracketed paste and mouse reporting, change what the
 * input handlers send through DataSent. Raw received bytes can also be written to a log file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VisualTTY;

/// <summary>
/// The VT100/xterm engine over TerminalEmulatorControl: parses what the host sends and encodes what the user types.
/// </summary>
public class TerminalEmulator : TerminalEmulatorControl
{
	public delegate void DataSentHandler(object sender, byte[] data, SendSource source);
	public delegate void SizeChangedHandler(TerminalEmulator sender, int width, int height);

	public enum SendSource { Keyboard, Paste, Mouse }
	public enum BeepMode { None, Beep, Flash, Wave }
	public enum MouseMode2 { Off, X10, Normal, ButtonMotion, AnyMotion }

	protected const string DefaultTerminalName = "xterm";

	/// <summary>Keys, pastes and mouse reports (UTF-8) for the host</summary>
	public event DataSentHandler DataSent;
	/// <summary>Raised when the cell grid changes (columns, rows)</summary>
	public new event SizeChangedHandler SizeChanged;

	public IUiDispatcher UiDispatcher { get; set; }
	public GlobalSettings Settings { get; set; }
	/// <summary>Unknown control characters and sequences are printed as hex (e.g. &lt;1B&gt;)</summary>
	public bool ShowUnrecognizedAsHex { get; set; }
	/// <summary>When more text than this is pending, only its end is shown (0 = no limit)</summary>
	public int MaxBufferLength { get; set; }
	public BeepMode BellMode { get; set; } = BeepMode.Flash;
	public string WaveFilePath { get; set; }
	/// <summary>What Enter sends; null means CR</summary>
	public string EnterSequence { get; set; }
	/// <summary>
	/// Sent by OnKeyPress in place of the Backspace character.
	/// </summary>
	public string backspaceSequence = "\x7f";
	/// <summary>Tab, arrows and other dialog keys go to the terminal</summary>
	public bool HandleDialogKeys { get; set; }
	public bool CaptureAltF4 { get; set; }
	public int TabWidth { get; set; } = 8;
	public int LineLimit { get; set; }
	public bool SuspendRendering { get; set; }
	public MouseMode2 MouseMode { get; set; }

	/// <summary>
	/// Shared by every instance and created on the first SendKey.
	/// </summary>
	static KeyTranslator keyTranslator;
	/// <summary>
	/// Set by host sequences and read when encoding input. `lineDrawing` follows ESC ( 0.
	/// </summary>
	bool appCursorKeys, appKeypad, sgrMouse, bracketedPaste, lineDrawing;
	/// <summary>
	/// Filled by ESC 7, CSI s and mode 1048, and restored by ESC 8, CSI u and mode 1048 off.
	/// </summary>
	Point savedCursor;
	/// <summary>
	/// Saved by ESC 7 and on entering mode 1049, and restored by ESC 8 and on leaving mode 1049.
	/// </summary>
	TextCell savedStyle;
	/// <summary>
	/// Last reported grid size, so SizeChanged fires only when the column or row count changes.
	/// </summary>
	Size lastGridSize;

	/// <summary>
	/// Charset waits for the one designator character after ESC ( and similar. String swallows DCS,
	/// SOS, PM and APC contents.
	/// </summary>
	enum ParserState { Ground, Escape, Charset, Csi, Osc, String }
	ParserState state;
	/// <summary>
	/// Collects the parameters of the sequence being parsed. BeginEscape clears it.
	/// </summary>
	readonly StringBuilder sequence = new StringBuilder();
	readonly StringBuilder pendingText = new StringBuilder();
	Stream logFile;

	protected virtual bool HasNoPrompt => true;

	protected override bool IsEditable => false;

	protected static string Colorize(string text, int color)
	{
		return "\x1b[3" + color + "m" + text + "\x1b[0m";
	}

	#region Output
	/// <summary>Called on any thread: the text is written on the UI thread, in one batch with what else arrived meanwhile</summary>
	public void EnqueueText(string text)
	{
		bool first;
		lock (pendingText)
		{
			// Only the append that finds the buffer empty posts a flush. Chunks arriving before it
			// runs join the same batch, so three chunks give one WriteText.
			first = pendingText.Length == 0;
			pendingText.Append(text);
		}
		if (first)
			BeginInvoke(new Action(FlushPendingText));
	}

	void FlushPendingText()
	{
		string text;
		lock (pendingText)
		{
			text = pendingText.ToString();
			pendingText.Clear();
		}
		// Only the tail is kept. For example, 10000 pending characters with a limit of 4000 show
		// the last 4000.
		if (MaxBufferLength > 0 && text.Length > MaxBufferLength)
			text = text.Substring(text.Length - MaxBufferLength);
		WriteText(text);
	}

	/// <summary>Parses the host's output and applies it to the screen; the parser state carries over between calls</summary>
	public void WriteText(string text)
	{
		if (string.IsNullOrEmpty(text))
			return;
		BeginUpdate();
		try
		{
			// `run` marks where the current stretch of printable Ground-state characters starts.
			// Printing it in one call avoids a per-character insert.
			int run = -1;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (state == ParserState.Ground && c >= ' ' && c != '\x7f')
				{
					if (run < 0)
						run = i;
					continue;
				}
				// The pending run is printed before the control character so screen order matches
				// input order.
				if (run >= 0)
					Print(text.Substring(run, i - run));
				run = -1;
				Feed(c);
			}
			if (run >= 0)
				Print(text.Substring(run));
		}
		finally
		{
			EndUpdate();
		}
	}

	/// <summary>
	/// These are parallel strings: the character at index k in the source is shown as the character
	/// at index k in the target. For example, 'q' becomes '─' and 'x' becomes '│'.
	/// </summary>
	const string LineDrawingSource = "`afgjklmnopqrstuvwxyz{|}~";
	const string LineDrawingTarget = "◆▒°±┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠£·";

	void Print(string text)
	{
		if (lineDrawing)
			text = new string(text.Select(ch => LineDrawingSource.IndexOf(ch) is int k && k >= 0 ? LineDrawingTarget[k] : ch).ToArray());
		InsertText(text, true);
	}

	void PrintUnrecognized(string text)
	{
		if (ShowUnrecognizedAsHex)
			Print(string.Concat(text.Select(ch => ch < ' ' || ch == '\x7f' ? "<" + ((int)ch).ToString("X2") + ">" : ch.ToString())));
	}

	void Feed(char c)
	{
		// Feed only receives characters that WriteText did not print as plain text.
		switch (state)
		{
			case ParserState.Ground:
				ExecuteControl(c);
				break;
			case ParserState.Escape:
				state = ParserState.Ground;
				Escape(c);
				break;
			case ParserState.Charset:
				state = ParserState.Ground;
				// Only a G0 designation matters: '0' turns line drawing on and any other final,
				// such as 'B', turns it off. Other designators consume one character and are
				// ignored.
				if (sequence.ToString() == "(")
					lineDrawing = c == '0';
				break;
			case ParserState.Csi:
				// Parameter and intermediate bytes 0x20–0x3F are collected, and a final byte
				// 0x40–0x7E dispatches. ESC abandons the sequence and starts a new one. Other
				// control characters act in the middle of the sequence.
				if (c >= 0x20 && c <= 0x3f)
					sequence.Append(c);
				else if (c >= 0x40 && c <= 0x7e)
				{
					state = ParserState.Ground;
					Csi(sequence.ToString(), c);
				}
				else if (c == '\x1b')
					BeginEscape();
				else
					ExecuteControl(c);
				break;
			case ParserState.Osc:
			case ParserState.String:
				// BEL or ESC ends the string. With ESC, the following '\' of ESC \ is then
				// consumed by the '\\' case in Escape.
				if (c == '\a' || c == '\x1b')
				{
					if (state == ParserState.Osc)
						Osc(sequence.ToString());
					state = ParserState.Ground;
					if (c == '\x1b')
						BeginEscape();
				}
				else
					sequence.Append(c);
				break;
		}
	}

	void BeginEscape()
	{
		state = ParserState.Escape;
		sequence.Clear();
	}

	void ExecuteControl(char c)
	{
		switch (c)
		{
			case '\r':
				CursorPosition = new Point(0, CursorPosition.Y);
				break;
			case '\n':
			case '\v':
			case '\f':
				// LF, VT and FF all move down one row without returning to column 0.
				SetCursor(new Point(CursorPosition.X, CursorPosition.Y + 1), true);
				break;
			case '\b':
				MoveCursor(-1, 0);
				break;
			case '\t':
				// The tab-stop value is added to X as a distance, and the result is clamped to the
				// last visible column.
				SetCursor(new Point(Math.Min(CursorPosition.X + tabStops.NextTabStop(CursorPosition.X, TabWidth), VisibleColumns - 1), CursorPosition.Y));
				break;
			case '\a':
				Bell();
				break;
			case '\x1b':
				BeginEscape();
				break;
			// NUL, DEL, SO and SI are dropped. SO and SI do not switch character sets here.
			case '\0':
			case '\x0e':
			case '\x0f':
			case '\x7f':
				break;
			default:
				PrintUnrecognized(c.ToString());
				break;
		}
	}

	void Escape(char c)
	{
		switch (c)
		{
			case '[':
				state = ParserState.Csi;
				break;
			case ']':
				state = ParserState.Osc;
				break;
			case 'P':
			case 'X':
			case '^':
			case '_':
				state = ParserState.String;
				break;
			case '(':
			case ')':
			case '*':
			case '+':
			case '#':
			case '%':
			case ' ':
				sequence.Append(c);
				state = ParserState.Charset;
				break;
			case '7':
				savedCursor = CursorPosition;
				savedStyle = currentStyle;
				break;
			case '8':
				SetCursor(savedCursor);
				currentStyle = savedStyle;
				break;
			case 'D':
				SetCursor(new Point(CursorPosition.X, CursorPosition.Y + 1), true);
				break;
			case 'E':
				SetCursor(new Point(0, CursorPosition.Y + 1), true);
				break;
			case 'M':
				// Reverse index: at the top of the scroll region it inserts a blank line so the
				// content moves down; elsewhere it moves up one row.
				if (CursorPosition.Y == ScrollRegionTop)
					InsertLines(ScrollRegionTop, 1);
				else
					MoveCursor(0, -1);
				break;
			case 'H':
				tabStops.SetTabStop(CursorPosition.X);
				break;
			case '=':
				appKeypad = true;
				break;
			case '>':
				appKeypad = false;
				break;
			case 'c':
				// Full reset: main screen, whole-screen scroll region, input modes and mouse
				// reporting off, then the screen contents.
				ActiveScreenIndex = 0;
				ClearScrollRegion();
				appCursorKeys = appKeypad = sgrMouse = bracketedPaste = lineDrawing = false;
				MouseMode = MouseMode2.Off;
				ResetScreen();
				break;
			case '\\':
				break;
			default:
				PrintUnrecognized("\x1b" + c);
				break;
		}
	}

	void Osc(string text)
	{
		int sep = text.IndexOf(';');
		// Only OSC 0 and OSC 2 are handled, and both set the title. For example, "2;build" sets
		// the title "build".
		if (sep > 0 && (text.Substring(0, sep) == "0" || text.Substring(0, sep) == "2"))
			Title = text.Substring(sep + 1);
	}

	void Csi(string text, char final)
	{
		char prefix = text.Length > 0 && "?>=<".IndexOf(text[0]) >= 0 ? text[0] : '\0';
		string body = prefix == '\0' ? text : text.Substring(1);
		// The range '0'..';' allows digits, ':' and ';'. Any other byte, such as an intermediate,
		// makes the sequence unsupported. DECSTR ("CSI ! p") is dropped silently and the rest are
		// shown as unrecognized.
		if (body.Any(ch => ch < '0' || ch > ';'))
		{
			if (body != "!" || final != 'p')
				PrintUnrecognized("\x1b[" + text + final);
			return;
		}
		// Both ';' and ':' separate fields, so "38:5:196" parses like "38;5;196". An empty or
		// invalid field becomes 0.
		int[] args = body.Length == 0 ? new int[0] : body.Split(';', ':').Select(s => int.TryParse(s, out int v) ? v : 0).ToArray();
		// A missing or zero parameter takes the default. For example, "CSI 0 A" and "CSI A" both
		// move up by 1.
		Func<int, int, int> arg = (i, def) => i < args.Length && args[i] != 0 ? args[i] : def;
		int n = arg(0, 1);
		Point p = CursorPosition;
		// X is clamped in case CursorPosition.X is at or past VisibleColumns.
		int x = Math.Min(p.X, VisibleColumns - 1), y = p.Y;
		// Sequences with a private marker are handled only for h, l, n and c; others are ignored.
		if (prefix != '\0' && "hlnc".IndexOf(final) < 0)
			return;
		switch (final)
		{
			case 'A':
				// The cursor stops at the scroll region's top when it starts at or below it,
				// otherwise at row 0. With top 5, y 7 and n 10, it lands on row 5.
				SetCursor(new Point(x, Math.Max(y - n, y >= ScrollRegionTop ? ScrollRegionTop : 0)));
				break;
			case 'B':
			case 'e':
				SetCursor(new Point(x, Math.Min(y + n, y <= ScrollRegionBottom ? ScrollRegionBottom : VisibleRows - 1)));
				break;
			case 'C':
			case 'a':
				SetCursor(new Point(Math.Min(x + n, VisibleColumns - 1), y));
				break;
			case 'D':
				SetCursor(new Point(Math.Max(x - n, 0), y));
				break;
			case 'E':
				SetCursor(new Point(0, Math.Min(y + n, VisibleRows - 1)));
				break;
			case 'F':
				SetCursor(new Point(0, Math.Max(y - n, 0)));
				break;
			case 'G':
			case '`':
				// The 1-based column becomes 0-based and is clamped. With 80 columns, "CSI 200 G"
				// gives column 79.
				SetCursor(new Point(Math.Min(n, VisibleColumns) - 1, y));
				break;
			case 'd':
				SetCursor(new Point(x, Math.Min(n, VisibleRows) - 1));
				break;
			case 'H':
			case 'f':
				// The parameters are row;column, 1-based. "CSI 3;4 H" puts the cursor at x 3, y 2,
				// and "CSI H" goes home.
				SetCursor(new Point(Math.Min(arg(1, 1), VisibleColumns) - 1, Math.Min(n, VisibleRows) - 1));
				break;
			case 'J':
				EraseInDisplay((EraseMode)arg(0, 0));
				break;
			case 'K':
				EraseInLine((EraseMode)arg(0, 0));
				break;
			case '@':
				InsertCharacters(n);
				break;
			case 'P':
				DeleteCharacters(n);
				break;
			case 'X':
				// Writes up to n spaces from the cursor in the current style, never past the end
				// of the row.
				WriteText(new Point(x, y), new string(' ', Math.Min(n, VisibleColumns - x)), currentStyle, true, false);
				break;
			case 'b':
				RepeatLastCharacter(n);
				break;
			case 'L':
				InsertLines(y, n);
				break;
			case 'M':
				DeleteLines(y, n);
				break;
			case 'S':
				// Scrolling up or down within the region is done by deleting or inserting lines at
				// its top.
				DeleteLines(ScrollRegionTop, n);
				break;
			case 'T':
				InsertLines(ScrollRegionTop, n);
				break;
			case 'r':
				// A bare "CSI r" resets the region. Otherwise the 1-based top;bottom applies, and
				// bottom defaults to the last row.
				if (args.Length == 0)
					ClearScrollRegion();
				else
					SetScrollRegion(n - 1, arg(1, VisibleRows) - 1);
				break;
			case 'm':
				SelectGraphicRendition(args);
				break;
			case 'h':
			case 'l':
				foreach (int mode in args)
					SetMode(prefix == '?', mode, final == 'h');
				break;
			case 'n':
				// Parameter 6 reports the 1-based cursor position, so a cursor at the top-left
				// gives ESC[1;1R. Parameter 5 answers "terminal OK".
				if (arg(0, 0) == 6)
					Send(string.Format("\x1b[{0};{1}R", y + 1, x + 1), SendSource.Keyboard);
				else if (arg(0, 0) == 5)
					Send("\x1b[0n", SendSource.Keyboard);
				break;
			case 'c':
				// Fixed answers for primary and secondary device attributes. The primary one is
				// the VT100 with advanced video reply.
				if (prefix == '\0')
					Send("\x1b[?1;2c", SendSource.Keyboard);
				else if (prefix == '>')
					Send("\x1b[>0;10;1c", SendSource.Keyboard);
				break;
			case 'g':
				if (arg(0, 0) == 0)
					tabStops.ClearTabStop(x);
				else if (arg(0, 0) == 3)
					tabStops.ClearAllTabStops();
				break;
			case 'I':
				for (int i = 0; i < n; i++)
					ExecuteControl('\t');
				break;
			case 'Z':
				// PreviousTabStop is subtracted as a distance. X is reread on each step so n
				// back-tabs chain.
				for (int i = 0; i < n; i++)
					SetCursor(new Point(CursorPosition.X - tabStops.PreviousTabStop(CursorPosition.X), y));
				break;
			case 's':
				savedCursor = CursorPosition;
				break;
			case 'u':
				SetCursor(savedCursor);
				break;
			// Window manipulation requests are ignored.
			case 't':
				break;
			default:
				PrintUnrecognized("\x1b[" + text + final);
				break;
		}
	}

	static byte NearestColor(int r, int g, int b)
	{
		// Each channel is thresholded at 127 into a bit (red 1, green 2, blue 4) and shifted to
		// the 1..8 palette used by SGR 30..37. (255,0,0) gives 2, the same as SGR 31, and
		// (255,255,255) gives 8.
		return (byte)(1 + (r > 127 ? 1 : 0) + (g > 127 ? 2 : 0) + (b > 127 ? 4 : 0));
	}

	void SelectGraphicRendition(int[] args)
	{
		// An empty SGR means reset.
		if (args.Length == 0)
			args = new int[] { 0 };
		for (int i = 0; i < args.Length; i++)
		{
			int a = args[i];
			// In the style, 0 means the default color and 1..8 the eight basic colors.
			if (a == 0)
				currentStyle = default(TextCell);
			else if (a == 1)
				currentStyle.Bold = true;
			else if (a == 22)
				currentStyle.Bold = false;
			else if (a == 7)
				currentStyle.Inverse = true;
			else if (a == 27)
				currentStyle.Inverse = false;
			else if (a >= 30 && a <= 37)
				currentStyle.Foreground = (byte)(a - 29);
			else if (a == 39)
				currentStyle.Foreground = 0;
			else if (a >= 40 && a <= 47)
				currentStyle.Background = (byte)(a - 39);
			else if (a == 49)
				currentStyle.Background = 0;
			else if (a >= 90 && a <= 97)
			{
				currentStyle.Foreground = (byte)(a - 89);
				currentStyle.Bold = true;
			}
			else if (a >= 100 && a <= 107)
				currentStyle.Background = (byte)(a - 99);
			else if ((a == 38 || a == 48) && i + 1 < args.Length)
			{
				byte color;
				bool bright = false;
				// 256-color form. Codes 0–15 map onto the eight colors, with 8–15 adding bold to a
				// foreground. For 16–231 each cube level is scaled by 51: 196 gives (255,0,0), so
				// color 2. Grays below 244 become color 1, the rest color 8.
				if (args[i + 1] == 5 && i + 2 < args.Length)
				{
					int c = args[i + 2];
					i += 2;
					if (c < 16)
					{
						color = (byte)(c % 8 + 1);
						bright = c >= 8;
					}
					else if (c < 232)
						color = NearestColor((c - 16) / 36 * 51, (c - 16) / 6 % 6 * 51, (c - 16) % 6 * 51);
					else
						color = (byte)(c < 244 ? 1 : 8);
				}
				else if (args[i + 1] == 2 && i + 4 < args.Length)
				{
					color = NearestColor(args[i + 2], args[i + 3], args[i + 4]);
					i += 4;
				}
				else
					break;
				if (a == 38)
				{
					currentStyle.Foreground = color;
					currentStyle.Bold |= bright;
				}
				else
					currentStyle.Background = color;
			}
		}
	}

	void SetMode(bool decPrivate, int mode, bool on)
	{
		if (!decPrivate)
		{
			if (mode == 4)
				overwriteMode = on;
			return;
		}
		switch (mode)
		{
			case 1:
				appCursorKeys = on;
				break;
			case 7:
				AutoWrap = on;
				break;
			case 25:
				CaretSuspended = !on;
				break;
			case 1049:
			case 47:
			case 1047:
				// Nothing happens when the requested screen is already active. 1049 also saves and
				// restores the style. 1047 and 1049 clear the alternate screen on entry, while 47
				// does not.
				if (on == (ActiveScreenIndex == 1))
					break;
				if (mode == 1049 && on)
					savedStyle = currentStyle;
				ActiveScreenIndex = on ? 1 : 0;
				if (on && mode != 47)
				{
					Document.Clear();
					ActiveScreen.lines.ClearAll();
					ActiveScreen.ScrollOffset = 0;
					CursorPosition = Point.Empty;
					RecalculateLayout();
				}
				if (mode == 1049 && !on)
					currentStyle = savedStyle;
				break;
			case 1048:
				if (on)
					savedCursor = CursorPosition;
				else
					SetCursor(savedCursor);
				break;
			case 9:
			case 1000:
			case 1002:
			case 1003:
				// 9 is X10, 1000 reports clicks, 1002 adds drags and 1003 adds all motion. Turning
				// any of them off disables reporting.
				MouseMode = !on ? MouseMode2.Off : mode == 9 ? MouseMode2.X10 : mode == 1000 ? MouseMode2.Normal : mode == 1002 ? MouseMode2.ButtonMotion : MouseMode2.AnyMotion;
				break;
			case 1006:
				sgrMouse = on;
				break;
			case 2004:
				bracketedPaste = on;
				break;
		}
	}

	void Bell()
	{
		// Failures such as an unplayable wave file are ignored.
		try
		{
			switch (BellMode)
			{
				case BeepMode.Beep:
					System.Media.SystemSounds.Beep.Play();
					break;
				case BeepMode.Flash:
					StartFlash(200);
					break;
				case BeepMode.Wave:
					new System.Media.SoundPlayer(WaveFilePath).Play();
					break;
			}
		}
		catch
		{
		}
	}

	protected override void OnLayoutChanged()
	{
		base.OnLayoutChanged();
		if (CellGridSize != lastGridSize)
		{
			lastGridSize = CellGridSize;
			SizeChanged?.Invoke(this, lastGridSize.Width, lastGridSize.Height);
		}
	}
	#endregion

	#region Log
	/// <summary>Starts writing the received data to <paramref name="path"/>; null closes the log</summary>
	public void SetLogFile(string path)
	{
		Stream previous = logFile;
		// FileMode.Create truncates an existing file, and FileShare.ReadWrite lets other programs
		// read the log while it is open.
		logFile = path == null ? null : new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
		// The old stream is closed through the same path as queued writes, not at once on this
		// thread.
		if (previous != null)
			RunLogJob(previous.Dispose);
	}

	/// <summary>Appends raw received bytes to the log, on the UiDispatcher's thread when there is one</summary>
	public void WriteLog(byte[] data, int offset, int length)
	{
		// The stream is read once so a concurrent SetLogFile cannot swap it mid-call. The bytes
		// are copied because the write may run later.
		Stream log = logFile;
		if (log == null)
			return;
		byte[] copy = new byte[length];
		Array.Copy(data, offset, copy, 0, length);
		RunLogJob(() =>
		{
			log.Write(copy, 0, copy.Length);
			log.Flush();
		});
	}

	void RunLogJob(System.Threading.ThreadStart job)
	{
		if (UiDispatcher != null)
			UiDispatcher.Enqueue(job);
		else
			job();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			SetLogFile(null);
		base.Dispose(disposing);
	}
	#endregion

	#region Input
	void Send(string text, SendSource source)
	{
		DataSent?.Invoke(this, Encoding.UTF8.GetBytes(text), source);
	}

	protected override bool IsInputKey(Keys keyData)
	{
		// With HandleDialogKeys, every key counts as input, so Tab and arrows reach OnKeyDown
		// instead of moving focus.
		return HandleDialogKeys || base.IsInputKey(keyData);
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Returning true keeps Alt+F4 from closing the window, and it is sent to the host instead.
		if (CaptureAltF4 && keyData == (Keys.Alt | Keys.F4) && HasNoPrompt)
		{
			SendKey(new KeyEventArgs(keyData));
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// When HasNoPrompt is false, keys keep the base control's editing behavior.
		if (e.SuppressKeyPress || !HasNoPrompt)
			return;
		if (e.Shift && e.KeyCode == Keys.Insert)
		{
			PasteFromClipboard();
			e.SuppressKeyPress = true;
		}
		else
			SendKey(e);
	}

	/// <summary>Sends the escape sequence of a non-character key (arrows, F-keys, ...), as xterm does</summary>
	public void SendKey(KeyEventArgs e)
	{
		if (keyTranslator == null)
			keyTranslator = new KeyTranslator();
		// A null sequence means the key has no escape sequence and is left for OnKeyPress.
		string seq = keyTranslator.GetEscapeSequence(e.KeyCode, appKeypad, appCursorKeys, e.Shift);
		if (seq == null)
			return;
		// The translator's sequences are stored in escaped text form, and Regex.Unescape turns
		// them into the actual characters.
		seq = Regex.Unescape(seq);
		int modifiers = (e.Shift ? 1 : 0) + (e.Alt ? 2 : 0) + (e.Control ? 4 : 0);
		// The xterm modifier parameter is 1 plus the mask (Shift 1, Alt 2, Ctrl 4). Ctrl+Up turns
		// ESC[A into ESC[1;5A, and Shift+PageUp turns ESC[5~ into ESC[5;2~.
		if (modifiers != 0 && seq.Length >= 3 && (seq[1] == '[' || char.IsUpper(seq[seq.Length - 1])))
		{
			string middle = seq.Substring(2, seq.Length - 3);
			seq = "\x1b[" + (middle.Length == 0 ? "1" : middle) + ";" + (modifiers + 1) + seq[seq.Length - 1];
		}
		Send(seq, SendSource.Keyboard);
		// SuppressKeyPress stops OnKeyPress from also sending a character for this key.
		e.Handled = e.SuppressKeyPress = true;
	}

	/// <summary>Sends Alt+<paramref name="c"/> as ESC c (the main window catches Alt keys before the control does)</summary>
	public bool SendAltLetter(char c)
	{
		if (!HasNoPrompt)
			return false;
		Send("\x1b" + c, SendSource.Keyboard);
		return true;
	}

	protected override void OnKeyPress(KeyPressEventArgs e)
	{
		if (!HasNoPrompt)
		{
			base.OnKeyPress(e);
			return;
		}
		string text;
		if (e.KeyChar == '\r')
			text = EnterSequence ?? "\r";
		else if (e.KeyChar == '\b')
			text = backspaceSequence;
		else
			text = e.KeyChar.ToString();
		// Alt alone prefixes ESC. Ctrl+Alt, which is how AltGr reports, is sent unchanged.
		if ((ModifierKeys & (Keys.Alt | Keys.Control)) == Keys.Alt)
			text = "\x1b" + text;
		Send(text, SendSource.Keyboard);
		e.Handled = true;
	}

	public override void PasteFromClipboard()
	{
		if (!HasNoPrompt)
		{
			base.PasteFromClipboard();
			return;
		}
		try
		{
			string text = CodeEditor2.IsWindowsPlatform() ? Clipboard2.GetClipboardText(Handle) : Clipboard.GetText();
			if (string.IsNullOrEmpty(text))
				return;
			// Line ends become CR as a typed Enter would send, so "a\r\nb\n" becomes "a\rb\r".
			text = text.Replace("\r\n", "\r").Replace('\n', '\r');
			if (bracketedPaste)
				text = "\x1b[200~" + text.Replace("\x1b", "") + "\x1b[201~";
			Send(text, SendSource.Paste);
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	bool ReportMouse(MouseEventArgs e, int button, bool release, bool motion)
	{
		// Holding Shift bypasses reporting so the base control can select text. False lets the
		// caller fall back to base handling.
		if (MouseMode == MouseMode2.Off || (ModifierKeys & Keys.Shift) != 0)
			return false;
		// Motion the mode does not ask for is dropped but still counts as handled.
		if (motion && !(MouseMode == MouseMode2.AnyMotion || MouseMode == MouseMode2.ButtonMotion && e.Button != MouseButtons.None))
			return true;
		if (release && MouseMode == MouseMode2.X10)
			return true;
		Point p = ToScreenPoint(e.Location);
		// Outside X10, modifiers and motion are added to the button code: Alt 8, Ctrl 16, motion
		// 32.
		if (MouseMode != MouseMode2.X10)
			button += ((ModifierKeys & Keys.Alt) != 0 ? 8 : 0) + ((ModifierKeys & Keys.Control) != 0 ? 16 : 0) + (motion ? 32 : 0);
		if (sgrMouse)
			Send(string.Format("\x1b[<{0};{1};{2}{3}", button, p.X + 1, p.Y + 1, release ? 'm' : 'M'), SendSource.Mouse);
		else
			DataSent?.Invoke(this, new byte[] { 0x1b, (byte)'[', (byte)'M', (byte)(32 + (release ? 3 : button)), (byte)(33 + p.X), (byte)(33 + p.Y) }, SendSource.Mouse);
		return true;
	}

	static int ButtonCode(MouseButtons button)
	{
		// 3 stands for no button, which is what motion without a pressed button reports.
		return button == MouseButtons.Left ? 0 : button == MouseButtons.Middle ? 1 : button == MouseButtons.Right ? 2 : 3;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (!ReportMouse(e, ButtonCode(e.Button), false, false))
			base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		if (!ReportMouse(e, ButtonCode(e.Button), true, false))
			base.OnMouseUp(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// Moves always reach the base control, whether or not they are reported.
		ReportMouse(e, ButtonCode(e.Button), false, true);
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		// Wheel up is reported as button 64 and wheel down as 65.
		if (!ReportMouse(e, e.Delta > 0 ? 64 : 65, false, false))
			base.OnMouseWheel(e);
	}
	#endregion
}
