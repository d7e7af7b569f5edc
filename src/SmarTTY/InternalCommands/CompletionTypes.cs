using System;
using System.Drawing;
using System.Windows.Forms;
using VisualTTY;

//One suggestion of a Smart Terminal popup; Value is the text inserted, DisplayText the text shown and filtered on.
public struct CompletionItem
{
    public VirtualTerminalPopupItemIcon Icon;
    public string DisplayText;
    public string Value;
    public string Description;
    public object QuickInfo;
}

//The popup a CompletionRequest handler returns (SuggestionPopupController).
public interface CompletionPopup
{
    bool IsOpen { get; }
    event Action<CompletionItem, Keys> ItemSelected;
    void SetFilter(string filter);
    void Close();
    bool TryHandleKeyEvent(KeyEventArgs e);
    void DisplayException(Exception ex);
    void SetItemList(CompletionItem[] items);
    CompletionItem GetSelectedItem(bool onlyIfPrefixMatch);
}

//Asks the GUI for a popup at a screen location; the handler stores the popup in Popup.
public class CompletionRequest : EventArgs
{
    public Point Location;
    public int DefaultItemHeight;
    public CompletionItem[] Items;
    public string NoMatchesText;
    public string PopupPath;
    public VirtualTerminalPopupIcon PopupType;
    public CompletionPopup Popup;
}

public enum CompletionKind
{
    Any,
    Command,
    Directory,
    Shell = Command,
    Paths = Directory,
}

public enum VirtualTerminalPopupItemIcon
{
    Command,
    Flag,
    Directory,
    File,
}

public enum VirtualTerminalPopupIcon
{
    Suggestions,
    History,
}

//What the popup's tooltip shows about an item.
public static class VirtualTerminalPopupSummary
{
    public class OptionInfo
    {
        public string Option { get; set; }
        public CommandCompletion.OptionDescription Description { get; set; }
    }

    public class PathInfo
    {
        public string FullPath { get; set; }
    }

    public class FileOrDirectoryInfo
    {
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
    }
}
