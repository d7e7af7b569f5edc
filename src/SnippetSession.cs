/*
 * Expands a SnippetTemplate into the editor, then lets the user cycle through its editable parts
 * with Tab and Shift+Tab. The constructor builds the text, replaces the word before the caret with
 * it, and records one TabStop per editable part. It then hooks the editor's RangeChanged,
 * TextChanged and tab events and selects the first stop. A new session disposes the editor's
 * previous one, and Dispose unhooks the events and clears editor.snippetSession. Text edits keep
 * the stops' columns in step, while any range change ends the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

internal class SnippetSession : IDisposable
{
  private CodeEditor2 editor;
  /// <summary>
  /// Set while Advance runs; an EndSession call during that time only sets disposePending, and
  /// Advance disposes the session once it finishes.
  /// </summary>
  private bool updating;
  private bool disposePending;
  private List<TabStop> tabStops = new List<TabStop>();
  /// <summary>
  /// Index of the active tab stop, which stays -1 until the first Advance.
  /// </summary>
  private int currentIndex = -1;
  /// <summary>
  /// Id returned by editor.SetHighlight and passed back on each call, so the same highlight is
  /// moved; it is -1 before the first call.
  /// </summary>
  private int highlightId = -1;
  public HighlightPalette Highlight = new HighlightPalette(Brushes.Transparent, new Pen(Color.FromArgb(150, Color.Blue), 1f), null);

  public SnippetSession(CodeEditor2 editor, TextDocument.TextPosition position, SnippetTemplate template)
  {
    this.editor = editor;
    if (this.editor.snippetSession != null)
      this.editor.snippetSession.Dispose();
    this.editor.snippetSession = this;

    string indent = editor.GetIndentation(position.Line);
    StringBuilder text = new StringBuilder(1024);
    string line = editor.GetLine(position.Line);
    int start = position.Column;
    // Walks left from the caret over word characters and stops on the last non-word character
    // before them, or at -1, so start + 1 is where the typed word begins. For "  for" with the
    // caret at column 5 and a non-word character at column 1, start = 1 and columns 2 to 5 are
    // replaced.
    while (--start >= 0)
    {
      if (ReadonlyTextBrowser.WordCharacters.IndexOf(line[start]) == -1)
        break;
    }
    // KeepIndent makes the replaced range empty, so nothing before the caret is removed and the
    // snippet is inserted at the caret.
    if ((template.Options & SnippetTemplate.SnippetOptions.KeepIndent) != 0)
      start = position.Column - 1;

    int lineNumber = position.Line;
    int column = start + 1;
    int lineIndex = 0;
    foreach (SnippetTemplate.SnippetLine snippetLine in template.Lines)
    {
      // Lines after the first are prefixed with the caret line's indentation plus the line's
      // Indent tabs; columns count characters, so each tab counts as one.
      if (lineIndex++ > 0)
      {
        text.Append(indent);
        text.Append(new string('\t', snippetLine.Indent));
        column = indent.Length + snippetLine.Indent;
      }
      foreach (SnippetTemplate.SnippetPart part in snippetLine.Parts)
      {
        text.Append(part.Text);
        if (part.Editable)
          tabStops.Add(new TabStop(part, lineNumber, column, column + part.Text.Length));
        column += part.Text.Length;
      }
      if (lineIndex != template.Lines.Count)
      {
        text.Append("\r\n");
        lineNumber++;
        column = 0;
      }
    }

    this.editor.ReplaceText(new TextDocument.TextPosition(start + 1, position.Line), position, false, text.ToString());
    // The handlers are attached after the replacement, so the insertion itself never reaches
    // OnTextChanged or OnRangeChanged.
    this.editor.RangeChanged += new UndoableEditor.RangeChangedHandler(OnRangeChanged);
    this.editor.TextChanged += new UndoableEditor.TextChangedHandler(OnTextChanged);
    this.editor.tabHandler += new CodeEditor2.TabPressHandler(OnTabPressed);
    Advance(false);
  }

  private void Advance(bool backwards)
  {
    int previous = currentIndex;
    if (tabStops.Count == 0)
      return;

    // Wraps around in both directions, so Tab past the last stop returns to the first.
    if (!backwards)
    {
      if (++currentIndex >= tabStops.Count)
        currentIndex = 0;
    }
    else
    {
      if (--currentIndex < 0)
        currentIndex = tabStops.Count - 1;
    }

    updating = true;
    TabStop stop = tabStops[currentIndex];
    editor.MoveCaret(stop.Start, ReadonlyTextBrowser.SelectionOrigin.None);
    // A stop is selected until it has been edited (Expanded); Selectable keeps it selected even
    // then, and NoSelect turns selection off in every case.
    bool select = !stop.Expanded || stop.HasPartFlag(SnippetTemplate.SnippetPartFlags.Selectable);
    if (stop.HasPartFlag(SnippetTemplate.SnippetPartFlags.NoSelect))
      select = false;
    editor.SetSelection(select, stop.End);

    // SegmentChanged is raised with false for the stop being left and with true for the one
    // entered, only when the index changed and only for parts that carry a Value.
    if (currentIndex != previous)
    {
      if (previous != -1 && tabStops[previous].Part.Value != null)
        editor.RaiseSegmentChanged(tabStops[previous].Line, tabStops[previous].Start.Column, tabStops[previous].End.Column, tabStops[previous].Part.Value, false);
      if (stop.Part.Value != null)
        editor.RaiseSegmentChanged(stop.Line, stop.Start.Column, stop.End.Column, stop.Part.Value, true);
    }

    highlightId = editor.SetHighlight(highlightId, tabStops[currentIndex].Start, tabStops[currentIndex].End, Highlight);
    updating = false;
    if (disposePending)
      Dispose();
  }

  private void OnTabPressed(ref bool handled)
  {
    Advance((Control.ModifierKeys & Keys.Shift) != 0);
    handled = true;
  }

  private void OnTextChanged(UndoableEditor sender, int line, int column, int oldLength, int newLength)
  {
    foreach (TabStop stop in tabStops)
    {
      // Only edits on a stop's own line adjust that stop.
      if (line != stop.Line)
        continue;

      int delta = newLength - oldLength;
      // An edit that ends at or before the stop shifts it by the length change, while an
      // overlapping edit stretches the stop to cover the edit and marks it Expanded. For a stop
      // [4,8), replacing 1 character at column 6 with 3 gives a delta of 2 and moves End to 10.
      if (column + oldLength <= stop.Start.Column)
      {
        stop.Start.Column += delta;
        stop.End.Column += delta;
      }
      else
      {
        if (column > stop.End.Column)
          continue;
        if (column < stop.Start.Column)
          stop.Start.Column = column;
        if (column + oldLength > stop.End.Column)
          stop.End.Column = column + oldLength;
        stop.End.Column += delta;
        stop.Expanded = true;
      }

      // The highlight follows only the active stop.
      if (stop == tabStops[currentIndex])
        highlightId = editor.SetHighlight(highlightId, stop.Start, stop.End, Highlight);
    }
  }

  private void OnRangeChanged(UndoableEditor sender, TextDocument.TextPosition start, TextDocument.TextPosition end, TextDocument.TextPosition caret)
  {
    Dispose();
  }

  public void EndSession()
  {
    if (updating)
    {
      disposePending = true;
      return;
    }
    Dispose();
  }

  public void Dispose()
  {
    // Removal works with new delegate instances because delegates with the same target and method
    // compare equal.
    editor.RangeChanged -= new UndoableEditor.RangeChangedHandler(OnRangeChanged);
    editor.TextChanged -= new UndoableEditor.TextChangedHandler(OnTextChanged);
    editor.tabHandler -= new CodeEditor2.TabPressHandler(OnTabPressed);
    editor.snippetSession = null;
    editor.RemoveHighlight(highlightId);
  }

  public class TabStop
  {
    public SnippetTemplate.SnippetPart Part;
    public TextDocument.TextPosition Start;
    public TextDocument.TextPosition End;
    public bool Expanded;

    public int Line
    {
      get { return Start.Line; }
    }

    public TabStop(SnippetTemplate.SnippetPart part, int line, int startColumn, int endColumn)
    {
      Part = part;
      Start = new TextDocument.TextPosition(startColumn, line);
      End = new TextDocument.TextPosition(endColumn, line);
    }

    public bool HasPartFlag(SnippetTemplate.SnippetPartFlags flag)
    {
      return Part.HasFlag(flag);
    }
  }
}
