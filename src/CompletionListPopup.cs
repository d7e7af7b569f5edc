/*
 * Provides the editor's completion UI over an ICompletionHost: a ListBox placed inside the editor
 * control under the caret, and a bordered tooltip panel placed above it. The list keeps a copy of
 * the source's items and shows those matching a typed prefix. Enter, Tab or a double-click
 * replaces the current word and raises a command with the chosen item, while characters typed with
 * the list focused are passed back to the editor. The tooltip shows an IItemCollection through an
 * ArgumentLabel with one entry highlighted, which Navigate moves, plus an optional footer line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>The editor that shows a completion list or a parameter tooltip (CodeEditor2).</summary>
public interface ICompletionHost
{
    Control EditorControl { get; }
    /// <summary>
    /// In screen coordinates; both popups convert it to their parent's client coordinates before
    /// placing themselves.
    /// </summary>
    Rectangle CaretScreenRectangle { get; }
    float LineHeight { get; }
    /// <summary>Replaces the word at the caret.</summary>
    void ReplaceCurrentWord(string text);
    /// <summary>
    /// Called right after the word is replaced, with the committing key and its modifiers, or
    /// Keys.None for a double-click.
    /// </summary>
    void RaiseCommand(CompletionListItem item, Keys keys);
    /// <summary>Handles a key message that reached the popup.</summary>
    void DispatchMessage(Message message);
}

public class CompletionListItem
{
    public string Text;
    public int ImageIndex = -1;
    public object Tag;

    /// <summary>
    /// The ListBox displays an item by its ToString, so this is the text shown in the list.
    /// </summary>
    public override string ToString()
    {
        return Text;
    }
}

public interface ICompletionSource
{
    System.Collections.IEnumerable Images { get; }
    IEnumerable<CompletionListItem> Items { get; }
}

/// <summary>The entries of a parameter tooltip (e.g. the arguments of a call), shown by ArgumentLabel.</summary>
public interface IItemCollection
{
    /// <summary>Separator between the entries.</summary>
    string Separator { get; }
    int Count { get; }
    /// <summary>Entries are stacked vertically.</summary>
    bool IsVertical { get; }
    IArgumentItem GetItem(int index);
}

public interface IArgumentItem
{
    string Argument { get; }
}

/// <summary>The completion list under the caret; Enter/Tab/double-click puts the item in place of the current word.</summary>
public class CompletionListPopup
{
    private readonly ICompletionHost host;
    private readonly ListBox list = new ListBox();
    private List<CompletionListItem> items = new List<CompletionListItem>();

    public CompletionListPopup(ICompletionHost host)
    {
        this.host = host;
        list.Visible = false;
        // Turned off so the list keeps the exact height set in Show instead of shrinking to whole
        // rows.
        list.IntegralHeight = false;
        host.EditorControl.Controls.Add(list);
        list.KeyDown += OnListKeyDown;
        list.KeyPress += OnListKeyPress;
        list.DoubleClick += delegate { Commit(Keys.None); };
    }

    public Color BackgroundColor
    {
        get { return list.BackColor; }
        set { list.BackColor = value; }
    }

    public bool IsOpen
    {
        get { return list.Visible; }
    }

    public void Show(ICompletionSource source, bool selectFirst, bool takeFocus)
    {
        // A snapshot of the source; Filter always narrows this copy, so typing a longer prefix and
        // then a shorter one brings dropped items back.
        items = new List<CompletionListItem>(source.Items);
        Point caret = host.EditorControl.PointToClient(host.CaretScreenRectangle.Location);
        // Left edge at the caret and top one line below it (line height rounded up), 250 pixels
        // wide and eight rows plus 4 pixels tall; with 15-pixel rows that is 124 pixels.
        list.SetBounds(caret.X, caret.Y + (int)Math.Ceiling(host.LineHeight), 250, 8 * list.ItemHeight + 4);
        Filter(null, selectFirst);
        list.BringToFront();
        if (takeFocus)
            list.Focus();
    }

    /// <summary>Shows the items that start with prefix; hides the list if there are none.</summary>
    public void Filter(string prefix, bool selectFirst)
    {
        list.BeginUpdate();
        list.Items.Clear();
        foreach (CompletionListItem item in items)
        {
            if (string.IsNullOrEmpty(prefix) || item.Text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                list.Items.Add(item);
        }
        list.EndUpdate();
        // The list also becomes visible again here when a prefix matches, so Filter on its own can
        // reopen it.
        list.Visible = list.Items.Count > 0;
        if (selectFirst && list.Items.Count > 0)
            list.SelectedIndex = 0;
    }

    public void Close()
    {
        Hide();
    }

    public void Hide()
    {
        // Read before hiding, because hiding the focused list moves focus elsewhere; focus returns
        // to the editor only if the list held it.
        bool focused = list.Focused;
        list.Visible = false;
        if (focused)
            host.EditorControl.Focus();
    }

    private void Commit(Keys keys)
    {
        // Taken before Hide; with nothing selected the list just closes and the text is left
        // unchanged.
        CompletionListItem item = list.SelectedItem as CompletionListItem;
        Hide();
        if (item == null)
            return;
        host.ReplaceCurrentWord(item.Text);
        host.RaiseCommand(item, keys);
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab)
            Commit(e.KeyData);
        else if (e.KeyCode == Keys.Escape)
            Hide();
        else
            return;
        // Only Enter, Tab and Escape are consumed, and SuppressKeyPress keeps them out of
        // OnListKeyPress; arrows and all other keys fall through to the ListBox.
        e.Handled = e.SuppressKeyPress = true;
    }

    private void OnListKeyPress(object sender, KeyPressEventArgs e)
    {
        // Typed characters are re-sent to the editor as a WM_CHAR message, so typing continues in
        // the text while the list keeps focus; marking the event handled stops the ListBox's own
        // type-ahead search.
        host.DispatchMessage(Message.Create(host.EditorControl.Handle, 0x0102, (IntPtr)e.KeyChar, IntPtr.Zero));
        e.Handled = true;
    }
}

/// <summary>The parameter tooltip above the caret: the entries with the current one in bold, and a footer line.</summary>
public class ParameterTooltip
{
    private readonly ICompletionHost host;
    private readonly ArgumentLabel label = new ArgumentLabel();
    private readonly Label footer = new Label();
    private readonly Panel panel = new Panel();

    public ParameterTooltip(ICompletionHost host)
    {
        this.host = host;
        panel.BorderStyle = BorderStyle.FixedSingle;
        panel.BackColor = SystemColors.Info;
        panel.Visible = false;
        label.Dock = DockStyle.Fill;
        footer.Dock = DockStyle.Bottom;
        footer.ForeColor = SystemColors.GrayText;
        panel.Controls.Add(label);
        panel.Controls.Add(footer);
    }

    public bool IsVisible
    {
        // Becomes false after Close, which disposes the panel.
        get { return panel.Visible && !panel.IsDisposed; }
    }

    /// <summary>
    /// Each call adds the panel to owner, or to the editor when owner is null, which moves it there
    /// if it had a different parent.
    /// </summary>
    public void Show(IItemCollection items, int index, string footerText, Control owner)
    {
        (owner ?? host.EditorControl).Controls.Add(panel);
        label.Arguments = items;
        label.HighlightIndex = index;
        footer.Text = footerText ?? "";
        footer.Visible = footerText != null;
        Size size = Size.Ceiling(label.MeasureContent());
        // The content size plus 8 pixels across and 4 down, plus the footer's height only when
        // there is footer text.
        panel.Size = new Size(size.Width + 8, size.Height + 4 + (footer.Visible ? footer.PreferredHeight : 0));
        Reposition();
    }

    public void Navigate(int direction)
    {
        int count = label.Arguments == null ? 0 : label.Arguments.Count;
        // Wraps around in both directions: with 3 entries at index 0, direction -1 gives ((-1 % 3)
        // + 3) % 3 = 2. An empty or missing collection leaves the index alone.
        if (count > 0)
            label.HighlightIndex = ((label.HighlightIndex + direction) % count + count) % count;
    }

    /// <summary>Moves the tooltip above the caret (below it at the top), or hides it while the caret is out of view.</summary>
    public void Reposition()
    {
        // Needs the panel's parent, so this only works once Show has added the panel somewhere.
        Rectangle caret = panel.Parent.RectangleToClient(host.CaretScreenRectangle);
        // Hidden while the caret's top-left corner lies outside the parent's client area.
        panel.Visible = panel.Parent.ClientRectangle.Contains(caret.Location);
        int top = caret.Top - panel.Height;
        // Placed above the caret when it fits; otherwise just below the caret line, using the line
        // height rounded up.
        panel.Location = new Point(caret.Left, top >= 0 ? top : caret.Top + (int)Math.Ceiling(host.LineHeight));
        panel.BringToFront();
    }

    public void Close()
    {
        panel.Dispose();
    }
}
