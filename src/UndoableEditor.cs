/*
 * Edits go through ApplyReplacement, which clamps and orders the range, stores the removed and
 * inserted text as an EditRecord on undoStack (or merges a typed character into the previous
 * record), clears redo, and lets Finish relayout and place the caret. Undo and Redo feed a record
 * back through the same Apply, backwards or forwards, and move it between the two stacks. Apply
 * raises TextChanged for edits within one line and RangeChanged when line breaks are involved. The
 * modified flag comes from comparing undoStack's top with savedRecord. editLocked blocks edits,
 * undo, redo and indenting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TextPosition = TextDocument.TextPosition;

/// <summary>
/// The edit and undo engine under CodeEditor: replaces ranges of the document, keeps the undo/redo history,
/// the modified flag and its own edit lock (ReadonlyTextBrowser.IsReadOnly locks the caret).
/// </summary>
public class UndoableEditor : ReadonlyTextBrowser
{
    private static readonly char[] LineBreaks = { '\r', '\n' };

    /// <summary>
    /// Before the edit, Start..OldEnd held OldText; after it, Start..NewEnd holds NewText. Undo
    /// puts OldText over Start..NewEnd, and redo puts NewText over Start..OldEnd.
    /// </summary>
    private class EditRecord
    {
        public TextPosition Start, OldEnd, NewEnd;
        public string OldText, NewText;
    }

    private readonly Stack<EditRecord> undoStack = new Stack<EditRecord>();
    private readonly Stack<EditRecord> redoStack = new Stack<EditRecord>();
    /// <summary>
    /// The undo-stack top at the last save point (null for an empty history), compared by
    /// reference.
    /// </summary>
    private EditRecord savedRecord;
    private bool modified;
    private bool editLocked;

    public delegate void TextChangedHandler(UndoableEditor sender, int line, int column, int oldLength, int newLength);
    public delegate void RangeChangedHandler(UndoableEditor sender, TextPosition start, TextPosition oldEnd, TextPosition newEnd);
    public delegate void ModifiedChangedHandler(UndoableEditor sender, bool modified);

    /// <summary>Raised after an edit within one line.</summary>
    public new event TextChangedHandler TextChanged;
    /// <summary>Raised after an edit that removed or inserted line breaks.</summary>
    public event RangeChangedHandler RangeChanged;
    public event ModifiedChangedHandler ModifiedChanged;

    /// <summary>
    /// Hides the base IsReadOnly with a flag that only the edit paths in this class check.
    /// </summary>
    public new bool IsReadOnly
    {
        get { return editLocked; }
        set { editLocked = value; }
    }

    public bool IsModified
    {
        get { return modified; }
        set
        {
            // Clearing the flag records the current top as the save point even when it was already
            // false. Setting it true leaves savedRecord alone.
            if (!value)
                savedRecord = undoStack.Count > 0 ? undoStack.Peek() : null;
            if (modified == value)
                return;
            modified = value;
            if (ModifiedChanged != null)
                ModifiedChanged(this, value);
        }
    }

    public override void SetDocument(TextBuffer document)
    {
        base.SetDocument(document);
        // History is cleared first so that clearing IsModified sets savedRecord to null.
        ClearHistory();
        IsModified = false;
    }

    protected virtual void ClearHistory()
    {
        undoStack.Clear();
        redoStack.Clear();
    }

    protected virtual void OnTextChanged(int line, int column, int oldLength, int newLength)
    {
        if (TextChanged != null)
            TextChanged(this, line, column, oldLength, newLength);
    }

    protected virtual void OnRangeChanged(TextPosition start, TextPosition oldEnd, TextPosition newEnd)
    {
        if (RangeChanged != null)
            RangeChanged(this, start, oldEnd, newEnd);
    }

    private TextPosition Clamp(TextPosition position)
    {
        // An empty document or a negative line gives (0,0), a line past the end gives the document
        // end, and the column is limited to 0..line length: column 50 on a 10-character line
        // becomes 10.
        if (Document.LineCount == 0 || position.Line < 0)
            return new TextPosition(0, 0);
        if (position.Line >= Document.LineCount)
            return Document.EndPosition;
        return new TextPosition(Math.Max(0, Math.Min(position.Column, Document.GetLine(position.Line).Length)), position.Line);
    }

    /// <summary>
    /// Replaces the text between p and q (either order) with text, or inserts text at p if insertAtP.
    /// Text may hold line breaks; null is empty. One undo step; the caret goes to the end of the new text.
    /// </summary>
    public virtual void ReplaceText(TextPosition p, TextPosition q, bool insertAtP, string text) => ApplyReplacement(p, q, insertAtP, text);

    //The edit itself, for subclasses whose ReplaceText override filters edits (SmartTerminal's prompt)
    protected void ApplyReplacement(TextPosition p, TextPosition q, bool insertAtP, string text)
    {
        if (editLocked)
            return;
        text = text ?? "";
        // With insertAtP the range is empty at p and q is ignored.
        TextPosition start = Clamp(p), end = insertAtP ? start : Clamp(q);
        if (end < start)
        {
            TextPosition swap = start;
            start = end;
            end = swap;
        }
        // An empty range with empty text records nothing, leaves the caret and leaves the modified
        // flag unchanged.
        if (start == end && text.Length == 0)
            return;
        // The removed text keeps the document's own line endings so Undo puts back exactly what
        // was there.
        string removed = start == end ? "" : Document.GetTextBetween(start, end, line => Document.GetLineEndingText(line));
        TextPosition newEnd = Apply(start, end, text);
        EditRecord last = undoStack.Count > 0 ? undoStack.Peek() : null;
        // A single typed character without a line break, placed right after the previous pure
        // insertion and of the same IsWordChar class as its last character, extends that record,
        // so a typed word undoes in one step. The last != savedRecord test leaves the saved record
        // unchanged, so typing after a save starts a new record.
        if (last != null && last != savedRecord && removed.Length == 0 && last.OldText.Length == 0 && text.Length == 1
            && text.IndexOfAny(LineBreaks) == -1 && last.NewEnd == start && last.NewText.Length > 0 && last.NewText.IndexOfAny(LineBreaks) == -1
            && IsWordChar(text[0]) == IsWordChar(last.NewText[last.NewText.Length - 1]))
        {
            last.NewText += text;
            last.NewEnd = newEnd;
        }
        else
        {
            undoStack.Push(new EditRecord { Start = start, OldEnd = end, NewEnd = newEnd, OldText = removed, NewText = text });
        }
        // Any new edit makes the redo history invalid.
        redoStack.Clear();
        IsModified = true;
        Finish(newEnd);
    }

    private TextPosition Apply(TextPosition start, TextPosition end, string text)
    {
        TextPosition newEnd;
        if (start.Line == end.Line && text.IndexOfAny(LineBreaks) == -1)
        {
            Document.ReplaceInLine(start.Line, start.Column, end.Column - start.Column, text);
            newEnd = new TextPosition(start.Column + text.Length, start.Line);
            OnTextChanged(start.Line, start.Column, end.Column - start.Column, text.Length);
        }
        else
        {
            if (start.Line == end.Line)
            {
                Document.ReplaceInLine(start.Line, start.Column, end.Column - start.Column, "");
            }
            else
            {
                Document.ReplaceInLine(start.Line, start.Column, -1, "");
                Document.ReplaceInLine(end.Line, 0, end.Column, "");
                Document.RemoveLines(start.Line + 1, end.Line - start.Line - 1);
                Document.JoinWithNextLine(start.Line);
            }
            // InsertText returns the position after the inserted text; empty text leaves the end
            // at start.
            newEnd = text.Length == 0 ? start : Document.InsertText(start, text, true);
            OnRangeChanged(start, end, newEnd);
        }
        UpdateMaxScrollLine(-1);
        return newEnd;
    }

    private void Finish(TextPosition caret)
    {
        // Layout is recalculated before the caret moves so the caret is placed against the new
        // text. Any selection is dropped and reported.
        RecalculateLayout();
        if (SelectionActive)
        {
            SelectionActive = false;
            OnSelectionModified();
        }
        ForceRedraw();
        MoveCaret(caret, SelectionOrigin.None);
        Redraw();
    }

    public void Undo()
    {
        if (editLocked || undoStack.Count == 0)
            return;
        EditRecord record = undoStack.Pop();
        Apply(record.Start, record.NewEnd, record.OldText);
        redoStack.Push(record);
        // The flag is clear only when the new top is the save point: after saving at record B,
        // undoing B leaves A on top, so the text counts as modified.
        IsModified = (undoStack.Count > 0 ? undoStack.Peek() : null) != savedRecord;
        // The caret goes to the end of the restored text.
        Finish(record.OldEnd);
    }

    public void Redo()
    {
        if (editLocked || redoStack.Count == 0)
            return;
        EditRecord record = redoStack.Pop();
        Apply(record.Start, record.OldEnd, record.NewText);
        undoStack.Push(record);
        // After a redo the record itself is on top.
        IsModified = record != savedRecord;
        Finish(record.NewEnd);
    }

    /// <summary>Indents (+1: a tab) or unindents (-1: one tab or up to TabSize spaces) the lines of the selection or the caret line.</summary>
    protected void IndentLines(int direction)
    {
        if (editLocked)
            return;
        bool selecting = SelectionActive;
        TextPosition anchor = selecting ? SelectionAnchor : CaretPosition, cursor = selecting ? SelectionCursor : CaretPosition;
        int first = Math.Min(anchor.Line, cursor.Line), last = Math.Max(anchor.Line, cursor.Line);
        if (last > first && (anchor.Line == last ? anchor : cursor).Column == 0)
            last--;
        int[] delta = new int[last - first + 1];
        StringBuilder text = new StringBuilder();
        bool changed = false;
        for (int line = first; line <= last; line++)
        {
            string lineText = Document.GetLine(line);
            int count = 1;
            if (direction < 0)
            {
                // Unindenting removes one leading tab, or else up to TabSize leading spaces. A
                // line with neither gets a delta of 0.
                count = lineText.StartsWith("\t") ? 1 : 0;
                if (count == 0)
                    while (count < TabSize && count < lineText.Length && lineText[count] == ' ')
                        count++;
                delta[line - first] = -count;
                lineText = lineText.Substring(count);
            }
            else
            {
                delta[line - first] = 1;
                lineText = "\t" + lineText;
            }
            // Indenting keeps count at 1, so it always counts as a change.
            changed |= count > 0;
            if (line > first)
                text.Append(Document.GetLineEndingText(line - 1));
            text.Append(lineText);
        }
        if (!changed)
            return;
        // The whole block is one ReplaceText call, which makes it one undo step and lets subclass
        // filters apply. That call also drops the selection and moves the caret, so both are
        // restored below.
        ReplaceText(new TextPosition(0, first), new TextPosition(Document.GetLine(last).Length, last), false, text.ToString());
        // Positions on changed lines move by that line's delta, but never below column 0. Example:
        // caret column 6 on a line that lost 4 spaces becomes column 2.
        Func<TextPosition, TextPosition> shift = position => position.Line < first || position.Line > last ? position
            : new TextPosition(Math.Max(0, position.Column + delta[position.Line - first]), position.Line);
        if (selecting)
            SetSelection(true, shift(anchor));
        MoveCaret(shift(cursor), SelectionOrigin.None);
    }

    /// <summary>Relayouts after lines were appended to the document; optionally scrolls to its end.</summary>
    protected void PostLines(bool scrollToEnd)
    {
        // The maximum scroll line is updated before the layout is recalculated, and the layout
        // before the view scrolls.
        UpdateMaxScrollLine(-1);
        RecalculateLayout();
        if (scrollToEnd)
            TopLine = LineCount;
        Redraw();
    }
}
