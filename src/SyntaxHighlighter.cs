using System;
using System.Collections.Generic;

/// <summary>
/// The token model of CodeEditor2: the spans of every line (from the ScanRequested lexer, else the default one that
/// emits words and brackets) with the brackets paired across the document. Bracket highlighting, the bracket commands
/// and folding read it.
/// </summary>
public class SyntaxHighlighter
{
    /// <summary>Adds the spans of one line of text to result, left to right.</summary>
    public delegate void SpanBuilder(SyntaxHighlighter sender, int line, string text, List<Span> result);

    public enum MatchMode
    {
        Before,
        After,
    }

    /// <summary>
    /// A bracket's kind is its index in these strings, so '(' and ')' are both 0 and '&lt;' and
    /// '&gt;' are both 3; the two strings must keep the same length and order.
    /// </summary>
    private const string Openers = "([{<", Closers = ")]}>";
    private readonly List<LineInfo> lines = new List<LineInfo>();
    private TextBuffer document;

    public TextBuffer Document
    {
        get { return document; }
    }

    public int LineCount
    {
        get { return lines.Count; }
    }

    public List<Span> GetLineSpans(int line)
    {
        return line >= 0 && line < lines.Count ? lines[line].Spans : new List<Span>();
    }

    /// <summary>The span that ends at or contains the column (startColumn &lt; column &lt;= endColumn).</summary>
    public Span SpanAt(int line, int column)
    {
        foreach (Span span in GetLineSpans(line))
        {
            // A span from 3 to 6 matches columns 4, 5 and 6: a caret just after a token finds it,
            // a caret before its first character does not.
            if (span.startColumn < column && column <= span.endColumn)
                return span;
        }
        return null;
    }

    /// <summary>Before: the last span ending at or before column, else -1. After: the first span starting at or after column, else spans.Count.</summary>
    public int FindSpanIndex(List<Span> spans, int column, MatchMode mode)
    {
        // Before scans from the end and After from the start, so each returns the span nearest the
        // column; spans are taken to be in column order.
        if (mode == MatchMode.Before)
        {
            for (int i = spans.Count - 1; i >= 0; i--)
            {
                if (spans[i].endColumn <= column)
                    return i;
            }
            return -1;
        }
        for (int i = 0; i < spans.Count; i++)
        {
            if (spans[i].startColumn >= column)
                return i;
        }
        return spans.Count;
    }

    public void Reset(TextBuffer document, SpanBuilder builder)
    {
        this.document = document;
        // Old spans get LineIndex -1, so code still holding one can tell it is gone.
        foreach (LineInfo info in lines)
            info.Detach();
        lines.Clear();
        // A null document leaves the model empty.
        for (int i = 0; document != null && i < document.LineCount; i++)
            lines.Add(Tokenize(i, builder));
        PairBrackets();
    }

    /// <returns>the number of lines from line on that need repainting</returns>
    public int RetokenizeLine(int line, SpanBuilder builder)
    {
        // If the model is out of step with the document or the line is out of range, everything is
        // rebuilt and all lines from line on are reported.
        if (document == null || lines.Count != document.LineCount || line < 0 || line >= lines.Count)
        {
            Reset(document, builder);
            return Math.Max(1, lines.Count - line);
        }
        LineInfo info = Tokenize(line, builder);
        // Brackets holds the line's bracket characters in order; if they are unchanged, pairs and
        // levels on later lines stay the same, so only this line needs repainting.
        bool sameBrackets = info.Brackets == lines[line].Brackets;
        lines[line] = info;
        PairBrackets();
        return sameBrackets ? 1 : lines.Count - line;
    }

    /// <summary>Replaces the entries of lines line..line+oldCount by those of line..line+newCount; removed spans get LineIndex -1.</summary>
    public void ApplyLineChange(int line, int oldCount, int newCount, SpanBuilder builder)
    {
        if (document == null || line < 0 || line + oldCount >= lines.Count || line + newCount >= document.LineCount)
        {
            Reset(document, builder);
            return;
        }
        for (int i = line; i <= line + oldCount; i++)
            lines[i].Detach();
        lines.RemoveRange(line, oldCount + 1);
        // Inserting in order puts each new entry at its final index, so Tokenize reads the
        // matching document line.
        for (int i = line; i <= line + newCount; i++)
            lines.Insert(i, Tokenize(i, builder));
        // A count mismatch after the splice means the arguments did not describe the edit, so the
        // whole model is rebuilt.
        if (lines.Count != document.LineCount)
            Reset(document, builder);
        else
            PairBrackets();
    }

    private LineInfo Tokenize(int line, SpanBuilder builder)
    {
        LineInfo info = new LineInfo();
        string text = document.GetLine(line);
        if (builder != null)
        {
            builder(this, line, text, info.Spans);
        }
        else
        {
            // This is the default lexer: each bracket character becomes a one-column Paired span
            // and each maximal run of word characters a Word span; other characters get no span.
            for (int i = 0; i < text.Length; i++)
            {
                int kind = Openers.IndexOf(text[i]);
                if (kind != -1 || Closers.IndexOf(text[i]) != -1)
                {
                    Span bracket = new Span(i, i + 1, Span.BoundaryKind.Paired) { forward = kind != -1, kind = kind != -1 ? kind : Closers.IndexOf(text[i]) };
                    // Only '{' can start a fold.
                    if (text[i] == '{')
                        bracket.marker = new FoldingMarker { IsEndless = true, StartKind = FoldingMarker.MarkerKind.Include, EndKind = FoldingMarker.MarkerKind.Include, Text = "{...}" };
                    info.Spans.Add(bracket);
                }
                else if (ReadonlyTextBrowser.WordCharacters.IndexOf(text[i]) != -1)
                {
                    int start = i;
                    while (i + 1 < text.Length && ReadonlyTextBrowser.WordCharacters.IndexOf(text[i + 1]) != -1)
                        i++;
                    info.Spans.Add(new Span(start, i + 1, Span.BoundaryKind.Word));
                }
            }
        }
        // This runs whichever lexer built the spans, e.g. "f() {" gives "(){".
        foreach (Span span in info.Spans)
        {
            if (span.role == Span.BoundaryKind.Paired)
                info.Brackets += text.Substring(span.startColumn, span.endColumn - span.startColumn);
        }
        return info;
    }

    /// <summary>Numbers the spans and pairs each closing bracket with the last open one of its kind.</summary>
    private void PairBrackets()
    {
        // There is one stack per kind, so brackets of different kinds neither pair with nor nest
        // inside each other: in "([)]" both pairs still match.
        Dictionary<int, Stack<Span>> open = new Dictionary<int, Stack<Span>>();
        for (int line = 0; line < lines.Count; line++)
        {
            List<Span> spans = lines[line].Spans;
            for (int i = 0; i < spans.Count; i++)
            {
                Span span = spans[i];
                // Every span gets its line, ordinal and owner again on each pass, so this must run
                // after any change to the line list.
                span.LineIndex = line;
                span.ordinal = i;
                span.line = lines[line];
                // Pair is cleared on every pass, so a closer with nothing of its kind open stays
                // unpaired, as does an opener still on a stack at the end.
                span.Pair = null;
                if (span.role != Span.BoundaryKind.Paired)
                    continue;
                Stack<Span> stack;
                if (!open.TryGetValue(span.kind, out stack))
                    open[span.kind] = stack = new Stack<Span>();
                if (span.forward)
                {
                    // Depth counts only open brackets of the same kind, and a closer takes its
                    // opener's level so both get the same brush.
                    span.nestingLevel = stack.Count;
                    stack.Push(span);
                }
                else if (stack.Count > 0)
                {
                    Span opener = stack.Pop();
                    opener.Pair = span;
                    span.Pair = opener;
                    span.nestingLevel = opener.nestingLevel;
                }
            }
        }
    }

    /// <summary>The spans of one line.</summary>
    public class LineInfo
    {
        public List<Span> Spans = new List<Span>();
        internal string Brackets = "";

        internal void Detach()
        {
            foreach (Span span in Spans)
                span.LineIndex = -1;
        }
    }

    public class Span
    {
        public int LineIndex;
        public int startColumn;
        public int endColumn;
        /// <summary>Index in its line's list.</summary>
        public int ordinal;
        /// <summary>Nesting level (index into CodeEditor2.LevelBrushes).</summary>
        public int nestingLevel;
        /// <summary>The matching bracket, null if unpaired.</summary>
        public Span Pair;
        /// <summary>An opening bracket.</summary>
        public bool forward;
        /// <summary>Brackets of the same kind pair with each other.</summary>
        public int kind;
        public BoundaryKind role;
        /// <summary>Set if the span can start a fold.</summary>
        public FoldingMarker marker;
        public LineInfo line;

        public Span(int startColumn, int endColumn, BoundaryKind role)
        {
            this.startColumn = startColumn;
            this.endColumn = endColumn;
            this.role = role;
        }

        public enum BoundaryKind
        {
            Plain,
            Word,
            Paired,
        }

        public TextDocument.TextPosition StartPoint
        {
            // TextPosition takes the column first, then the line.
            get { return new TextDocument.TextPosition(startColumn, LineIndex); }
        }

        public TextDocument.TextPosition EndPoint
        {
            get { return new TextDocument.TextPosition(endColumn, LineIndex); }
        }

        public override string ToString()
        {
            return string.Format("Line {0}, {1}-{2}", LineIndex, startColumn, endColumn);
        }
    }

    public class FoldingMarker
    {
        /// <summary>An opener alone at the start of its line folds from the line before it.</summary>
        public bool IsEndless;
        /// <summary>The most trailing blank lines a fold takes.</summary>
        public int MaxTrailingLines;
        public MarkerKind StartKind, EndKind;
        /// <summary>Label of a collapsed fold.</summary>
        public string Text = "...";
        public MarkerPlacement Placement;

        public enum MarkerKind
        {
            /// <summary>The fold hides the whole line.</summary>
            Line,
            /// <summary>The fold hides the token too.</summary>
            Include,
            /// <summary>The fold keeps the token.</summary>
            Close,
        }

        public enum MarkerPlacement
        {
            /// <summary>Label from Text.</summary>
            Text,
            /// <summary>Label from the next token.</summary>
            Inside,
            /// <summary>Label from the previous token.</summary>
            Before,
            /// <summary>Label from the rest of the line.</summary>
            Around,
        }
    }
}
