using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>A scroll bar of a ReadonlyTextBrowser (its own WinForms one, or a WPF one put in by ReplaceScrollBars).</summary>
public interface IProgressGauge : IDisposable
{
    int Maximum { get; }
    int Value { get; set; }
    bool Visible { get; set; }
    int Width { get; }
    int Height { get; }
    /// <summary>Start = minimum, End = maximum, Line = page size.</summary>
    global::TextSpan Limits { get; set; }
    event EventHandler ValueChanged;
    /// <summary>
    /// Attaches the gauge to the owner on the side given by dock.
    /// </summary>
    void Register(ReadonlyTextBrowser owner, DockStyle dock);
}

/// <summary>A margin left of the text (line numbers, fold markers, timestamps).</summary>
public interface ILineNumberPainter
{
    /// <summary>
    /// firstLine and rowCount describe the visible rows. cellSize is the size of one character
    /// cell.
    /// </summary>
    void DrawLineNumbers(Graphics g, Rectangle bounds, SizeF cellSize, int lineCount, int firstLine, int rowCount, ReadonlyTextBrowser browser);
    int MeasureWidth(ReadonlyTextBrowser browser, Graphics g, int lineCount);
    /// <returns>true if the margin consumed the click</returns>
    bool HitTest(Point point, ReadonlyTextBrowser browser, int firstLine, int rowCount, SizeF cellSize, int row);
}
