/*
 * Wraps a terminal emulator as a tab, hosting it in WPF with WPF scroll bars and a text searcher.
 * The tab title follows the terminal's TitleChanged event. A SmartTerminal also gets a file
 * explorer, whose visibility comes from the session's settings. When the session reconnects, the
 * tab opens a fresh channel and attaches it to the same terminal control.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace SmarTTY.GUI.Backend
{
    public class NormalTabContext : ITabContext, System.IDisposable, System.ComponentModel.INotifyPropertyChanged, ICloseableElement
    {
        public System.Windows.FrameworkElement Control { get; }
        public System.Windows.FrameworkElement VerticalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Vertical };
        public System.Windows.FrameworkElement HorizontalScrollBar { get; } = new WPFScrollBar() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        public event PropertyChangedEventHandler PropertyChanged;
        private string _Title;
        public string Title
        {
            get => _Title;
            set
            {
                _Title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }
        /// <summary>
        /// A SmartTerminal gets the virtual terminal icon; any other terminal gets the plain
        /// terminal icon.
        /// </summary>
        public IconType Icon => Terminal is SmartTerminal ? IconType.VirtualTerminal : IconType.Terminal;
        private SessionWrapper _Session;
        public readonly TerminalEmulator Terminal;

        public CodeEditor EditorControl => Terminal;
        public string ToolTip => Title;
        public TextSearcher Searcher { get; }
        public FileExplorer FileExplorer { get; }
        public NormalTabContext(SessionWrapper sessionWrapper, TerminalEmulator term)
        {
            // For other terminal types FileExplorer stays null.
            if (term is SmartTerminal vt)
                FileExplorer = new FileExplorer(vt) { IsVisible = sessionWrapper.VTSettings.ShowFileExplorer };

            _Session = sessionWrapper;
            Terminal = term;
            Control = new WinFormsHostWrapper() { Child = term };
            Searcher = new TextSearcher(term);
            Title = term.Title;
            term.ReplaceScrollBars((IProgressGauge)VerticalScrollBar, (IProgressGauge)HorizontalScrollBar);
            // Title is copied once above and then refreshed on each title change of the terminal.
            term.TitleChanged += (s, e) => Title = term.Title;
        }

        public void FocusMainControl() => Terminal?.Focus();
        /// <summary>
        /// Suspends the caret while the session is inactive and restores it when it becomes active
        /// again.
        /// </summary>
        public void OnSessionInactiveChanged(bool isInactive) => Terminal.CaretSuspended = isInactive;

        public void OnSessionReconnected(SshConnection session)
        {
            var realTag = Terminal.Tag as TerminalTag;
            // Only terminals whose Tag is a TerminalTag are reattached; others are left untouched
            // after a reconnect.
            if (realTag != null)
            {
                var chan = session.OpenChannel(null, "xterm", ChannelMode.Default);
                chan.ExtendedDataMode = ChannelMode.TerminalEncoding;

                // The terminal is reset before the new channel is stored in the tag and attached
                // to the control.
                Terminal.Reset();

                realTag.Channel = chan;
                Terminal.CaretSuspended = false;
                _Session.AttachChannelToControl(Terminal, chan, false);
            }
        }

        public void Dispose() => Terminal.Dispose();

        public void Close()
        {
            _Session.CloseFirstMatchingPage(t=>t == this, true);
        }
    }
}
