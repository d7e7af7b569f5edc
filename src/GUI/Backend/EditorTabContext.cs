/*
 * Wraps a remote file editor as a tab. The constructor hosts the WinForms editor in a WPF host,
 * gives it this tab's WPF scroll bars and builds a searcher over it. Close asks about unsaved
 * changes before removing the tab from the session, and Dispose disposes the editor.
 */
using System.Windows.Controls;
using System.ComponentModel;

namespace SmarTTY.GUI.Backend
{
    public class EditorTabContext : ITabContext, System.IDisposable, System.ComponentModel.INotifyPropertyChanged, ICloseableElement
    {
        public System.Windows.FrameworkElement Control { get; }
        public System.Windows.FrameworkElement VerticalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Vertical };
        public System.Windows.FrameworkElement HorizontalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Horizontal };

        public event PropertyChangedEventHandler PropertyChanged;
        private string _Title;
        public FileExplorer FileExplorer => null;

        public readonly string FilePath;
        public readonly RemoteFileSaver Editor;
        public CodeEditor EditorControl => Editor;
        /// <summary>
        /// The setter raises PropertyChanged so bound tab headers refresh.
        /// </summary>
        public string Title
        {
            get => _Title;
            set
            {
                _Title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }
        public IconType Icon => IconType.Editor;
        SessionWrapper _Session;

        public TextSearcher Searcher { get; }
        public string ToolTip => FilePath;
        public EditorTabContext(SessionWrapper sessionWrapper, RemoteFileSaver editor, string filePath)
        {
            Editor = editor;
            _Session = sessionWrapper;
            Control = new WinFormsHostWrapper() { Child = editor };
            Searcher = new TextSearcher(editor);
            editor.ReplaceScrollBars((IProgressGauge)VerticalScrollBar, (IProgressGauge)HorizontalScrollBar);
            // The tab shows only the file name part of filePath, while ToolTip returns the full
            // path.
            Title = SlashPath.GetFileName(filePath);
            FilePath = filePath;
        }

        public void Close()
        {
            // Cancel keeps the tab open. No closes without saving. Yes closes only if TrySave
            // returns true, so a failed save also keeps the tab.
            if (Editor.IsModified)
            {
                var v = MessageBoxes.YesNoCancel("Save " + FilePath + "?");
                if (v != System.Windows.Forms.DialogResult.Cancel)
                {
                    if (v == System.Windows.Forms.DialogResult.Yes)
                    {
                        if (!Editor.TrySave())
                            return;
                    }
                }
                else
                    return;
            }
            // Reached only when the editor is unmodified or the user's answer allowed closing.
            _Session.CloseFirstMatchingPage(t => t == this, true);
        }

        /// <summary>
        /// Disposes only the editor; the host and scroll bars are not disposed here.
        /// </summary>
        public void Dispose() => Editor.Dispose();
        public void FocusMainControl() => Editor?.Focus();
        /// <summary>
        /// Editor tabs ignore session inactivity and reconnects.
        /// </summary>
        public void OnSessionInactiveChanged(bool isInactive) { }
        public void OnSessionReconnected(SshConnection session) { }
    }
}
