/*
 * Tracks collapsed code regions, keyed by the line that stays visible, using the syntax
 * highlighter's paired marker spans that run across lines. GetFoldState classifies each line for
 * the fold margin. When that margin is clicked, ToggleFold adds or removes a FoldRange and the
 * browser rebuilds its visual lines. Through the line-map interface the browser reads how many
 * lines each fold hides and gets the FoldRange as a decorator, which rewrites the visible line
 * into a summary. After edits, ShiftFolds rekeys folds from their spans' current positions, and
 * RemoveFoldsAt drops folds that contain the edited position.
 */
using System.Collections.Generic;
using System.Drawing;
using CodeEditPP;

internal class FoldingState : ReadonlyTextBrowser.ILineMap
{
    private SyntaxHighlighter highlighter;
    /// <summary>
    /// Each key should equal its FoldRange's VisibleStartLine; ShiftFolds restores this after spans
    /// move.
    /// </summary>
    private Dictionary<int, FoldRange> folds = new Dictionary<int, FoldRange>(); // Collapsed regions by visible start line

    public FoldingState(SyntaxHighlighter highlighter)
    {
        this.highlighter = highlighter;
    }

    /// <summary>
    /// The order matters. An existing fold wins, then out-of-range lines are Plain, then the
    /// next-line check below. Only after that are this line's own spans scanned: the first forward,
    /// paired, multi-line marker makes a FoldStart, and a backward span paired across lines makes
    /// the line Inner.
    /// </summary>
    private FoldState GetFoldState(int line)
    {
        bool relativeIndent = false;

        if (folds.ContainsKey(line)) // Already collapsed
        {
            return FoldState.Collapsed;
        }

        if (line >= highlighter.LineCount)
        {
            return FoldState.Plain;
        }

        // Handles an opening marker that starts the next line, such as a brace alone under a
        // header. The header line gets the fold, but only if it has spans itself and is not the
        // last line.
        if (line < highlighter.LineCount - 1 && highlighter.GetLineSpans(line).Count != 0)
        {
            List<SyntaxHighlighter.Span> children = highlighter.GetLineSpans(line + 1); // More efficient to store call here
            if (children.Count > 0)
            {
                SyntaxHighlighter.Span child = children[0];
                if (child.marker != null && child.marker.IsEndless)
                {
                    if (child.forward && child.Pair != null && child.Pair.LineIndex != child.LineIndex)
                    {
                        return FoldState.FoldStart;
                    }
                }
            }
        }

        int childsIndex = -1;
        foreach (SyntaxHighlighter.Span child in highlighter.GetLineSpans(line))
        {
            childsIndex++;
            if (child.marker != null && child.forward && child.Pair != null && child.Pair.LineIndex != child.LineIndex)
            {
                // A leading endless marker belongs to the previous line's fold (see above), so it
                // is skipped here to avoid two fold starts for one region.
                if (childsIndex == 0 && child.marker.IsEndless)
                {
                    continue;
                }

                return FoldState.FoldStart;
            }
            else if (!child.forward && child.Pair != null && child.Pair.LineIndex != child.LineIndex && child.Pair.marker != null)
            {
                relativeIndent = true;
            }
        }

        return relativeIndent ? FoldState.Inner : FoldState.Plain;
    }

    private int CountTrailingLines(int line, int limit)
    {
        for (int i = 0; i <= limit; i++)
        {
            int nextLine = line + 1 + i;
            if (nextLine >= highlighter.LineCount)
            {
                return i;
            }

            if (highlighter.Document.GetLine(nextLine).Trim(' ', '\t').Length != 0)
            {
                return i;
            }
        }

        return limit;
    }

    /// <summary>
    /// Removes an existing fold at line unless foldOnly is set, in which case it reports false.
    /// Otherwise it detects a fold start the same way GetFoldState does and stores a new FoldRange.
    /// pair receives the closing span only when a fold is created. Returns whether the set of folds
    /// changed.
    /// </summary>
    private bool ToggleFold(int line, ReadonlyTextBrowser browser, out SyntaxHighlighter.Span pair, bool foldOnly)
    {
        pair = null;

        if (line >= highlighter.LineCount)
        {
            return false;
        }

        if (folds.ContainsKey(line))
        {
            if (foldOnly)
            {
                return false;
            }

            folds.Remove(line);
            return true;
        }

        if (line < highlighter.LineCount - 1 && highlighter.GetLineSpans(line).Count != 0)
        {
            List<SyntaxHighlighter.Span> children = highlighter.GetLineSpans(line + 1); // More efficient to store call here
            if (children.Count > 0)
            {
                SyntaxHighlighter.Span child = children[0];
                if (child.marker != null && child.marker.IsEndless)
                {
                    if (child.forward && child.Pair != null && child.Pair.LineIndex != child.LineIndex)
                    {
                        // The start span lies on line + 1, so includesPreviousLine makes
                        // VisibleStartLine equal line and keeps the key consistent.
                        folds[line] = new FoldRange(child, child.Pair, this, true, CountTrailingLines(child.Pair.LineIndex, child.marker.MaxTrailingLines));
                        pair = child.Pair;
                        return true;
                    }
                }
            }
        }

        foreach (SyntaxHighlighter.Span child in highlighter.GetLineSpans(line))
        {
            if (child.marker != null && child.forward)
            {
                if (child.Pair != null && child.Pair.LineIndex != child.LineIndex)
                {
                    folds[line] = new FoldRange(child, child.Pair, this, false, CountTrailingLines(child.Pair.LineIndex, child.marker.MaxTrailingLines));
                    pair = child.Pair;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Folds add no rows; they hide rows through GetVirtualHeight and GetCollapsedLines.
    /// </summary>
    public int GetTotalVirtualLines()
    {
        return 0;
    }

    public int GetCollapsedLines()
    {
        int r = 0;
        foreach (FoldRange item in folds.Values)
        {
            r += item.LineCount;
        }

        return r;
    }

    /// <summary>
    /// Smallest fold key at or after line, or int.MaxValue when none; there are no cached bounds,
    /// so every key is scanned.
    /// </summary>
    public int FindNextVirtualLine(int line)
    {
        int r = int.MaxValue;
        foreach (int k in folds.Keys)
        {
            if (k >= line && k < r)
            {
                r = k;
            }
        }

        return r;
    }

    public int GetLogicalSpan(int line)
    {
        return 0;
    }

    public void CollectVirtualLines(int line, List<ReadonlyTextBrowser.IVirtualLineRenderer> renderers)
    {
        return;
    }

    /// <summary>
    /// Number of logical lines hidden under the fold shown on line, or 0 when line is not folded.
    /// </summary>
    public int GetVirtualHeight(int line)
    {
        FoldRange ret;
        if (!folds.TryGetValue(line, out ret))
        {
            return 0;
        }

        return ret.LineCount;
    }

    /// <summary>
    /// Relies on the spans already carrying updated LineIndex values. Folds whose opening or
    /// closing line is -1 are dropped, and folds whose visible line differs from their key are
    /// rekeyed. If two folds land on one line, the later one written wins. changed reports whether
    /// anything was dropped or moved.
    /// </summary>
    public void ShiftFolds(int line, int oldCount, int newCount, out bool changed)
    {
        Dictionary<int, FoldRange> movedEntries = new Dictionary<int, FoldRange>();

        // Update Locations
        List<int> toBeRemoved = new List<int>();
        foreach (var item in folds)
        {
            if (item.Value.VisibleStartLine == -1 || item.Value.end.LineIndex == -1)
            {
                toBeRemoved.Add(item.Key);
            }
            else if (item.Value.VisibleStartLine != item.Key)
            {
                movedEntries[item.Key] = item.Value;
            }
        }

        foreach (var item in toBeRemoved)
        {
            folds.Remove(item);
        }

        // Moved keys are all removed before reinsertion, so a fold moving onto another's old key
        // survives.
        foreach (var item in movedEntries.Keys)
        {
            folds.Remove(item);
        }

        foreach (var item in movedEntries.Values)
        {
            folds[item.VisibleStartLine] = item;
        }

        changed = (toBeRemoved.Count != 0 || movedEntries.Count != 0);
    }

    public ReadonlyTextBrowser.ILineDecorator GetDecorator(int line)
    {
        FoldRange ret;
        if (!folds.TryGetValue(line, out ret))
        {
            return null;
        }

        return ret;
    }

    /// <summary>
    /// Drops every fold whose range from (FirstLine, StartColumn) to (LastLine, EndColumn) contains
    /// the position, bounds included. Example: a fold from (5,4) to (9,1) contains (7,0) but not
    /// (5,2). A column of -1 also drops the fold whose visible line is line.
    /// </summary>
    internal bool RemoveFoldsAt(int line, int column)
    {
        List<int> remove = new List<int>();
        foreach (var kv in folds)
        {
            if ((kv.Value.FirstLine < line || (kv.Value.FirstLine == line && kv.Value.StartColumn <= column)) && (kv.Value.LastLine > line || (kv.Value.LastLine == line && kv.Value.EndColumn >= column))) // Invalidated
            {
                remove.Add(kv.Key);
                continue;
            }

            if (column == -1 && kv.Value.VisibleStartLine == line)
            {
                remove.Add(kv.Key);
            }
        }

        if (remove.Count != 0)
        {
            foreach (var item in remove)
            {
                folds.Remove(item);
            }

            return true;
        }

        return false;
    }

    public bool RefreshRange(int line, int column)
    {
        return RemoveFoldsAt(line, column);
    }

    public bool RemoveFoldsOnLine(int line)
    {
        return RemoveFoldsAt(line, -1);
    }

    /// <summary>
    /// Collapse only: returns false if line is already folded or has no foldable marker.
    /// </summary>
    public bool FoldAt(int line, ReadonlyTextBrowser browser)
    {
        SyntaxHighlighter.Span pair;
        return ToggleFold(line, browser, out pair, true);
    }

    /// <summary>
    /// Pairs each fold's visible line with that line's text, listed in dictionary enumeration
    /// order.
    /// </summary>
    public FoldEntry[] GetFoldRegions()
    {
        List<FoldEntry> ret = new List<FoldEntry>();
        foreach (FoldRange item in folds.Values)
        {
            ret.Add(new FoldEntry
            {
                Index = item.VisibleStartLine,
                Signature = highlighter.Document.GetLine(item.VisibleStartLine)
            });
        }

        return ret.ToArray();
    }

    /// <summary>
    /// Draws the fold gutter and turns clicks on it into fold toggles.
    /// </summary>
    internal class FoldMarginRenderer : ILineNumberPainter
    {
        private const int boxSize = 10; // Marker box size
        private const int tarrow = 1;
        private const int tcontinue = 2;

        private FoldingState owner;

        public FoldMarginRenderer(FoldingState owner)
        {
            this.owner = owner;
        }

        public void DrawLineNumbers(System.Drawing.Graphics graphics, Rectangle bounds, SizeF cellSize, int lineCount, int firstLine, int rowCount, ReadonlyTextBrowser browser)
        {
            float y = bounds.Top;
            for (int i = 0; i < rowCount; y += cellSize.Height, i++)
            {
                int line = browser.VisualLines[i].LogicalLine;
                FoldState state = FoldState.Plain;
                // Virtual rows, such as inserted diagnostics, and rows with LogicalLine -1 are
                // drawn as plain continuation lines.
                if (browser.VisualLines[i].VirtualLine == null && line != -1)
                {
                    state = owner.GetFoldState(line);
                }

                // Centers the 10-pixel box vertically, e.g. a 16-pixel row gives boxTop 3.
                int boxTop = ((int) cellSize.Height - boxSize) / 2;
                int x = bounds.Left + 1 + boxSize / 2;
                switch (state)
                {
                    case FoldState.Plain:
                    case FoldState.Inner:
                        // Continuation Lines
                        graphics.DrawLine(Pens.Black, x, y, x, y + cellSize.Height);
                        if (state == FoldState.Inner)
                        {
                            // Inner lines get a horizontal tick out to the margin's right edge.
                            graphics.DrawLine(Pens.Black, x, y + cellSize.Height / 2, bounds.Right, y + cellSize.Height / 2);
                        }
                        break;
                    case FoldState.FoldStart:
                    case FoldState.Collapsed:
                        // Path Up
                        graphics.DrawLine(Pens.Black, x, y, x, y + boxTop);
                        // Box
                        graphics.DrawRectangle(Pens.Black, x - boxSize / 2, y + boxTop, boxSize, boxSize);
                        // Path Down
                        graphics.DrawLine(Pens.Black, x, y + boxTop + boxSize, x, y + cellSize.Height);
                        // Minus sign
                        graphics.DrawLine(Pens.Black, x - 3, y + boxTop + 5, x + 3, y + boxTop + 5);
                        if (state == FoldState.Collapsed)
                        {
                            // The vertical stroke turns the minus into a plus for collapsed
                            // regions.
                            graphics.DrawLine(Pens.Black, x, y + boxTop + 2, x, y + boxTop + boxSize - 2);
                        }

                        break;
                }
            }
        }

        public int MeasureWidth(ReadonlyTextBrowser browser, System.Drawing.Graphics graphics, int lineCount)
        {
            // Fits the box, which spans bounds.Left + 1 to bounds.Left + 11.
            return 12;
        }

        /// <summary>
        /// Any click on a non-virtual row tries to toggle its fold; the click is always reported as
        /// handled.
        /// </summary>
        public bool HitTest(Point location, ReadonlyTextBrowser browser, int firstLine, int rowCount, SizeF cellSize, int row)
        {
            SyntaxHighlighter.Span found;
            if (browser.VisualLines[row].VirtualLine == null && owner.ToggleFold(browser.VisualLines[row].LogicalLine, browser, out found, false))
            {
                // found is the closing span and found.Pair the opening one. If a new fold covers
                // the caret line, the caret moves to the start of the clicked line so it is not
                // hidden. Unfolding leaves found null.
                if (found != null && browser.CaretPosition.Line <= found.LineIndex && browser.CaretPosition.Line >= found.Pair.LineIndex)
                {
                    browser.MoveCaret(new TextDocument.TextPosition(0, browser.VisualLines[row].LogicalLine), ReadonlyTextBrowser.SelectionOrigin.None);
                }

                // Visual lines are rebuilt first so that layout and redraw see the new fold set.
                browser.RebuildVisualLines();
                browser.RecalculateLayout();
                browser.Redraw();
            }

            return true;
        }
    }

    /// <summary>
    /// One collapsed region between an opening and a closing span. As a decorator it replaces the
    /// visible line's text with a summary.
    /// </summary>
    private class FoldRange : ReadonlyTextBrowser.ILineDecorator
    {
        private FoldingState owner;
        public readonly SyntaxHighlighter.Span start;
        public readonly SyntaxHighlighter.Span end;
        /// <summary>
        /// True when the opening marker sits on the line after the visible line, so that marker
        /// line is hidden too.
        /// </summary>
        private bool includesPreviousLine;
        private int trailingLines;

        public FoldRange(SyntaxHighlighter.Span start, SyntaxHighlighter.Span end, FoldingState owner, bool includesPreviousLine, int trailingLines)
        {
            this.includesPreviousLine = includesPreviousLine;
            this.owner = owner;
            this.start = start;
            this.end = end;
            this.trailingLines = trailingLines;
        }

        public int LineCount
        {
            get { return end.LineIndex - start.LineIndex + (includesPreviousLine ? 1 : 0) + trailingLines; }
        }

        public int VisibleStartLine
        {
            get { return start.LineIndex - (includesPreviousLine ? 1 : 0); }
        }

        public int FirstLine
        {
            get { return start.LineIndex; }
        }

        public int LastLine
        {
            get { return end.LineIndex; }
        }

        public int StartColumn
        {
            get { return start.startColumn; }
        }

        public int EndColumn
        {
            get { return end.endColumn; }
        }

        public override string ToString()
        {
            return "(" + start + ") - (" + end + ")";
        }

        /// <summary>
        /// Builds the shown text as the visible line up to startOffset, then the label, then the
        /// closing line from endOffset on. Include cuts at the opening marker's start and resumes
        /// after the closing marker. Close keeps both markers visible. Other kinds start at 0 and
        /// resume at the closing line's end.
        /// </summary>
        public string DecorateText(string text, out CharacterRange range, out Brush brush)
        {
            int startOffset = 0;
            switch (start.marker.StartKind)
            {
                case SyntaxHighlighter.FoldingMarker.MarkerKind.Include:
                    startOffset = start.startColumn;
                    break;
                case SyntaxHighlighter.FoldingMarker.MarkerKind.Close:
                    startOffset = start.endColumn;
                    break;
                default:
                    break;
            }

            string endLineText = owner.highlighter.Document.GetLine(end.LineIndex);
            int endOffset = endLineText.Length;
            switch (start.marker.EndKind)
            {
                case SyntaxHighlighter.FoldingMarker.MarkerKind.Include:
                    endOffset = end.endColumn;
                    break;
                case SyntaxHighlighter.FoldingMarker.MarkerKind.Close:
                    endOffset = end.startColumn;
                    break;
                default:
                    break;
            }

            // The label defaults to the marker's Text. Inside uses the next span's text on the
            // opening line, Before uses the previous span's text, and Around uses the rest of the
            // opening line after the marker.
            string label = start.marker.Text;
            // Span columns refer to the opening line, which is not text when the fold includes the
            // previous line.
            string startText = includesPreviousLine ? owner.highlighter.Document.GetLine(start.LineIndex) : text;
            switch (start.marker.Placement)
            {
                case SyntaxHighlighter.FoldingMarker.MarkerPlacement.Inside: // Use next node as extension
                    if (start.ordinal + 1 < start.line.Spans.Count)
                    {
                        SyntaxHighlighter.Span next = start.line.Spans[start.ordinal + 1];
                        label = startText.Substring(next.startColumn, next.endColumn - next.startColumn);
                    }

                    break;
                case SyntaxHighlighter.FoldingMarker.MarkerPlacement.Before: // Use last node as extension
                    if (start.ordinal > 0)
                    {
                        SyntaxHighlighter.Span previous = start.line.Spans[start.ordinal - 1];
                        label = startText.Substring(previous.startColumn, previous.endColumn - previous.startColumn);
                    }

                    break;
                case SyntaxHighlighter.FoldingMarker.MarkerPlacement.Around:
                    label = startText.Substring(start.endColumn);
                    break;
            }

            // Example: text "if (x)", start line "    {" with indent 4, startOffset 4 and label
            // "..." give "if (x) ..." plus the closing tail. The range starts at 6 + 4 - 4 + 1 = 7
            // with length 3.
            if (includesPreviousLine) // Extend last line at start of the region
            {
                string startLineText = owner.highlighter.Document.GetLine(start.LineIndex);
                string trimmed = startLineText.TrimStart(' ', '\t');
                int indent = startLineText.Length - trimmed.Length; // Indent in chars
                range = new CharacterRange(text.Length + startOffset - indent + 1, label.Length);
                brush = Brushes.DarkGray;
                return text + " " + startLineText.Substring(indent, startOffset - indent) + label + endLineText.Substring(endOffset);
            }
            else
            {
                // range marks where the label sits so it can be drawn in dark gray.
                range = new CharacterRange(startOffset, label.Length);
                brush = Brushes.DarkGray;
                return text.Substring(0, startOffset) + label + endLineText.Substring(endOffset);
            }
        }

        public void DrawDecoration(Graphics graphics, SizeF cellSize, Rectangle bounds, CharacterRange range)
        {
            graphics.DrawRectangle(Pens.DarkGray, bounds);
        }

        /// <summary>
        /// On the visible line, columns at or past l.Length are clamped to l.Length, keeping
        /// positions off the appended summary text; other lines pass through.
        /// </summary>
        public TextDocument.TextPosition AdjustPosition(string l, TextDocument.TextPosition e)
        {
            if (e.Line != VisibleStartLine)
            {
                return e;
            }

            if (e.Column < l.Length)
            {
                return e;
            }

            return new TextDocument.TextPosition(l.Length, e.Line);
        }
    }

    /// <summary>
    /// Inner marks a line holding a closing span paired with a marker on another line.
    /// </summary>
    private enum FoldState
    {
        Plain,
        FoldStart,
        Collapsed,
        Inner,
    }
}
