/*
 * Extends UndoableEditor into an editable text control. Key presses become ReplaceText calls on
 * the document, and Ctrl and Shift key combinations are routed to clipboard, undo and redo
 * operations. Clipboard text goes through Clipboard2 with the window handle when
 * CodeEditor2.IsWindowsPlatform() is true, and otherwise through the WinForms Clipboard. Clipboard
 * failures are shown in an error message box instead of being thrown. Typed characters pass
 * through the PreKeyPress event, which may rewrite or suppress the text and move the caret, and
 * CharInserted is raised afterwards.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

[System.Drawing.ToolboxBitmap (typeof(RichTextBox))]
public class CodeEditor : UndoableEditor
{

  #region Class Data
  System.ComponentModel.IContainer components;

  /// <summary>
  /// Passed as copyWhenNoSelection by the Ctrl+C and Ctrl+Insert handler, so when false those keys
  /// copy nothing while no selection is active.
  /// </summary>
  public bool TrailingNewlineOnCopy = true;

  #endregion

  #region Construction and Initialization
  public CodeEditor()
    : base()
  {
    InitializeComponent();
  }

  #endregion

  /// <summary>
  /// Default method for clipboard operations. It is virtual to enable custom "copy whole dump" behaviour.
  /// </summary>
  /// <returns></returns>
  protected virtual string GetTextBetween(TextDocument.TextPosition from, TextDocument.TextPosition to)
  {
    return Document.GetTextBetween(from, to, null);
  }

  #region Clipboard operations
  public void CopyToClipboard()
  {
    try
    {
      // Copies the whole document, from the default position up to column 0 of line LineCount,
      // which is one past the last line index.
      string text = GetTextBetween(default(TextDocument.TextPosition), new TextDocument.TextPosition(0, Document.LineCount));
      if (CodeEditor2.IsWindowsPlatform())
        Clipboard2.SetClipboardText(Handle, text);
      else
        Clipboard.SetText(text);
    }
    catch (Exception ex)
    {
      MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  public void CopySelection(bool copyWhenNoSelection = true)
  {
    try
    {
      string text;
      // With no selection and copyWhenNoSelection set, the caret's whole line is copied with a
      // CRLF appended, so pasting it yields a complete line.
      if (SelectionActive)
      {
        text = GetTextBetween(SelectionAnchor, SelectionCursor);
      }
      else if (copyWhenNoSelection)
      {
        text = Document.GetLine(CaretPosition.Line) + "\r\n";
      }
      else
      {
        return;
      }
      if (CodeEditor2.IsWindowsPlatform())
        Clipboard2.SetClipboardText(Handle, text);
      else
        Clipboard.SetText(text);
    }
    catch (Exception ex)
    {
      MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  public virtual void PasteFromClipboard()
  {
    try
    {
      string text;
      if (CodeEditor2.IsWindowsPlatform())
        text = Clipboard2.GetClipboardText(Handle);
      else
        text = Clipboard.GetText();

      // The flag is true only when no selection is active; with a selection, the pasted text
      // replaces the range between the caret and the anchor.
      ReplaceText(CaretPosition, SelectionAnchor, !SelectionActive, text);
      UpdateMaxScrollLine(-1);
    }
    catch (Exception ex)
    {
      MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  public void CutSelection()
  {
    // The copy runs first so the text is on the clipboard before it is removed; with no selection,
    // the copied text is the caret line.
    CopySelection(true);
    if (!SelectionActive)
    {
      int line = CaretPosition.Line;
      // Without a selection, deletes from the start of the caret line to the start of the next
      // one, which removes the line together with its line break.
      ReplaceText(new TextDocument.TextPosition(0, line), new TextDocument.TextPosition(0, line + 1), false, "");
      return;
    }
    ReplaceText(CaretPosition, SelectionAnchor, !SelectionActive, "");
  }

  #endregion

  /// <summary>
  /// Returns tabs followed by spaces to go from the visual position of (line, column) to
  /// targetColumn, or null when that position is already at or past the target.
  /// </summary>
  public string BuildIndent(int line, int column, int targetColumn)
  {
    int currentColumn = GetVisualColumn(line, column);
    if (currentColumn >= targetColumn)
      return null;
    int spaces = targetColumn % TabSize;
    // spaces is the target's offset within one tab width, and tabs is the rounded-up number of tab
    // widths covering the rest; with TabSize 4, current column 2 and target 10, spaces = 2 and
    // tabs = (10 - 2 - 2 + 3) / 4 = 2.
    int tabs = (targetColumn - spaces - currentColumn + TabSize - 1) / TabSize;
    return new string('\t', tabs) + new string(' ', spaces);
  }

  protected override void OnKeyPress(KeyPressEventArgs e)
  {
    bool shift = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
    // Tab indents the lines (or outdents them with Shift) only when the selection is non-empty or
    // Shift is held; a plain Tab with no selection falls through to the insertion branch below.
    if (e.KeyChar == '\t' && (SelectionActive && SelectionAnchor != CaretPosition || shift))
    {
      int direction = 1;
      if (shift)
        direction = -1;
      IndentLines(direction);
    }
    else if (e.KeyChar == '\b')
    {
      // Backspace deletes the selection, or else the span from the caret to where a left caret
      // move would land.
      if (SelectionActive)
        ReplaceText(SelectionCursor, SelectionAnchor, false, "");
      else
        ReplaceText(CaretPosition, ComputeCaretMove(ReadonlyTextBrowser.CaretMove.Left, false), false, "");
      UpdateMaxScrollLine(CaretPosition.Line);
    }
    else if (e.KeyChar == '\r')
    {
      // Enter reuses the caret line's own line ending, with \n as the fallback, and appends that
      // line's indentation; both are read before ReplaceText splits the line.
      string lineEnding = Document.GetLineEndingText(CaretPosition.Line, "\n");
      ReplaceText(CaretPosition, SelectionAnchor, !SelectionActive, lineEnding + GetIndentation(CaretPosition.Line));
    }
    else if (!char.IsControl(e.KeyChar) || e.KeyChar == '\t')
    {
      // Overwrite mode replaces the character under the caret, but only with no selection and with
      // the caret before the end of the line.
      if (!SelectionActive && OverwriteMode && CaretPosition.Column < Document.GetLine(CaretPosition.Line).Length)
      {
        ReplaceText(CaretPosition, new TextDocument.TextPosition(CaretPosition.Column + 1, CaretPosition.Line), false, new string(e.KeyChar, 1));
      }
      else
      {
        string text = new string(e.KeyChar, 1);
        // (-1, -1) means no caret move is requested; a PreKeyPress handler may set a valid
        // position, or set text to null to suppress the insertion.
        TextDocument.TextPosition newCaret = new TextDocument.TextPosition(-1, -1);
        RaisePreKeyPress(e.KeyChar, ref text, ref newCaret);
        if (text != null)
        {
          if (!SelectionActive)
            ReplaceText(CaretPosition, SelectionAnchor, true, text);
          else
            ReplaceText(SelectionCursor, SelectionAnchor, false, text);
        }
        if (newCaret.IsValid)
          MoveCaret(newCaret, ReadonlyTextBrowser.SelectionOrigin.None);
        // Raised even when a handler suppressed the text, and it reports the caret position after
        // any insertion and move.
        RaiseCharInserted(e.KeyChar, CaretPosition);
      }
      UpdateMaxScrollLine(CaretPosition.Line);
    }
    base.OnKeyPress(e);
  }

  public event PreKeyPressHandler PreKeyPress;

  public event CharInsertedHandler CharInserted;

  protected virtual void RaisePreKeyPress(char c, ref string text, ref TextDocument.TextPosition newCaret)
  {
    if (PreKeyPress != null)
      PreKeyPress(this, c, ref text, ref newCaret);
  }

  protected virtual void RaiseCharInserted(char c, TextDocument.TextPosition position)
  {
    if (CharInserted != null)
      CharInserted(this, c, position);
  }

  protected virtual bool IsEditable
  {
    get { return true; }
  }

  public bool CanEdit
  {
    get { return IsEditable; }
  }

  protected override void OnKeyDown(KeyEventArgs e)
  {
    // All editing shortcuts are skipped when IsEditable is false, but base.OnKeyDown still runs.
    if (IsEditable)
    {
      // Shift+Delete is excluded here because it is the cut shortcut handled below.
      if (e.KeyCode == Keys.Delete && !e.Shift)
      {
        if (SelectionActive)
          ReplaceText(SelectionCursor, SelectionAnchor, false, "");
        else
          ReplaceText(CaretPosition, ComputeCaretMove(ReadonlyTextBrowser.CaretMove.Right, false), false, "");
        UpdateMaxScrollLine(CaretPosition.Line);
      }

      if (e.Control && (e.KeyCode == Keys.Insert || e.KeyCode == Keys.C))
      {
        CopySelection(TrailingNewlineOnCopy);
        e.Handled = true;
      }
      else if (e.Shift && e.KeyCode == Keys.Insert || e.Control && e.KeyCode == Keys.V)
      {
        PasteFromClipboard();
        e.Handled = true;
      }
      else if (e.Shift && e.KeyCode == Keys.Delete || e.Control && e.KeyCode == Keys.X)
      {
        CutSelection();
        e.Handled = true;
      }
      else if (!e.Shift && e.Control && e.KeyCode == Keys.Z)
      {
        Undo();
        e.Handled = true;
      }
      else if (e.Shift && e.Control && e.KeyCode == Keys.Z || e.Control && e.KeyCode == Keys.Y)
      {
        Redo();
        e.Handled = true;
      }
    }
    base.OnKeyDown(e);
  }

  public void InsertText(string text)
  {
    // Inserts at the caret when nothing is selected, and otherwise replaces the range from the
    // caret to the anchor.
    ReplaceText(CaretPosition, SelectionAnchor, !HasSelection, text);
  }

  /// <summary>
  /// Finds the run of WordCharacters around the caret: index is its start column and length its
  /// size. At column 0 it returns null with index -1, even if a word starts there. For the line
  /// "foo bar" with the caret at column 5, the scan goes left to index 4 and right to 7, giving
  /// "bar" with length 3. With no word characters on either side of the caret, it returns an empty
  /// string.
  /// </summary>
  public string GetWordAt(out int index, out int length)
  {
    int wordEnd = -1;
    index = -1;
    length = 0;
    string Line = Document.GetLine(CaretPosition.Line);
    if (CaretPosition.Column == 0) return null;
    index = CaretPosition.Column;
    while (index > 0 && ReadonlyTextBrowser.WordCharacters.IndexOf(Line[index - 1]) != -1) // IndexOf is probably slowball here. But we do not expect words larger than 2^4. Whatever.
    {
      index--;
    }
    wordEnd = CaretPosition.Column;

    while (wordEnd < Line.Length && ReadonlyTextBrowser.WordCharacters.IndexOf(Line[wordEnd]) != -1) // IndexOf is probably slowball here. But we do not expect words larger than 2^4. Whatever.
        wordEnd++;

    length = wordEnd - index;

    return Line.Substring(index, length);
  }

  public void ReplaceCurrentWord(string part)
  {
    int index , length;
    // Falls back to plain insertion when there is no word at the caret, which is the null case at
    // column 0 or a length of 0.
    if (GetWordAt(out index, out length) == null || length == 0)
    {
      InsertText(part);
      return;
    }
    ReplaceText(new TextDocument.TextPosition(index, CaretPosition.Line), new TextDocument.TextPosition(index + length, CaretPosition.Line), false, part);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && components != null)
      components.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    components = new System.ComponentModel.Container();
  }

  public delegate void PreKeyPressHandler(CodeEditor sender, char c, ref string text, ref TextDocument.TextPosition newCaret);

  public delegate void CharInsertedHandler(CodeEditor sender, char c, TextDocument.TextPosition position);
}
