/*
 * Stands for a tab entry without content, such as an add or new-session entry. Control, Title,
 * editor, searcher, scroll bars and file explorer all return null, and its lifecycle methods do
 * nothing. Only Icon, which defaults to Add, the shortcut flag and ToolTip carry data.
 */
using System;

namespace SmarTTY.GUI.Backend
{
    public class PseudoTabContext : ITabContext, System.IDisposable
    {
        /// <summary>
        /// Receives the activated context; this class never invokes it itself.
        /// </summary>
        public Action<ITabContext> ActivationHandler;
        public System.Windows.FrameworkElement Control { get; }
        public string Title => null;
        public CodeEditor EditorControl => null;
        public TextSearcher Searcher => null;
        public System.Windows.FrameworkElement VerticalScrollBar => null;
        public System.Windows.FrameworkElement HorizontalScrollBar => null;
        public IconType Icon { get; set; } = IconType.Add;
        public bool IsNewSessionShortcut { get; set; }
        public FileExplorer FileExplorer => null;
        public string ToolTip { get; set; }
        public void Dispose()
        {
        }

        public void FocusMainControl()
        {
        }

        public void OnSessionInactiveChanged(bool isInactive)
        {
        }

        public void OnSessionReconnected(SshConnection session)
        {
        }
    }
}
