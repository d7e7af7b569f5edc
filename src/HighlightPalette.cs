/*
 * Supplies the drawing resources for highlights and draws the line-number gutter. HighlightPalette
 * bundles an outline pen, a fill brush and a text brush, which default to the system highlight
 * colors when it is built without arguments. LineNumberRenderer paints each visible row's 1-based
 * logical line number, right-aligned against the gutter edge, and measures a gutter wide enough
 * for at least five digits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class HighlightPalette
{
  public Pen Outline;
  /// <summary>
  /// These defaults apply only to the parameterless constructor; the three-argument constructor
  /// overwrites all three fields, nulls included. Outline stays null unless it is given.
  /// </summary>
  public Brush HighlightBrush = new SolidBrush(SystemColors.Highlight);
  public Brush TextBrush = new SolidBrush(SystemColors.HighlightText);

  public HighlightPalette(Brush highlightBrush, Pen outline, Brush textBrush)
  {
    HighlightBrush = highlightBrush;
    Outline = outline;
    TextBrush = textBrush;
  }
  public HighlightPalette() { }
}

class LineNumberRenderer : ILineNumberPainter
{
  const int LineNumbersMargin = 5;

  ReadonlyTextBrowser TerminalControl;
  StringFormat StringFormat = new StringFormat();
  public LineNumberRenderer(ReadonlyTextBrowser terminal)
  {
    TerminalControl = terminal;
    // Far alignment makes the drawing x coordinate the right edge of the number, so numbers of
    // different lengths line up on the right.
    StringFormat.Alignment = StringAlignment.Far;
  }

  public void DrawLineNumbers(Graphics G, Rectangle Client, SizeF dim, int lineCount, int firstLine, int rowCount, ReadonlyTextBrowser browser)
  {
    Brush back = TerminalControl.ButtonFaceBrush;
    G.FillRectangle(back, Client);

    float y = Client.Top;

    for (int line = 0; line < rowCount; line++)
    {
      int relative = browser.VisualLines[line].LogicalLine;

      // Rows that have a VirtualLine, or a logical line of -1, get no number, but y still advances
      // so that later rows stay aligned.
      if (browser.VisualLines[line].VirtualLine == null && relative != -1)
      {
        G.DrawString((relative + 1).ToString(),
          browser.Font,
          TerminalControl.SeparatorBrush,
          Client.Right - LineNumbersMargin,
          y,
          StringFormat);
      }

      y += dim.Height;
    }
  }

  public int MeasureWidth(ReadonlyTextBrowser browser, Graphics G, int GreatestLineNumber)
  {
    // Clamping to 99999 keeps the gutter at five-digit width for smaller documents; for example, a
    // 120-line document still measures "99999".
    if (GreatestLineNumber < 99999)
      GreatestLineNumber = 99999;
    return (int)Math.Ceiling(G.MeasureString(GreatestLineNumber.ToString(),
      browser.Font,
      browser.Width,
      StringFormat).Width) + LineNumbersMargin;
  }

  public bool HitTest(Point location, ReadonlyTextBrowser browser, int firstLine, int rowCount, SizeF dim, int row)
  {
    return false;
  }
}
