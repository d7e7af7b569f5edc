/*
 * Keeps incoming bytes as lines of cells, each marked as echoed or received, and draws them as a
 * hex dump with an optional text column. HandleIncomingData decides where a line breaks and
 * appends the cells, then UpdateView sizes the scroll area and invalidates. OnPaint draws only the
 * visible lines, and Hexadecimal renders the same lines as text. GrayOut marks every current line
 * inactive, so later bytes always start a new line. The members at the end forward old names to
 * the main members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using VisualTTY.DeviceTerminal;

/// <summary>
/// Shows raw bytes as a hex dump (with an optional text column). Echoed bytes are painted with the echo brush,
/// contents before GrayOut() with the inactive brush.
/// </summary>
public class HexTerminalControl : UserControl
{
    struct Cell
    {
        public byte Value;
        public bool Echo;
    }

    class Line
    {
        public readonly List<Cell> Cells = new List<Cell>();
        public bool Inactive;
    }

    readonly List<Line> _Lines = new List<Line>();
    readonly MemoryStream _Received = new MemoryStream();
    DateTime _LastData = DateTime.MinValue;
    bool _LastWasEcho, _BreakBeforeNext;

    public HexTerminalControl()
    {
        // UserPaint with double buffering lets OnPaint draw everything, and Selectable allows the
        // Focus() call on mouse down.
        SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        TabStop = true;
        AutoScroll = true;
        Font = new Font(FontFamily.GenericMonospace, 10F);
        BackColor = Color.Black;
        ForeColor = Color.LightGray;
    }

    public Brush LocalDataBrush { get; set; } = Brushes.LightGreen;
    public Brush InactiveColor { get; set; } = Brushes.DarkGray;
    public DeviceTerminalSettings.HexTerminalSettings TerminalSettings { get; set; }

    /// <summary>True while disconnected: new contents do not scroll the view.</summary>
    public bool SuspendAutoScroll { get; set; }

    public bool ShowVerticalScrollbar { set { AutoScroll = value; Invalidate(); } }

    /// <summary>All bytes received (not echoed) since the last ClearLog().</summary>
    public byte[] LastDataReceived => _Received.ToArray();

    /// <summary>
    /// Falls back to 16 bytes per line when there are no settings or the setting is not positive.
    /// </summary>
    int BytesPerLine => TerminalSettings != null && TerminalSettings.MaximumBytesPerLine > 0 ? TerminalSettings.MaximumBytesPerLine : 16;
    bool ShowTextView => TerminalSettings?.ShowTextView ?? true;

    public void HandleIncomingData(byte[] data, int length, bool isLocalEcho)
    {
        var now = DateTime.Now;
        var timeout = TerminalSettings?.TimeoutForAutoBreak ?? 0;
        // TimeoutForAutoBreak is in milliseconds, and 0 turns it off. With BreaksAroundEcho, any
        // switch between echoed and received data also forces a break.
        if ((timeout > 0 && (now - _LastData).TotalMilliseconds >= timeout) ||
            ((TerminalSettings?.BreaksAroundEcho ?? false) && isLocalEcho != _LastWasEcho))
            _BreakBeforeNext = true;
        _LastData = now;
        _LastWasEcho = isLocalEcho;
        // Only received bytes are kept for LastDataReceived, so echoed bytes appear only in the
        // dump.
        if (!isLocalEcho)
            _Received.Write(data, 0, length);

        for (int i = 0; i < length; i++)
        {
            // A new line starts when none exists, when a break is pending, when the last line
            // holds BytesPerLine cells, or when the last line was grayed out.
            if (_Lines.Count == 0 || _BreakBeforeNext || _Lines[_Lines.Count - 1].Cells.Count >= BytesPerLine || _Lines[_Lines.Count - 1].Inactive)
                _Lines.Add(new Line());
            // Cleared after the first byte, so a break applies only once and not to every byte of
            // this chunk.
            _BreakBeforeNext = false;
            _Lines[_Lines.Count - 1].Cells.Add(new Cell { Value = data[i], Echo = isLocalEcho });
        }
        UpdateView();
    }

    public void ClearLog()
    {
        _Lines.Clear();
        // Emptying the stream keeps LastDataReceived in step with the cleared lines.
        _Received.SetLength(0);
        UpdateView();
    }

    public void GrayOut()
    {
        foreach (var line in _Lines)
            line.Inactive = true;
        // Only a repaint is needed: the line count, and therefore the scroll size, does not
        // change.
        Invalidate();
    }

    /// <summary>The dump as text, one line per displayed line.</summary>
    public string Hexadecimal
    {
        get
        {
            var sb = new StringBuilder();
            foreach (var line in _Lines)
            {
                var hex = new StringBuilder();
                var text = new StringBuilder();
                foreach (var c in line.Cells)
                {
                    hex.Append(c.Value.ToString("X2")).Append(' ');
                    text.Append(Printable(c.Value));
                }
                // Padding to BytesPerLine*3 aligns the text column on short lines. With 16 bytes
                // per line, a line holding "41 42 " is padded to 48 characters, then " AB"
                // follows.
                sb.Append(ShowTextView ? hex.ToString().PadRight(BytesPerLine * 3) + " " + text : hex.ToString().TrimEnd()).Append(Environment.NewLine);
            }
            return sb.ToString();
        }
    }

    static char Printable(byte b) => b >= 32 && b < 127 ? (char)b : '.';

    /// <summary>
    /// Measured without padding, so half the width of "00" serves as one character's width.
    /// </summary>
    Size CellSize => TextRenderer.MeasureText("00", Font, new Size(100, 100), TextFormatFlags.NoPadding);

    void UpdateView()
    {
        var cell = CellSize;
        // The width in characters is 3 per byte of hex, 1 per byte of text and 2 extra. With 16
        // bytes that is 66 characters.
        AutoScrollMinSize = new Size((BytesPerLine * 4 + 2) * cell.Width / 2, _Lines.Count * cell.Height);
        // Jumps to the bottom so the newest bytes show, unless SuspendAutoScroll is set.
        if (!SuspendAutoScroll && AutoScroll)
            AutoScrollPosition = new Point(0, AutoScrollMinSize.Height);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var cell = CellSize;
        int charWidth = cell.Width / 2, lineHeight = cell.Height;
        int first = AutoScroll ? -AutoScrollPosition.Y / lineHeight : Math.Max(0, _Lines.Count - ClientSize.Height / lineHeight);
        int x0 = AutoScroll ? AutoScrollPosition.X : 0;
        // Only this brush is created here and disposed. The echo and inactive brushes come from
        // the properties.
        using (var foreBrush = new SolidBrush(ForeColor))
        {
            for (int l = first; l < _Lines.Count && (l - first) * lineHeight < ClientSize.Height; l++)
            {
                int y = (l - first) * lineHeight;
                var line = _Lines[l];
                for (int i = 0; i < line.Cells.Count; i++)
                {
                    var c = line.Cells[i];
                    // Inactive lines ignore the echo flag, and echo takes precedence over the
                    // foreground colour.
                    var brush = line.Inactive ? InactiveColor : (c.Echo ? LocalDataBrush : foreBrush);
                    // Hex pairs sit 3 characters apart. The text column starts at BytesPerLine*3+1
                    // characters, which is column 49 with 16 bytes.
                    e.Graphics.DrawString(c.Value.ToString("X2"), Font, brush, x0 + i * 3 * charWidth, y);
                    if (ShowTextView)
                        e.Graphics.DrawString(Printable(c.Value).ToString(), Font, brush, x0 + (BytesPerLine * 3 + 1 + i) * charWidth, y);
                }
            }
        }
    }

    // Names used by DeviceTerminalController
    public void Append(byte[] data, int length, bool isLocalEcho) => HandleIncomingData(data, length, isLocalEcho);
    public Brush EchoColor { get => LocalDataBrush; set => LocalDataBrush = value; }
    public DeviceTerminalSettings.HexTerminalSettings Settings { get => TerminalSettings; set => TerminalSettings = value; }
    public bool InactiveCursor { get => SuspendAutoScroll; set => SuspendAutoScroll = value; }
    public void Clear() => ClearLog();
    public byte[] Data => LastDataReceived;
    public string HexText => Hexadecimal;
}
