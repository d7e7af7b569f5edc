using System;
using System.Collections.Generic;
using System.IO;

public class TextBuffer : EditableDocument {
    public TextBuffer() {
    }
    /// <summary>
    /// Every line gets the same ending, the last one included.
    /// </summary>
    public TextBuffer(IEnumerable<string> lines, TextDocument.LineEnding ending) {
        foreach (string text in lines) {
            this.Lines.Add(new Line(text, ending));
        }
    }
    public TextDocument.TextPosition EndPosition {
        get {
            // The end of the last line is the last position in the buffer.
            if (LineCount != 0)
                return new TextDocument.TextPosition(GetLine(LineCount - 1).Length, LineCount - 1);
            return new TextDocument.TextPosition(0, 0);
        }
    }
    /// <summary>
    /// Inserts text at the given position.
    /// </summary>
    /// <param name="position">Position to insert at.</param>
    /// <param name="text">Text to insert, may contain line breaks.</param>
    /// <param name="keepLineEnding">Use the line ending of the target line for all inserted lines.</param>
    /// <returns>Position immediately after the inserted text.</returns>
    public TextDocument.TextPosition InsertText(TextDocument.TextPosition position, string text, bool keepLineEnding = false) {
        if (text.IndexOfAny(NewLineChars) == -1) {
            ReplaceInLine(position.Line, position.Column, 0, text, LineEnding.CrLf);
            // Example: inserting "ab" at column 3 returns column 5 on the same line.
            return new TextDocument.TextPosition(position.Column + text.Length, position.Line);
        }
        List<Line> newLines = SplitLines(text);
        if (newLines.Count < 1)
            return position;
        // keepLineEnding applies only when the target line exists.
        if (keepLineEnding && position.Line >= 0 && position.Line < this.Lines.Count) {
            LineEnding ending = this.Lines[position.Line].Ending;
            foreach (Line line in newLines) {
                line.Ending = ending;
            }
        }
        if (this.Lines.Count == 1 && this.Lines[0].GetText().Length == 0)
            this.Lines.Clear();
        // The text after the column moves to a new next line, so the inserted block goes between
        // the two halves.
        SplitLine(position.Line, position.Column, newLines[0].Ending);
        ReplaceInLine(position.Line, position.Column, 0, newLines[0].GetText(), newLines[0].Ending);
        // Only the pieces between the first and last are inserted as whole lines.
        for (int i = 1; i < newLines.Count - 1; i++) {
            position.Line++;
            InsertLine(position.Line, newLines[i].GetText(), newLines[i].Ending);
        }
        string lastText = newLines[newLines.Count - 1].GetText();
        // With no line after, the last piece becomes a new line; otherwise it is put in front of
        // the split-off tail.
        if (position.Line + 1 == this.Lines.Count)
            InsertLine(position.Line + 1, lastText, newLines[newLines.Count - 1].Ending);
        else
            ReplaceInLine(position.Line + 1, 0, 0, lastText, newLines[0].Ending);
        // Example: inserting "a\r\nbc" at (4, 2) returns (2, 3).
        return new TextDocument.TextPosition(newLines[newLines.Count - 1].GetText().Length, position.Line + 1);
    }
    public void SetLineEndings(TextDocument.LineEnding ending) {
        foreach (Line line in this.Lines) {
            line.Ending = ending;
        }
    }
}

/// <summary>
/// Text container with line based helper methods.
/// </summary>
/// <remarks>
/// Multiple functions have an overload with out parameters allowing more advanced use to prevent extra calls.
/// </remarks>
public class TextDocument : ITextSource, IEnumerable<string>, ITaskDescriptor {
    #region TextDocumentManipulation
    /// <summary>
    /// The positions may come in either order; the earlier one is used as the start.
    /// </summary>
    public string GetTextBetween(TextDocument.TextPosition start, TextDocument.TextPosition end, TextDocument.LineEndingSelector lineEndingSelector = null) {
        TextDocument.TextPosition x, y;
        if (start < end) {
            x = start;
            y = end;
        } else {
            x = end;
            y = start;
        }
        if (x.Line == y.Line)
            return x.Line < lines.Count ? this.lines[x.Line].GetText().Substring(x.Column, y.Column - x.Column) : "";
        // Multi-line merge
        System.Text.StringBuilder res = new System.Text.StringBuilder();
        {
            // Merge first
            string newLine = (lineEndingSelector != null ? (lineEndingSelector.Invoke(x.Line)) : null);
            // No selector, or a selector returning null, gives "\r\n" whatever the line's own
            // ending is.
            if (newLine == null)
                newLine = '\r'.ToString() + '\n';
            res.Append(this.lines[x.Line].GetText().Substring(x.Column) + newLine);
        }
        // Merge middle
        for (int maxY = Math.Min(y.Line, lines.Count), curY = x.Line + 1; curY < maxY; curY++) {
            string newLine = (lineEndingSelector != null ? (lineEndingSelector.Invoke(curY)) : null);
            if (newLine == null)
                newLine = '\r'.ToString() + '\n';
            res.Append(lines[curY].GetText() + newLine);
        }
        // Merge rest
        if (y.Line < lines.Count) {
            res.Append(lines[y.Line].GetText().Substring(0, y.Column));
        }
        return res.ToString();
    }
    /// <summary>
    /// Gets the rest of the string immediately after 'columns' characters have been displayed with tabs expanded.
    /// </summary>
    /// <remarks>
    /// Note that when the specified length will NOT fit into the string it returns NULL!
    /// </remarks>
    /// <param name="text">String to work with.</param>
    /// <param name="columns">Amount of characters to display.</param>
    /// <param name="tabSize">Size of tabs to use.</param>
    /// <param name="excess">Number of columns displayed beyond the requested amount.</param>
    /// <param name="index">Returned position in the string.</param>
    /// <returns>null if exceeding the number possible, otherwise the rest of the string.</returns>
    public static string SubstringFromColumn(string text, int columns, int tabSize, out int excess, out int index) {
        excess = 0;
        index = 0;
        // Zero columns returns the whole string with excess and index 0.
        if (columns == 0)
            return text;
        // Pass loops..
        int fullCount = 0;
        int pos;	// Position in string
        // Example: "a\tb", tabSize 4, columns 2: 'a' counts 1, the tab takes it to 4, so "b" is
        // returned with excess 2 and index 2.
        for (pos = 0; pos < text.Length; pos++) {
            // The check runs before a character is counted, so a tab that crosses the requested
            // column is taken whole and the overshoot goes to excess.
            if (fullCount >= columns) {
                excess = fullCount - columns;
                index = pos;
                // Return the rest of the string
                return text.Substring(pos);
            } else {
                if (text[pos] == '\t')
                    fullCount = fullCount + (tabSize - (fullCount % tabSize));
                else
                    fullCount++;
            }
        }
        // Reaching the column exactly at the end gives "", not null; null only means the line is
        // too short.
        if (fullCount >= columns) {
            excess = fullCount - columns;
            index = pos;
            return "";
        }
        return null;
    }
    public string GetSubstringFromLineColumn(int line, int columns, int tabSize, out int excess, out int index) {
        return TextDocument.SubstringFromColumn(this.lines[line].GetText(), columns, tabSize, out excess, out index);
    }
    /// <summary>
    /// Gets the display column of a character position with tabs expanded.
    /// </summary>
    /// <param name="line">Line to work with.</param>
    /// <param name="index">Character position in the line.</param>
    /// <param name="tabSize">Size of tabs to use.</param>
    /// <returns>0 if the line was invalid, otherwise the display column.</returns>
    public int GetColumn(int line, int index, int tabSize) {
        bool overflow;
        return this.GetColumnOf(line, index, tabSize, out overflow);
    }
    public int GetColumnOf(int line, int index, int tabSize, out bool overflow) {
        // A line outside the document gives 0 with overflow true.
        overflow = true;
        if (line >= this.lines.Count || line < 0)
            return 0;
        return this.lines[line].GetColumn(tabSize, index, out overflow);
    }
    public int GetIndex(int line, int column, int tabSize) {
        bool overflow;
        return this.GetIndexOf(line, column, tabSize, out overflow);
    }
    public int GetIndexOf(int line, int column, int tabSize, out bool overflow) {
        overflow = true;
        if (line >= this.lines.Count || line < 0)
            return 0;
        return this.lines[line].GetIndex(tabSize, column, out overflow);
    }
    /// <summary>
    /// Returns a x/y position given a character offset in the document.
    /// </summary>
    /// <param name="offset">Offset to convert into a x/y position</param>
    /// <returns>Position of the offset, or (0, 0) if it is beyond the document.</returns>
    public TextDocument.TextPosition GetPositionAt(int offset) {
        int offsetBase = 0;
        for (int y = 0; y < this.lines.Count; y++) {
            int lenOfLine = this.lines[y].GetText().Length + (lines[y].Ending == TextDocument.LineEnding.CrLf ? 2 : 1);
            int offsetNext = offsetBase + lenOfLine;
            if (offsetNext > offset) {
                // offset < offsetNext
                return new TextDocument.TextPosition(offset - offsetBase, y);
            }
            offsetBase = offsetNext;
        }
        return new TextDocument.TextPosition(0, 0);
    }
    #endregion
    #region LineSystem
    /// <summary>
    /// The default line ending used when rebuilding the text for lines without an ending.
    /// </summary>
    public LineEnding DefaultLineEnding = LineEnding.CrLf;
    protected static readonly char[] NewLineChars = new char[] { '\r', '\n' };
    public string GetLineEndingText(int line, string defaultEnding = "\r\n") {
        // Missing lines and lines with no ending yield defaultEnding.
        if (line >= lines.Count || line < 0 || lines[line].Ending == LineEnding.None)
            return defaultEnding;
        return GetLineEndingString(lines[line].Ending);
    }
    public static string GetLineEndingString(TextDocument.LineEnding ending) {
        switch (ending) {
            case TextDocument.LineEnding.CarriageReturn:
                return "\r";
            case TextDocument.LineEnding.LineFeed:
                return "\n";
            case TextDocument.LineEnding.CrLf:
                return "\r\n";
            default:
                return "";
        }
    }
    public string GetText() {
        System.Text.StringBuilder res = new System.Text.StringBuilder(lines.Count * 80);
        for (int i = 0; i < lines.Count; i++) {
            TextDocument.Line line = lines[i];
            res.Append(line.GetText());
            // The last line's ending is never written, so text split by SplitLines rebuilds to the
            // same characters.
            if (i != lines.Count - 1) {
                LineEnding le = line.Ending;
                // An inner line with no ending falls back to DefaultLineEnding.
                if (le == LineEnding.None)
                    le = DefaultLineEnding;
                res.Append(TextDocument.GetLineEndingString(le));
            }
        }
        return res.ToString();
    }
    #endregion
    #region List
    public string this[int i] {
        get {
            return this.lines[i].GetText();
        }
    }
    public IEnumerator<string> GetEnumerator() {
        return new LineEnumerator(this);
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
    #endregion
    ITextSource ITaskDescriptor.Source {
        get {
            return this;
        }
    }
    protected List<TextDocument.Line> Lines {
        get {
            return this.lines;
        }
    }
    public int GetMaxDisplayWidth(int tabSize) {
        int longestLine = 0;
        for (int i = 0; i < lines.Count; i++) {
            int len = lines[i].GetDisplayLength(tabSize);
            if (len > longestLine)
                longestLine = len;
        }
        return longestLine;
    }
    private List<TextDocument.Line> lines = new List<TextDocument.Line>();
    public TextDocument() {
    }
    private void PrepareForNewText() {
    }
    public string GetLine(int line) {
        if (line >= lines.Count || line < 0)
            return "";
        return lines[line].GetText();
    }
    /// <summary>
    /// Gets the number of lines inside this <see cref="TextDocument"/>.
    /// </summary>
    public int LineCount {
        get {
            return lines.Count;
        }
    }
    public int GetLineLengthWithEnding(int line) {
        if (line >= lines.Count || line < 0)
            return 0;
        return lines[line].GetText().Length + lines[line].EndingLength;
    }
    /// <summary>
    /// Load existing text file.
    /// </summary>
    /// <param name="path">File full path.</param>
    /// <returns>True if it succeeds</returns>
    public bool LoadFile(string path) {
        try {
            FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read);
            using (f) {
                // Read all
                byte[] buffer = new byte[f.Length];
                // The whole file is read in one call and decoded as UTF-8; any exception, a
                // missing file included, returns false.
                f.Read(buffer, 0, (int)f.Length);
                return SetText(System.Text.Encoding.UTF8.GetString(buffer));
            }
        }
        catch (Exception) {
            return false;
        }
    }
    /// <summary>
    /// Given a string, returns the list of lines from it.
    /// </summary>
    /// <param name="text">String to extract lines from.</param>
    /// <returns>List of lines.</returns>
    protected static List<TextDocument.Line> SplitLines(string text) {
        int i = 0;
        List<TextDocument.Line> l = new List<TextDocument.Line>();
        while (true) {
            int nextOne = text.IndexOfAny(NewLineChars, i);
            if (nextOne == -1) {
                string ln = text.Substring(i);
                // The final piece takes the previous line's ending, or None if it is the only
                // piece: "a\nb" gives "a" LineFeed and "b" LineFeed.
                l.Add(new TextDocument.Line(ln, (l.Count == 0 ? LineEnding.None : l[l.Count - 1].Ending)));
                break;
            }
            TextDocument.LineEnding type = LineEnding.None;
            // Read type..
            int pos = nextOne;
            if (text[pos] == '\r') {
                // "\r\n" is one CrLf break; any other '\r' or '\n' is a break of its own, so
                // "\n\r" makes two.
                if (pos < text.Length - 1 && text[pos + 1] == '\n') {
                    pos++;
                    type = LineEnding.CrLf;
                } else {
                    type = LineEnding.CarriageReturn;
                }
            } else {
                type = LineEnding.LineFeed;
            }
            // Bounded by nextOne rather than pos, so the break characters stay out of the line
            // text.
            string line = text.Substring(i, nextOne - i);
            l.Add(new TextDocument.Line(line, type));
            i = pos + 1;
        }
        return l;
    }
    /// <summary>
    /// Sets the text of this <see cref="TextDocument"/> to the given string.
    /// </summary>
    /// <param name="text">Text to assign.</param>
    /// <returns>True if it succeeds</returns>
    public bool SetText(string text) {
        PrepareForNewText();
        this.lines = SplitLines(text);
        return true;
    }
    public override string ToString() {
        return GetText();
    }
    #region OuterClasses
    public enum Alignment : int {
        Left,
        Center,
        Right
    }
    /// <summary>
    /// Determines what line ending follows a specific string (For rebuilding see <see cref="TextDocument"/>).
    /// </summary>
    public enum LineEnding : int {
        /// <summary>
        /// Has a terminated line ending in \r
        /// </summary>
        CarriageReturn,
        /// <summary>
        /// Has a terminated line ending in \n
        /// </summary>
        LineFeed,
        /// <summary>
        /// Has a terminated line ending in \r\n
        /// </summary>
        CrLf,
        /// <summary>
        /// Has NO terminated ending, used only in the last string in the list.
        /// </summary>
        None
    }
    /// <summary>
    /// Delegate to specifiy a line ending.
    /// </summary>
    /// <param name="line">Line number.</param>
    /// <returns>null defaults to \r\n</returns>
    public delegate string LineEndingSelector(int line);
    /// <summary>
    /// Text document line container.
    /// </summary>
    protected class Line {
        /// <summary>
        /// Adjusts the character width of a tab to the specified width.
        /// </summary>
        /// <param name="tabSize">How wide a single \t is now evaluated to.</param>
        /// <returns>The number of characters visable with the specified tab size.</returns>
        public int GetDisplayLength(int tabSize) {
            // Counts every tab as tabSize columns wherever it falls: "a\tb" with tabSize 4 gives
            // 6.
            return text.Length + (this.tabCount * (tabSize - 1));
        }
        /// <summary>
        /// Recalculates the number of tabs in the line.
        /// </summary>
        private void CountTabs() {
            int tabs = 0;
            for (int i = 0; i < text.Length; i++) {
                if (text[i] == '\t')
                    tabs++;
            }
            this.tabCount = tabs;
        }
        /// <summary>
        /// Gets the text of the line without its line ending.
        /// </summary>
        public string GetText() {
            return text;
        }
        /// <summary>
        /// Main means of calculating new positions
        /// </summary>
        /// <param name="tabSize">Size of the tab to be evaluated as</param>
        /// <param name="target">Display column to calculate to if toIndex, otherwise character position in this line</param>
        /// <param name="toIndex">Indicates the result should be a character position rather than a display column.</param>
        /// <param name="overflow">Indicates this request maximumized out the line</param>
        /// <returns>
        /// The greatest allowable character position or display column.
        /// </returns>
        private int CalculatePosition(int tabSize, int target, bool toIndex, out bool overflow) {
            // Example with "\tx" and tabSize 4: with toIndex, column 2 gives index 0 and column 4
            // gives index 1; without it, index 1 gives column 4.
            overflow = false;
            int nextChar = 0;	// Value of the next character index to be rendered next to
            // Find the new character position
            int i;
            for (i = 0; true; i++) {
                if (toIndex) {
                    if (nextChar == target)
                        return i;
                    else if (nextChar > target) {
                        // Found a tab we can't fit in
                        return i - 1;
                    }
                } else {
                    if (target <= i)
                        return nextChar;
                }
                // Set variables for the next pass..
                if (i == GetText().Length) {
                    overflow = true;
                    if (toIndex) {
                        return i;
                    } else {
                        return nextChar;
                    }
                }
                // Round tabs to the next TabSize
                if (text[i] == '\t') {
                    nextChar += (tabSize - (nextChar % tabSize));
                } else {
                    nextChar++;
                }
            }
        }
        public int GetIndex(int tabSize, int column, out bool overflow) {
            return CalculatePosition(tabSize, column, true, out overflow);
        }
        public int GetColumn(int tabSize, int index, out bool overflow) {
            return CalculatePosition(tabSize, index, false, out overflow);
        }
        private void NotifyChange(bool after, int start, int count) {
        }
        public void SetText(string value) {
            NotifyChange(false, 0, text.Length);
            this.text = value;
            NotifyChange(true, 0, text.Length);
            CountTabs();
        }
        public string ReplaceRange(int start, int count, string value) {
            // A start of -1 or past the end means append; a count of -1 or beyond the end means up
            // to the line end.
            if (start == -1 || start > this.text.Length)
                start = this.text.Length;
            if (count == -1 || count >= this.text.Length - start)
                count = this.text.Length - start;
            string res = "";
            if (count != 0) {
                NotifyChange(false, start, count);
                res = this.text.Substring(start, count);
                this.text = this.text.Remove(start, count);
            }
            if (value.Length != 0) {
                NotifyChange(true, start, value.Length);
                this.text = this.text.Insert(start, value);
            }
            // Returns the removed text, "" when nothing was removed.
            return res;
        }
        private string text;
        public TextDocument.LineEnding Ending;
        public class EditRecord {
            public readonly bool IsInsertion;
            public int Index;
            public int Length;
            public EditRecord(bool isInsertion, int index, int length) {
                this.IsInsertion = isInsertion;
                this.Index = index;
                this.Length = length;
            }
        }
        /// <summary>
        /// Number of tabs in the string, used by <see cref="GetDisplayLength"/>
        /// </summary>
        private int tabCount;
        public int EndingLength {
            get {
                switch (Ending) {
                    case LineEnding.CarriageReturn:
                    case LineEnding.LineFeed:
                        return 1;
                    case LineEnding.CrLf:
                        return 2;
                    default:
                        // Undefined for other values, so '0' is acceptable.
                        return 0;
                }
            }
        }
        public Line(string text, TextDocument.LineEnding ending) {
            this.text = text;
            this.Ending = ending;
            CountTabs();
        }
        public override string ToString() {
            return this.text;
        }
    }
    /// <summary>
    /// Text document position.
    /// </summary>
    /// <remarks>Used to easily guarantee line system separation from outside entities</remarks>
    public struct TextPosition {
        public static readonly TextDocument.TextPosition Invalid = new TextDocument.TextPosition() { Column = -1, Line = -1 };
        public int Column;
        public int Line;

        public TextPosition(int column, int line) {
            this.Column = column;
            this.Line = line;
        }
        public TextPosition(TextDocument.TextPosition other) {
            this.Column = other.Column;
            this.Line = other.Line;
        }
        public static bool operator ==(TextDocument.TextPosition a, TextDocument.TextPosition b) {
            return (a.Column == b.Column && a.Line == b.Line);
        }
        public static bool operator !=(TextDocument.TextPosition b, TextDocument.TextPosition a) {
            return (b.Column != a.Column || b.Line != a.Line);
        }
        /// <summary>
        /// Ordering is by line, then column.
        /// </summary>
        public static bool operator <(TextDocument.TextPosition b, TextDocument.TextPosition a) {
            // True if less
            if (b.Line < a.Line)
                return true;
            if (b.Line > a.Line)
                return false;
            if (b.Column < a.Column)
                return true;
            return false;
        }
        public static bool operator >(TextDocument.TextPosition b, TextDocument.TextPosition a) {
            // True if greater
            if (b.Line > a.Line)
                return true;
            if (b.Line < a.Line)
                return false;
            if (b.Column > a.Column)
                return true;
            return false;
        }
        /// <summary>
        /// Returns if this position has valid X and Y values, false if they are -1.
        /// </summary>
        public bool IsValid {
            get {
                return (this.Line != -1 && this.Column != -1);
            }
        }
        public int LogicalLine {
            get {
                // Column 0 of any line after the first counts as the previous line: (0, 3) gives
                // 2.
                if (this.Column == 0 && this.Line > 0)
                    return this.Line - 1;
                return this.Line;
            }
        }
        public override int GetHashCode() {
            // Equal positions always hash equal; distinct ones may collide.
            return (this.Line << 16) ^ this.Column;
        }
        public override bool Equals(object obj) {
            if (obj == null)
                return false;
            if (obj == (object)this)
                return true;
            if (!(obj is TextDocument.TextPosition))
                return false;
            return this == (TextDocument.TextPosition)obj;
        }
        public override string ToString() {
            return string.Format("Line {0}, Char  {1}", this.Line, this.Column);
        }
    }
    #endregion
    private class LineEnumerator : IEnumerator<string> {
        private TextDocument document;
        /// <summary>
        /// -1 is before the first line, where Current is null.
        /// </summary>
        private int index = -1;

        public LineEnumerator(TextDocument document) {
            this.document = document;
        }
        public string Current {
            get {
                if (this.index != -1) {
                    return this.document.GetLine(this.index);
                }
                return null;
            }
        }
        public void Dispose() {
        }
        object System.Collections.IEnumerator.Current {
            get {
                return this.document.GetLine(this.index);
            }
        }
        public bool MoveNext() {
            // Bounds come from the current LineCount on each call, and GetLine returns "" for an
            // index no longer in range.
            if (this.index >= this.document.LineCount - 1)
                return false;
            this.index++;
            return true;
        }
        public void Reset() {
            this.index = -1;
        }
    }
}
public class EditableDocument : TextDocument {
    private List<TextDocument.Line> EditLines {
        get {
            return this.Lines;
        }
    }
    public void Commit() {
    }
    protected void InsertLine(int index, string text, LineEnding ending) {
        this.EditLines.Insert(index, new Line(text, ending));
    }
    public void RemoveLines(int start, int count) {
        // An out-of-range start is ignored; count is clipped to the lines that exist.
        if (start < 0 || start >= this.EditLines.Count)
            return;
        if (count > this.EditLines.Count - start)
            count = this.EditLines.Count - start;
        this.EditLines.RemoveRange(start, count);
    }
    public string ReplaceInLine(int line, int column, int count, string text, LineEnding ending = LineEnding.CrLf) {
        if (line == 0 && this.EditLines.Count == 0)
            this.EditLines.Add(new Line("", ending));
        else {
            if (line >= this.EditLines.Count)
                return null;
        }
        return this.EditLines[line].ReplaceRange(column, count, text);
    }
    public void SplitLine(int line, int column, LineEnding ending) {
        if (this.EditLines.Count == 0)
            return;
        // A line past the end splits at the end of the last line, adding an empty line after it.
        if (line >= this.EditLines.Count) {
            line = this.EditLines.Count - 1;
            column = int.MaxValue;
        }
        // The original line keeps its ending; the new line below gets 'ending'.
        this.InsertLine(line + 1, this.EditLines[line].ReplaceRange(column, -1, ""), ending);
    }
    public void JoinWithNextLine(int line) {
        // The last line, or any line beyond it, has nothing to join.
        if (line >= this.EditLines.Count - 1)
            return;
        string ln = this.EditLines[line + 1].GetText();
        this.RemoveLines(line + 1, 1);
        // The joined line keeps its own ending; the removed line's ending is discarded.
        this.EditLines[line].ReplaceRange(-1, 0, ln);
    }
    public void AppendLine(string text) {
        this.EditLines.Add(new Line(text, LineEnding.CrLf));
    }
    public void Clear() {
        this.EditLines.Clear();
    }
    public EditableDocument() {
    }
}
