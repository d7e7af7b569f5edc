/*
 * Connects a pair of terminal views (an ANSI text emulator and a hex view) to a serial or TCP
 * session and reports its state through property-change notifications for a WPF front end.
 * ApplySettings copies a settings object onto both views, builds a connection factory and calls
 * Reconnect. Reconnect replaces the session and subscribes to its data and state events. Received
 * bytes go to whichever view HexMode selects, or are queued while SuspendUpdating is set. Outgoing
 * data comes from the emulator's DataSent event, the hex input text (SendInput and SendHexInput),
 * files and the clipboard. A dispatcher timer, enabled by Reconnect and disabled by Disconnect,
 * applies held-back connection states and reconnects automatically when the settings ask for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Text;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace VisualTTY.DeviceTerminal
{
    /// <summary>
    /// Serves as an embeddable terminal.
    /// 
    /// The controller takes DeviceTerminalSettings object and uses that to control the embedded control.
    /// The controller sets all of the embedded control's properties rather than using bindings.
    /// </summary>
    public class DeviceTerminalController : INotifyPropertyChanged
    {
        /// <summary>
        /// Built by ApplySettings from the connection settings and read by Reconnect through
        /// GetSource, so ApplySettings must have run with a serial or TCP connection before any
        /// Reconnect.
        /// </summary>
        private IProviderSource _Factory;
        /// <summary>
        /// The live session. Reconnect replaces it each time, and Disconnect sets it to null, which
        /// also stops the timer's automatic reconnect.
        /// </summary>
        private TerminalSession _ConnectionWrapper;
        private DeviceTerminalSettings _Settings;
        /// <summary>
        /// Both views live as long as the controller and both receive every setting, so switching
        /// HexMode only changes which one TerminalControl returns.
        /// </summary>
        private HexTerminalControl _HexTerminalControl = new HexTerminalControl();
        private TerminalEmulator _ANSITerminalControl = new TerminalEmulator { IsReadOnly = true };
        /// <summary>
        /// Set by ApplySettings and used both as the hex view's echo color and as the brush
        /// override for echoed characters in the ANSI view.
        /// </summary>
        private Brush _EchoBrush;
        private bool _HexMode, _SendHexInputImmediately, _SendHexInputAsHex;
        /// <summary>
        /// Counts nested ApplySettings calls. While it is non-zero, the BaudRate setter only stores
        /// the value, so loading settings does not start a second reconnect.
        /// </summary>
        private int _LoadInProgress;
        private int _BaudRate;
        private string _SendInput;
        /// <summary>
        /// Cleared by ApplySettings and set on the first Connected state that follows, so it tells
        /// whether the current settings have worked at least once.
        /// </summary>
        private bool _WasEverConnectedWithCurrentSettings;
        private ConnectionStateEnum _ConnectionState;
        /// <summary>
        /// Non-null only while a Disconnected state that arrived after a Failed one is being held
        /// back. The timer applies it once it is older than 500 ms.
        /// </summary>
        private PendingConnectionState _PendingConnectionState;

        /// <summary>
        /// Compared against the time since the last applied state change. Because the timer ticks
        /// every 100 ms, a value of 500 starts the reconnect on the first tick after 500 ms,
        /// somewhere between 500 and about 600 ms.
        /// </summary>
        public int ReconnectionTimeout = 500;   // amount of time in milliseconds to wait before connecting after being disconnected

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Write-only; the value is forwarded to both views so they stay consistent whichever is
        /// shown.
        /// </summary>
        public bool ShowVerticalScrollbar
        {
            set
            {
                _ANSITerminalControl.ShowVerticalScrollBar = value;
                _HexTerminalControl.ShowVerticalScrollbar = value;
            }
        }

        /// <summary>
        /// The timer is created disabled; Reconnect turns it on. The two input handlers carry typed
        /// data from either view toward the connection.
        /// </summary>
        public DeviceTerminalController()
        {
            _ReconnectAndUpdateTimer = new DispatcherTimer();
            _ReconnectAndUpdateTimer.Interval = TimeSpan.FromMilliseconds(100);
            _ReconnectAndUpdateTimer.Tick += _ReconnectTimer_Tick;

            _ANSITerminalControl.DataSent += terminalEmulatorControl1_HandleTerminalInput;
            _ANSITerminalControl.ShowVerticalScrollBar = false;

            _HexTerminalControl.KeyPress += hexTerminalControl1_KeyPress;
        }

        /// <summary>
        /// Runs two independent steps each tick. First it releases a held-back state after a fixed
        /// 500 ms. Then it reconnects if the settings ask for it and the session is down.
        /// </summary>
        private void _ReconnectTimer_Tick(object sender, EventArgs e)
        {
            var pcs = _PendingConnectionState;
            if (pcs != null)
            {
                if (pcs.TimeElapsed.TotalMilliseconds > 500)
                {
                    DoApplyConnectionState(pcs.Value, pcs.Text);
                }
            }

            // Uses UnbufferedConnectionState, so a held-back Disconnected already counts as down
            // here. The elapsed time is measured from the last applied change, which
            // DoApplyConnectionState resets when it releases the held state.
            if ((Settings?.ReconnectAutomatically ?? false) && _ConnectionWrapper != null)
            {
                if (UnbufferedConnectionState == ConnectionStateEnum.Disconnected || UnbufferedConnectionState == ConnectionStateEnum.Failed)
                {
                    if ((DateTime.Now - _LastStatusChangeTime).TotalMilliseconds > ReconnectionTimeout)
                    {
                        Reconnect(true);
                    }
                }
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Public API

        #region Properties

        /// <summary>
        /// Only stores and notifies; pushing the settings into the views and the connection is done
        /// by ApplySettings.
        /// </summary>
        public DeviceTerminalSettings Settings
        {
            get { return _Settings; }
            set
            {
                _Settings = value;
                OnPropertyChanged("Settings");
            }
        }

        public Forms.UserControl TerminalControl
        {
            get
            {
                if (!_HexMode)
                    return _ANSITerminalControl;
                else
                    return _HexTerminalControl;
            }
        }

        /// <summary>
        /// Also raises TerminalControl, so a host bound to it can swap the displayed view when the
        /// mode changes.
        /// </summary>
        public bool HexMode
        {
            get => _HexMode;
            set
            {
                _HexMode = value;
                OnPropertyChanged("HexMode");
                OnPropertyChanged("TerminalControl");
            }
        }

        /// <summary>
        /// Stored in the settings object rather than here. With no settings the getter gives false
        /// and the setter only notifies.
        /// </summary>
        public bool EchoTypedCharacters
        {
            get => _Settings?.EchoTypedCharacters ?? false;
            set
            {
                if (_Settings != null)
                    _Settings.EchoTypedCharacters = value;

                OnPropertyChanged("EchoTypedCharacters");
            }
        }

        /// <summary>
        /// Inverted mapping: showing the timing bar means turning the emulator's SuppressMargins
        /// off.
        /// </summary>
        public bool ShowTimingBar
        {
            get => !_ANSITerminalControl.SuppressMargins;
            set
            {
                _ANSITerminalControl.SuppressMargins = !value;
                OnPropertyChanged("ShowTimingBar");
            }
        }

        public string TimingLabelFormat
        {
            get => _ANSITerminalControl.timestampFormat;
            set
            {
                _ANSITerminalControl.timestampFormat = value;
                OnPropertyChanged("TimingLabelFormat");
            }
        }

        public bool IsCOMPort => _Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Serial;

        public bool IsTCPConnection => _Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp;

        public string COMPortName => (_Settings?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.ComPortName;

        public DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings COMPortSettings => (_Settings?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.AdvancedSettings;

        public bool SendHexInputImmediately
        {
            set
            {
                _SendHexInputImmediately = value;
                OnPropertyChanged("SendHexInputImmediately");
            }

            get
            {
                return _SendHexInputImmediately;
            }
        }

        public bool SendHexInputAsHex
        {
            set
            {
                _SendHexInputAsHex = value;
                OnPropertyChanged("SendHexInputAsHex");
            }

            get
            {
                return _SendHexInputAsHex;
            }
        }

        /// <summary>
        /// Outside ApplySettings, a new value goes to ApplyBaudRate, which writes it into the
        /// serial settings and reconnects only if it differs from the stored rate.
        /// </summary>
        public int BaudRate
        {
            get => _BaudRate;
            set
            {
                _BaudRate = value;
                OnPropertyChanged("BaudRate");

                if (_LoadInProgress == 0)
                {
                    ApplyBaudRate(value);
                }
            }
        }

        /// <summary>
        /// Every non-null change may send at once through SendPendingInputIfNeeded. When
        /// SendHexInput clears the text to "", that call sends nothing because the text is empty.
        /// </summary>
        public string SendInput
        {
            get => _SendInput;
            set
            {
                _SendInput = value;
                OnPropertyChanged("SendInput");

                if (value != null)
                    SendPendingInputIfNeeded();
            }
        }

        public SerialStreamAdapter SerialPortStream => _ConnectionWrapper?.SerialPortStream;

        public bool WasEverConnectedWithCurrentSettings
        {
            get => _WasEverConnectedWithCurrentSettings;
            set
            {
                _WasEverConnectedWithCurrentSettings = value;
                OnPropertyChanged("WasEverConnectedWithCurrentSettings");
            }
        }

        /// <summary>
        /// Set only by DoApplyConnectionState. Until the first state change it holds
        /// DateTime.MinValue, so the timer's elapsed-time check passes at once.
        /// </summary>
        DateTime _LastStatusChangeTime;

        public ConnectionStateEnum ConnectionState
        {
            get => _ConnectionState;
            set
            {
                _ConnectionState = value;
                OnPropertyChanged("ConnectionState");
                OnPropertyChanged("IsConnected");
                OnPropertyChanged("CanReconnect");
            }
        }

        /// <summary>
        /// A held-back state takes precedence over the applied one, so decisions see the latest
        /// reported state before the UI shows it.
        /// </summary>
        private ConnectionStateEnum UnbufferedConnectionState =>
            _PendingConnectionState?.Value ?? _ConnectionState;

        public bool IsConnected => _ConnectionState == ConnectionStateEnum.Connected;

        /// <summary>
        /// True in every state other than Disconnected, including Failed and Connecting.
        /// </summary>
        public bool CanReconnect => _ConnectionState != ConnectionStateEnum.Disconnected;

        /// <summary>
        /// A state that has been reported but not yet applied, with its creation time so the timer
        /// can measure the 500 ms hold.
        /// </summary>
        private class PendingConnectionState
        {
            public DateTime CreationTime = DateTime.Now;
            public ConnectionStateEnum Value;
            public string Text;

            public TimeSpan TimeElapsed => DateTime.Now - CreationTime;
        }

        /// <summary>
        /// Auto-send rule for the input text. In hex form, "A" waits, while "A3" has two characters
        /// after trimming, so it is sent as byte 0xA3. In text form, any non-empty text goes out at
        /// once.
        /// </summary>
        private void SendPendingInputIfNeeded()
        {
            if (SendHexInputImmediately)
            {
                if (SendHexInputAsHex)
                {
                    string currentText = _SendInput.TrimStart();

                    if (currentText.Length >= 2 || currentText.EndsWith(" "))
                        SendHexInput();
                }
                else if (_SendInput.Length > 0)
                {
                    SendHexInput();
                }
            }
        }

        /*
         * When we're in HEX mode, the field should only accept hex characters. 
         * 
         * This also applies to backspace and the spacebar. The backspace will delete a character, 
         * and the spacebar will insert a space.
         */
        public bool ShouldIgnoreHexCharacter(char ch)
        {
            // Character 8 is backspace. In hex form 'g' is rejected, while '7', backspace and
            // space are accepted. In text form nothing is rejected.
            if (!SendHexInputAsHex)
                return false;

            return ParseHexCharacter(ch) == -1 && ch != 8 && ch != ' ';
        }

        private bool _CanSend = true;
        public bool CanSend
        {
            get => _CanSend;
            set
            {
                _CanSend = value;
                OnPropertyChanged("CanSend");
            }
        }

        private string _StatusDetail;
        public string StatusDetail
        {
            get => _StatusDetail;
            set
            {
                _StatusDetail = value;
                OnPropertyChanged("StatusDetail");
            }
        }

        private bool _Initialized;
        public bool Initialized
        {
            get => _Initialized;
            set
            {
                _Initialized = value;
                OnPropertyChanged("Initialized");
            }
        }

        /// <summary>
        /// Gives null for any other line-ending value, and ApplySettings assigns that result to
        /// EnterSequence unchanged.
        /// </summary>
        private static string GetLineEnding(DeviceTerminalSettings.LineEndingType type)
        {
            switch (type)
            {
                case DeviceTerminalSettings.LineEndingType.LF: return "\n";
                case DeviceTerminalSettings.LineEndingType.CR: return "\r";
                case DeviceTerminalSettings.LineEndingType.CRLF: return "\r\n";
                default: return null;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The lambda captures the settings object itself, so a connection created after
        /// ChangeCOMPort or ApplyBaudRate edits that object is built from the edited values. Any
        /// other connection type gives null, and ApplySettings then keeps the previous factory.
        /// </summary>
        internal static ConnectionFactory.ConnectionArgs MakeConnectionCreator(DeviceTerminalSettings.ConnectionSettings settings)
        {
            if (settings is DeviceTerminalSettings.ConnectionSettings.Serial serial)
            {
                return new ConnectionFactory.ConnectionArgs(() => new SerialConnection(serial));
            }
            else if (settings is DeviceTerminalSettings.ConnectionSettings.Tcp tcp)
            {
                return new ConnectionFactory.ConnectionArgs(() => new TcpConnection(tcp));
            }

            return null;
        }

        /// <summary>
        /// Passed to Reconnect as retryTimeout when a baud-rate change reopens the port.
        /// </summary>
        private const int RetryTimeoutOnSettingsChange = 1000;

        /// <summary>
        /// Passing the same object while connected does nothing. Any other call reapplies
        /// everything and reconnects, even with the same object. settings must be non-null, since
        /// its members are read without checks.
        /// </summary>
        public void ApplySettings(DeviceTerminalSettings settings)
        {
            if (settings == Settings && UnbufferedConnectionState == ConnectionStateEnum.Connected)
                return;

            try
            {
                // The try/finally keeps the counter balanced even if applying throws, so later
                // BaudRate changes still reach the port.
                _LoadInProgress++;

                Settings = settings;
                WasEverConnectedWithCurrentSettings = false;
                Initialized = true;

                var newConnCreatorFunc = MakeConnectionCreator(settings.Connection);
                if (newConnCreatorFunc != null)
                {
                    _Factory = new ConnectionFactory(newConnCreatorFunc);
                }

                if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ser)
                {
                    var port = ser.AdvancedSettings;
                    if (port != null)
                    {
                        // _LoadInProgress is non-zero here, so this only records the rate. The
                        // Reconnect at the end opens the port with it.
                        BaudRate = port.BaudRate;
                    }
                }

                _HexTerminalControl.BackColor = _ANSITerminalControl.BackColor = settings.Colors.Background;
                _HexTerminalControl.ForeColor = _ANSITerminalControl.ForeColor = settings.Colors.Text;
                _ANSITerminalControl.EnterSequence = GetLineEnding(settings.LineEnding);

                // A null or empty sequence keeps whatever backspace sequence the emulator already
                // has.
                if (!String.IsNullOrEmpty(settings.BackspaceSequence))
                    _ANSITerminalControl.backspaceSequence = settings.BackspaceSequence;

                // _Settings is the object assigned a few lines above, so it is the same as
                // settings here.
                _EchoBrush = _HexTerminalControl.EchoColor = new SolidBrush(_Settings.Colors.Echo);

                _HexTerminalControl.InactiveColor = _ANSITerminalControl.inactiveBrush = new SolidBrush(_Settings.Colors.Inactive);
                // Any display mode other than ASCII selects the hex view.
                HexMode = _Settings.DisplayMode != DeviceTerminalSettings.CharacterDisplayMode.ASCII;
                _HexTerminalControl.Settings = settings.HexSettings;
                SendHexInputAsHex = settings.HexSettings.SendAsHex;
                SendHexInputImmediately = settings.HexSettings.AutoSend;

                OnPropertyChanged("IsCOMPort");
                OnPropertyChanged("IsTCPConnection");
                OnPropertyChanged("COMPortName");

                Reconnect(true);
            }
            finally
            {
                _LoadInProgress--;
            }
        }

        HostResolver _Expander;

        public void AttachVariableExpander(HostResolver expander)
        {
            _Expander = expander;
        }

        /// <summary>
        /// Edits the serial settings in place; a non-serial connection is simply reconnected
        /// unchanged.
        /// </summary>
        public void ChangeCOMPort(string portName)
        {
            if (_Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ser)
                ser.ComPortName = portName;

            Reconnect(true);
        }

        DispatcherTimer _ReconnectAndUpdateTimer;

        /// <summary>
        /// The order matters. Queued data is flushed first, then the old session is disposed and
        /// the thread sleeps 300 ms. Next the timer is enabled and the view is cleared or grayed,
        /// and only then is the new session built. This blocks the calling thread for those 300 ms.
        /// </summary>
        public void Reconnect(bool clearOrGrayTerminal = true, int retryTimeout = 0)
        {
            SuspendUpdating = false;

            if (_ConnectionWrapper != null)
            {
                _ConnectionWrapper.Dispose();
                Thread.Sleep(300);
            }

            _ReconnectAndUpdateTimer.IsEnabled = true;
            _ConnectionWrapper = null;

            if (clearOrGrayTerminal)
            {
                // Needs _Settings and _Factory from a prior ApplySettings.
                if (_Settings.ClearContentsWhenReconnecting)
                {
                    ResetContents();
                }
                else
                {
                    GrayOutContents();
                }
            }
            
            var connection = _Factory.GetSource();
            // The session gets a synchronization context for the calling thread's dispatcher, and
            // the given retry timeout and variable expander.
            _ConnectionWrapper = new TerminalSession(connection, new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher), retryTimeout, _Expander);

            OnPropertyChanged("ConnectionName");

            /*
             * Setup event handlers
             */
            _ConnectionWrapper.DataReceived += _ConnectionWrapper_DataReceived;
            // Handlers are attached before Start so that no event raised during start-up is
            // missed.
            _ConnectionWrapper.StateChanged += _ConnectionWrapper_ConnectionStateChanged;
            _ConnectionWrapper.QueueChanged += _ConnectionWrapper_CanSendChanged;

            _ConnectionWrapper.Start();
        }

        private void _ConnectionWrapper_CanSendChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fills in a default text when none is given and adds a final period. "Connected" becomes
        /// "Connected.", and "Port busy." stays as it is. A state outside the four listed cases
        /// with no text stays null.
        /// </summary>
        private void _ConnectionWrapper_ConnectionStateChanged(object sender, ConnectionStateEnum state, string additionalInformation)
        {
            if (state == ConnectionStateEnum.Connected)
            {
                WasEverConnectedWithCurrentSettings = true;
            }

            if (additionalInformation == null)
            {
                switch (state)
                {
                    case ConnectionStateEnum.Disconnected: additionalInformation = "Disconnected"; break;
                    case ConnectionStateEnum.Connected: additionalInformation = "Connected"; break;
                    case ConnectionStateEnum.Connecting: additionalInformation = "Connecting..."; break;
                    case ConnectionStateEnum.Failed: additionalInformation = "Connection failed"; break;
                }
            }

            if (additionalInformation?.EndsWith(".") == false)
            {
                additionalInformation += ".";
            }

            /*
             * Connection attempts that fail need some special handling.
             * 
             * We delay the connection state change for a bit. After timeout elapsed, 
             * we apply the connection state (assuming there are no other event handlers 
             * that pend connection state either).
             */
            if (ConnectionState == ConnectionStateEnum.Failed && state == ConnectionStateEnum.Disconnected)
            {
                // Only a Disconnected that follows an applied Failed is held back, which keeps the
                // failure visible. If another is already held, its creation time is kept, so
                // repeated events do not push the 500 ms deadline further out.
                var fastReconnect = _PendingConnectionState;

                _PendingConnectionState = new PendingConnectionState
                {
                    Text = additionalInformation,
                    Value = state,
                };

                if (fastReconnect != null)
                {
                   _PendingConnectionState.CreationTime = fastReconnect.CreationTime;
                }
            }
            else
            {
                DoApplyConnectionState(state, additionalInformation);
            }
        }

        /// <summary>
        /// Clears any held state and stamps the change time used by the timer's reconnect delay.
        /// Connecting and Failed leave the caret and colors of the views as they are.
        /// </summary>
        private void DoApplyConnectionState(ConnectionStateEnum state, string additionalInformation)
        {
            ConnectionState = state;
            _PendingConnectionState = null;
            StatusDetail = additionalInformation;
            _LastStatusChangeTime = DateTime.Now;

            /*
             * When disconnecting, gray out the terminal controls.
             */
            switch (state)
            {
                case ConnectionStateEnum.Connected:
                    _ANSITerminalControl.CaretSuspended = _HexTerminalControl.InactiveCursor = false;
                    _ANSITerminalControl.BackColor = _HexTerminalControl.BackColor = _Settings.Colors.Background;
                    break;
                case ConnectionStateEnum.Disconnected:
                    _ANSITerminalControl.CaretSuspended = _HexTerminalControl.InactiveCursor = true;
                    _ANSITerminalControl.BackColor = _HexTerminalControl.BackColor = _Settings.Colors.Disconnected;
                    break;
            }
        }

        /// <summary>
        /// Bytes received while updating is suspended. They are replayed in one call when
        /// SuspendUpdating goes back to false.
        /// </summary>
        List<byte> _QueuedData = new List<byte>();

        private bool _SuspendUpdating;
        /// <summary>
        /// Turning suspension off replays the queue through the normal receive path, so the replay
        /// follows the HexMode in effect at that moment. PropertyChanged is raised only when
        /// updating resumes.
        /// </summary>
        public bool SuspendUpdating
        {
            get => _SuspendUpdating;
            set
            {
                _SuspendUpdating = value;

                if (!value)
                {
                    byte[] bytes = _QueuedData.ToArray();
                    _QueuedData.Clear();
                    _ConnectionWrapper_DataReceived(null, bytes, bytes.Length);
                    OnPropertyChanged("SuspendUpdating");
                }
            }
        }

        public void ApplyFont(Font font)
        {
            _HexTerminalControl.Font = font;
            _ANSITerminalControl.Font = font;
        }

        /// <summary>
        /// Only the first length bytes of data are used. In text mode, Encoding.ASCII turns each
        /// byte above 0x7F into '?'.
        /// </summary>
        private void _ConnectionWrapper_DataReceived(object sender, byte[] data, int length)
        {
            if (_SuspendUpdating)
            {
                // Optimization for the case where all data is in one buffer
                if (length == data.Length)
                {
                    _QueuedData.AddRange(data);
                }
                else
                {
                    _QueuedData.AddRange(data.Take(length));
                }
            }

            else if (_HexMode)
            {
                _HexTerminalControl.Append(data, length, false);
            }

            else
            {
                string txt = Encoding.ASCII.GetString(data, 0, length);

                if (_Settings != null && _Settings.TreatLFAsCRLF)
                    txt = txt.Replace("\n", "\r\n");

                _ANSITerminalControl.WriteText(txt);
            }
        }

        /// <summary>
        /// Forwards every byte the emulator produces to the session, if one exists. Echo happens
        /// only in text mode and not for mouse-generated input. It uses a style with the echo
        /// brush, and the original style is restored afterwards.
        /// </summary>
        private void terminalEmulatorControl1_HandleTerminalInput(object sender, byte[] input, TerminalEmulator.SendSource type)
        {
            if (_ConnectionWrapper != null)
                _ConnectionWrapper.Write(input, input.Length);

            var txt = Encoding.ASCII.GetString(input);

            if (_Settings.EchoTypedCharacters && type != TerminalEmulator.SendSource.Mouse && !_HexMode)
            {
                var style = _ANSITerminalControl.currentStyle;

                var echoStyle = style;
                echoStyle.Customization = new TerminalEmulatorControl.TextCell.CellBrushOverride
                {
                    Brush = _EchoBrush,
                };

                _ANSITerminalControl.currentStyle = echoStyle;

                // An echoed line ending moves the cursor to column 0 of the next line instead of
                // inserting control characters as text.
                if (txt == "\r" || txt == "\n" || txt == "\r\n")
                {
                    _ANSITerminalControl.MoveCursor(-_ANSITerminalControl.CursorPosition.X, 1, true);
                }
                else
                {
                    _ANSITerminalControl.InsertText(txt, true);
                }

                _ANSITerminalControl.currentStyle = style;
            }
        }

        /// <summary>
        /// Gives the value of one hex digit in either case, for example 'c' gives 12 and 'F' gives
        /// 15, and -1 for any other character such as 'x'.
        /// </summary>
        private static int ParseHexCharacter(char ch)
        {
            if (ch >= '0' && ch <= '9')
                return ch - '0';
            else if (ch >= 'a' && ch <= 'f')
                return ((ch - 'a') + 10);
            else if (ch >= 'A' && ch <= 'F')
                return ((ch - 'A') + 10);

            return -1;
        }

        /// <summary>
        /// Spaces separate bytes and each byte takes at most two digits, so a longer run is split.
        /// For example "A3 5 0F1" gives A3, 05, 0F, 01. Empty or all-space input gives an empty
        /// array, and a non-hex character throws ArgumentException.
        /// </summary>
        public static byte[] ParseHexString(string str)
        {
            char[] chars = str.ToCharArray();

            List<byte> returnValue = new List<byte>();
            byte newValue = 0;
            int howMany = 0;

            foreach (char ch in chars)
            {
                if (ch == ' ')
                {
                    if (howMany > 0)
                    {
                        returnValue.Add(newValue);
                        howMany = 0;
                        newValue = 0;
                    }
                }
                else
                {
                    int n = ParseHexCharacter(ch);
                    if (n == -1)
                        throw new ArgumentException("Invalid HEX character: " + ch);

                    if (howMany >= 2)
                    {
                        returnValue.Add(newValue);
                        howMany = 0;
                        newValue = 0;
                    }

                    // With at most two digits per byte, the shift never carries bits past the byte
                    // before the cast.
                    newValue = (byte)((newValue << 4) | n);
                    howMany++;
                }
            }

            if (howMany > 0)
            {
                returnValue.Add(newValue);
                howMany = 0;
                newValue = 0;
            }

            return returnValue.ToArray();
        }

        /// <summary>
        /// Subscribers that set Handled stop the default message box.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> Exception;

        public class ExceptionEventArgs : EventArgs
        {
            public Exception Exception;
            public bool Handled;
        }

        private void ReportException(Exception ex)
        {
            var passToParentArgs = new ExceptionEventArgs { Exception = ex };
            Exception?.Invoke(this, passToParentArgs);

            if (!passToParentArgs.Handled)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the input text as parsed hex or as ASCII. Parse and write errors are reported
        /// through ReportException, not thrown. The echo goes to the hex view. Holding Alt keeps
        /// the text so it can be sent again.
        /// </summary>
        public void SendHexInput()
        {
            if (!CanSend || SendInput == null)
                return;

            try
            {
                byte[] data;

                if (SendHexInputAsHex)
                    data = ParseHexString(SendInput);
                else
                    data = Encoding.ASCII.GetBytes(SendInput);

                _ConnectionWrapper.Write(data, data.Length);

                if (_Settings.EchoTypedCharacters)
                    _HexTerminalControl.Append(data, data.Length, true);

                if ((Forms.Control.ModifierKeys & Forms.Keys.Alt) == 0)
                    SendInput = "";
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        public event EventHandler FocusInputField;

        /// <summary>
        /// Adds typed characters from space to 'z' to the input text. In hex form only hex digits
        /// are kept, so spaces are dropped. FocusInputField is raised for every key so the host can
        /// move focus to the input field.
        /// </summary>
        private void hexTerminalControl1_KeyPress(object sender, Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar >= ' ' && e.KeyChar <= 'z')
            {
                if (!_SendHexInputAsHex || ParseHexCharacter(e.KeyChar) != -1)
                    SendInput += e.KeyChar;
            }

            FocusInputField?.Invoke(this, EventArgs.Empty);
        }

        public void ResetContents()
        {
            _ANSITerminalControl.ResetScreen();
            _HexTerminalControl.Clear();
        }

        public void GrayOutContents()
        {
            _ANSITerminalControl.GrayOut();
            _HexTerminalControl.GrayOut();
        }

        /// <summary>
        /// The hex view saves raw received bytes, and the text view saves its text. A failure to
        /// write is reported, not thrown.
        /// </summary>
        public void SaveOutput()
        {
            var dialog = new SaveFileDialog() { Filter = "All files|*.*" };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (HexMode)
                    {
                        File.WriteAllBytes(dialog.FileName, _HexTerminalControl.Data);
                    }
                    else
                    {
                        File.WriteAllText(dialog.FileName, _ANSITerminalControl.Text);
                    }
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                }
            }
        }

        /// <summary>
        /// Sends the file's bytes without any conversion; they are echoed only when the hex view is
        /// active.
        /// </summary>
        public void SendInputFromFile()
        {
            var dialog = new OpenFileDialog() { Filter = "All files|*.*" };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var data = File.ReadAllBytes(dialog.FileName);

                    _ConnectionWrapper.Write(data, data.Length);

                    if (HexMode && _Settings.EchoTypedCharacters)
                        _HexTerminalControl.Append(data, data.Length, true);
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                }
            }
        }

        /// <summary>
        /// Copies the whole content of the active view: hex text from the hex view, plain text from
        /// the ANSI view.
        /// </summary>
        public void CopyAll()
        {
            if (HexMode)
            {
                Clipboard2.SetClipboardText(_HexTerminalControl.Handle, _HexTerminalControl.HexText);
            }
            else
            {
                Clipboard2.SetClipboardText(_ANSITerminalControl.Handle, _ANSITerminalControl.Text);
            }
        }

        /// <summary>
        /// The clipboard text is ASCII-encoded before sending, so characters outside ASCII go out
        /// as '?'.
        /// </summary>
        public void Paste()
        {
            try
            {
                var clipboard = Clipboard2.GetClipboardText(HexMode ? _HexTerminalControl.Handle : _ANSITerminalControl.Handle);
                var bytes = Encoding.ASCII.GetBytes(clipboard);
                _ConnectionWrapper.Write(bytes, bytes.Length);

                if (HexMode && _Settings.EchoTypedCharacters)
                    _HexTerminalControl.Append(bytes, bytes.Length, true);
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        /// <summary>
        /// Null when there is no session.
        /// </summary>
        public string ConnectionName => _ConnectionWrapper?.ResolveEndpoint(false, _Expander);

        /// <summary>
        /// Acts only when the current session matches the filter, and returns whether it did. The
        /// timer is stopped first so nothing reconnects. With a dispatcher, the session is swapped
        /// out atomically and disposed on a new thread, and the Disconnected state is posted back
        /// through that dispatcher. Without one, both happen at once on the calling thread.
        /// </summary>
        public bool Disconnect(string comPortFilter = null, Dispatcher dispatcherForBackgroundExecution = null)
        {
            if (_ConnectionWrapper?.MatchesEndpoint(comPortFilter) ?? false)
            {
                _ReconnectAndUpdateTimer.IsEnabled = false;

                if (dispatcherForBackgroundExecution != null)
                {
                    var wrapper = Interlocked.Exchange(ref _ConnectionWrapper, null);
                    new Thread(() =>
                    {
                        try
                        {
                            wrapper?.Dispose();
                        }
                        catch { }
                        dispatcherForBackgroundExecution.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                _ConnectionWrapper_ConnectionStateChanged(null, ConnectionStateEnum.Disconnected, null);
                            }
                            catch { }
                        }));
                    }).Start();
                }
                else
                {
                    SafeDispose.DisposeReference(ref _ConnectionWrapper);
                    _ConnectionWrapper_ConnectionStateChanged(null, ConnectionStateEnum.Disconnected, null);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Creates the advanced serial settings if they are missing. An unchanged rate causes no
        /// reconnect. Otherwise it reconnects without clearing the view, passing a 1000 ms retry
        /// timeout.
        /// </summary>
        private void ApplyBaudRate(int rate)
        {
            if (!(_Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial conn))
                return;

            if (conn.AdvancedSettings == null)
                conn.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();

            if (conn.AdvancedSettings.BaudRate == rate)
                return;

            conn.AdvancedSettings.BaudRate = rate;

            Reconnect(false, RetryTimeoutOnSettingsChange);
        }
    }
}
