using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Replays a saved terminal log into a terminal, line by line or at a steady pace.
    /// </summary>
    public class LogReplayWindow : Window
    {
        readonly string _Log;
        readonly TerminalEmulator _Target;
        readonly DispatcherTimer _Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        readonly TextBlock _Status = new TextBlock { Margin = new Thickness(5) };
        readonly Button _Play = new Button { Content = "Play", Margin = new Thickness(5), MinWidth = 60 };
        int _Position;

        public LogReplayWindow(string logText, TerminalEmulator target)
        {
            _Log = logText ?? "";
            _Target = target;
            Title = "Replay log";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(MakeButton("Restart", Restart));
            panel.Children.Add(MakeButton("Step", () => Step()));
            panel.Children.Add(_Play);
            panel.Children.Add(MakeButton("To end", () => { while (Step()) { } }));
            _Play.Click += (s, e) => SetPlaying(!_Timer.IsEnabled);
            Content = new StackPanel { Children = { panel, _Status } };

            _Timer.Tick += (s, e) => { if (!Step()) SetPlaying(false); };
            Closed += (s, e) => _Timer.Stop();
            Restart();
        }

        Button MakeButton(string text, Action action)
        {
            var b = new Button { Content = text, Margin = new Thickness(5), MinWidth = 60 };
            b.Click += (s, e) => action();
            return b;
        }

        void SetPlaying(bool play)
        {
            _Timer.IsEnabled = play;
            _Play.Content = play ? "Pause" : "Play";
        }

        void Restart()
        {
            SetPlaying(false);
            _Position = 0;
            _Target.Reset();
            UpdateStatus();
        }

        // Sends the next line of the log to the terminal; false at the end of the log.
        bool Step()
        {
            if (_Position >= _Log.Length)
                return false;
            int end = _Log.IndexOf('\n', _Position);
            end = end < 0 ? _Log.Length : end + 1;
            _Target.EnqueueText(_Log.Substring(_Position, end - _Position));
            _Position = end;
            UpdateStatus();
            return true;
        }

        void UpdateStatus() => _Status.Text = string.Format("{0} of {1} characters replayed", _Position, _Log.Length);
    }
}
