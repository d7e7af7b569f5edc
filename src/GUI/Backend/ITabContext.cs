/*
 * Defines what a session window needs from each of its tabs: the WPF control with its scroll bars,
 * title, tooltip and icon, the editor, searcher and file explorer it offers, a way to focus it,
 * notices when the session goes inactive or reconnects, and disposal.
 */
using System;
using System.Windows;

namespace SmarTTY.GUI.Backend
{
    // A tab of a session: a terminal, an editor or a '+' shortcut
    public interface ITabContext : IDisposable
    {
        FrameworkElement Control { get; }
        FrameworkElement VerticalScrollBar { get; }
        FrameworkElement HorizontalScrollBar { get; }
        string Title { get; }
        string ToolTip { get; }
        IconType Icon { get; }
        CodeEditor EditorControl { get; }
        TextSearcher Searcher { get; }
        FileExplorer FileExplorer { get; }
        void FocusMainControl();
        void OnSessionInactiveChanged(bool isInactive);
        void OnSessionReconnected(SshConnection session);
    }
}
