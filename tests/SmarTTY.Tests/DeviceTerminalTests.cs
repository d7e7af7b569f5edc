using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VisualTTY.DeviceTerminal;
using Xunit;
using static WinFormsDriver;

//The raw terminal window ("SmarTTY - Raw Terminal") as Program.cs opens it, against a TCP peer on 127.0.0.1
public class DeviceTerminalTests
{
    //The peer: a TCP listener on 127.0.0.1 that collects what the terminal sends
    sealed class Peer : IDisposable
    {
        readonly TcpListener _Listener;
        readonly MemoryStream _Received = new MemoryStream();
        TcpClient _Client;

        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back.
        /// </summary>
        public Peer(int port = 0)
        {
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Start();
        }

        public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

        public void Accept()
        {
            // The accept runs asynchronously so window messages keep being pumped while the form
            // connects. A blocking Accept would stall this thread.
            var pending = _Listener.AcceptTcpClientAsync();
            PumpUntil(() => pending.IsCompleted, "the terminal connects");
            _Client = pending.Result;
            // The buffer is cleared on every accept, so after a reconnect Received and Expect only
            // see bytes from the newest connection.
            lock (_Received)
                _Received.SetLength(0);
            // A local copy is captured so a later Accept that replaces _Client does not change
            // which stream this thread reads.
            var client = _Client;
            new Thread(() =>
            {
                var buffer = new byte[1024];
                try
                {
                    // Read returns 0 once the terminal closes its side, which ends the thread. An
                    // exception while closing ends it too.
                    for (int n; (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0;)
                        lock (_Received)
                            _Received.Write(buffer, 0, n);
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Send(byte[] data) => _Client.GetStream().Write(data, 0, data.Length);
        public void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        /// <summary>
        /// The copy is taken under the same lock the reader thread writes under, so the snapshot
        /// never holds a half-written chunk.
        /// </summary>
        public byte[] Received { get { lock (_Received) return _Received.ToArray(); } }

        /// <summary>
        /// Only the tail is compared, so earlier bytes from the same connection do not make this
        /// fail.
        /// </summary>
        public void Expect(string text) => PumpUntil(() => Encoding.ASCII.GetString(Received).EndsWith(text), "the peer receives " + text);

        public void Dispose()
        {
            _Client?.Close();
            _Listener.Stop();
        }
    }

    static DeviceTerminalSettings Tcp(int port) => new DeviceTerminalSettings
    {
        Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = "127.0.0.1", Port = port }
    };

    //Program.cs: Application.Run(new DeviceTerminalHostForm(win.Controller.PendingRawConnectionSettings))
    static DeviceTerminalHostForm Open(DeviceTerminalSettings settings, out DeviceTerminalControl control)
    {
        var form = new DeviceTerminalHostForm(settings);
        form.Show();
        Application.DoEvents();
        control = Get<DeviceTerminalControl>(form, "deviceTerminalControl1");
        return form;
    }

    //A keystroke: KeyDown, then KeyPress unless the key was suppressed
    static void Type(Control target, string text)
    {
        foreach (char c in text)
        {
            // Letter key codes equal the upper-case character codes, so the cast gives the key.
            // '\r' maps to Enter.
            var down = new KeyEventArgs(c == '\r' ? Keys.Enter : (Keys)char.ToUpperInvariant(c));
            Call(target, "OnKeyDown", down);
            // As in WinForms, a KeyDown marked SuppressKeyPress is not followed by KeyPress.
            if (!down.SuppressKeyPress)
                Call(target, "OnKeyPress", new KeyPressEventArgs(c));
        }
    }

    [Fact]
    public void Tcp_ShowsAnsiOutputSendsKeysWithEnterSequenceAndEchoes()
    {
        using (var peer = new Peer())
        {
            var settings = Tcp(peer.Port);
            settings.LineEnding = DeviceTerminalSettings.LineEndingType.CRLF;
            settings.EchoTypedCharacters = true;
            settings.Colors = new DeviceTerminalSettings.TerminalColors { Background = Color.Black, Text = Color.LightGray, Echo = Color.Yellow, Disconnected = Color.DarkGray };
            using (var form = Open(settings, out var control))
            {
                peer.Accept();
                var terminal = Get<TerminalEmulator>(control, "terminalEmulatorControl1");
                peer.Send("\x1b[31mred\x1b[0m plain\r\n");
                PumpUntil(() => Screen(terminal)[0] == "red plain", "the text appears");
                // "red" keeps the color set by ESC[31m. Column 4, the 'p' after the reset, has
                // default attributes.
                Assert.Equal(2, Cell(terminal, 0, 0).Foreground);
                Assert.True(Cell(terminal, 0, 4).IsDefault);

                // With LineEnding CRLF, Enter goes out as "\r\n". EchoTypedCharacters also puts
                // the typed text on the screen.
                Type(terminal, "hi\r");
                peer.Expect("hi\r\n");
                Application.DoEvents();
                Assert.Equal("hi", Screen(terminal)[1]);
                // Echoed text is drawn with the Echo color from the settings, not the Text color.
                Assert.Equal(Color.Yellow.ToArgb(), ((SolidBrush)Cell(terminal, 1, 0).Customization.Brush).Color.ToArgb());
            }
        }
    }

    [Fact]
    public void HexMode_DumpsBytesSendsHexStringsAndSendsAsYouType()
    {
        using (var peer = new Peer())
        {
            var settings = Tcp(peer.Port);
            settings.DisplayMode = DeviceTerminalSettings.CharacterDisplayMode.HEX;
            // With AutoSend off, the hex input is sent only when btnSend is clicked.
            settings.HexSettings.AutoSend = false;
            using (var form = Open(settings, out var control))
            {
                peer.Accept();
                var hex = Get<HexTerminalControl>(control, "hexTerminalControl1");
                Assert.True(hex.Visible);
                peer.Send(new byte[] { 0x48, 0x69, 0x00, 0xFF });
                PumpUntil(() => hex.Hexadecimal.StartsWith("48 69 00 FF"), "the hex dump");
                // The text column shows printable bytes as characters and 00 and FF as dots.
                Assert.EndsWith(" Hi..", hex.Hexadecimal.TrimEnd());

                var input = Get<ToolStripTextBox>(control, "txtHexInput");
                // Lower-case digits are accepted, and the lone "7" is sent as the single byte
                // 0x07.
                input.Text = "41 4a 7";
                Get<ToolStripSplitButton>(control, "btnSend").PerformButtonClick();
                PumpUntil(() => peer.Received.SequenceEqual(new byte[] { 0x41, 0x4A, 0x07 }), "the hex string is sent as bytes");
                // The input box is emptied after a send.
                Assert.Equal("", input.Text);

                Get<ToolStripMenuItem>(control, "sendImmediatelyToolStripMenuItem").PerformClick();
                // In send-immediately mode "3" alone sends nothing. Completing "31" sends one
                // byte, the fourth received after the earlier three.
                input.Text = "3";
                input.Text = "31";
                PumpUntil(() => peer.Received.Length == 4 && peer.Received[3] == 0x31, "each typed byte is sent");
                // With hex turned off, the typed text goes out as its ASCII characters.
                Get<ToolStripMenuItem>(control, "sendAsHEXToolStripMenuItem").PerformClick();
                input.Text = "z";
                peer.Expect("z");
            }
        }
    }

    [Fact]
    public void DisconnectReconnectAndTryAgainAfterARefusedConnection()
    {
        using (var peer = new Peer())
        using (var form = Open(Tcp(peer.Port), out var control))
        {
            peer.Accept();
            var terminal = Get<TerminalEmulator>(control, "terminalEmulatorControl1");
            var disconnect = Get<ToolStripButton>(control, "btnDisconnect");
            var reconnect = Get<ToolStripButton>(control, "btnReconnect");
            // The buttons swap: Disconnect is shown while connected, Reconnect after
            // disconnecting.
            PumpUntil(() => disconnect.Available && !reconnect.Available, "the connected state");
            disconnect.PerformClick();
            Assert.True(reconnect.Available);
            Assert.Equal("Connection closed", Get<ToolStripLabel>(control, "lblConnection").Text);

            reconnect.PerformClick();
            // Reconnecting opens a new connection to the same listener, which must be accepted
            // again.
            peer.Accept();
            peer.Send("again");
            PumpUntil(() => Screen(terminal)[0] == "again", "the reconnected terminal shows text");
        }

        // Nothing listens on this port once the probe stops, so the connection is refused.
        int closedPort = ClosedPort();
        using (var form = Open(Tcp(closedPort), out var control))
        {
            var status = Get<Label>(control, "lblConnecting");
            var tryAgain = Get<LinkLabel>(control, "linkLabel1");
            PumpUntil(() => status.Text.StartsWith("Connection failed: "), "the failure state");
            Assert.True(tryAgain.Visible);
            // A listener opened on the refused port lets "Try again" succeed.
            using (var peer = new Peer(closedPort))
            {
                Call(tryAgain, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(tryAgain.Links[0]));
                peer.Accept();
                // panel1 carries the connecting/failure status and is hidden once connected.
                PumpUntil(() => !Get<Panel>(control, "panel1").Visible, "the connected state");
            }
        }
    }

    [Fact]
    public void ClearSaveOutputSendFileAndCopyAll()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rawterm-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var messages = new List<string>();
            // Every message box is closed and recorded. The final Assert.Empty shows none of these
            // operations reported an error.
            using (new Answerer(f => f.GetType().Name == "MessageBoxForm", f => { messages.Add(Get<string>(f, "msgbox_text")); f.Close(); }))
            using (var peer = new Peer())
            using (var form = Open(Tcp(peer.Port), out var control))
            {
                peer.Accept();
                var terminal = Get<TerminalEmulator>(control, "terminalEmulatorControl1");
                peer.Send("old\r\n");
                PumpUntil(() => Screen(terminal)[0] == "old", "the first text");
                Get<ToolStripButton>(control, "toolStripButton1").PerformClick();
                // toolStripButton1 clears the screen, leaving every line empty.
                Assert.All(Screen(terminal), line => Assert.Equal("", line));

                peer.Send("new text\r\n");
                PumpUntil(() => Screen(terminal)[0] == "new text", "the text after clearing");
                string saved = Path.Combine(dir, "out.txt");
                using (AnswerFileDialog(Get<SaveFileDialog>(control, "saveFileDialog1"), saved))
                    Get<ToolStripButton>(control, "toolStripButton2").PerformClick();
                Assert.Equal("new text", File.ReadAllText(saved).Trim());

                Get<ToolStripMenuItem>(control, "copyAllToolStripMenuItem").PerformClick();
                Assert.Equal("new text", Clipboard.GetText().Trim());

                string sent = Path.Combine(dir, "in.bin");
                // i * 7 wraps modulo 256 and, since 7 is odd, runs through every byte value. The
                // 3000 bytes also take several of the peer's 1024-byte reads.
                var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(sent, bytes);
                using (AnswerFileDialog(Get<OpenFileDialog>(control, "openFileDialog1"), sent))
                    Get<ToolStripButton>(control, "toolStripButton3").PerformClick();
                // Nothing else was sent on this connection, so Received must equal the file
                // exactly.
                PumpUntil(() => peer.Received.SequenceEqual(bytes), "the file's bytes reach the peer");

                //Hex mode saves the bytes as received
                Get<ToolStripMenuItem>(control, "hEXToolStripMenuItem").PerformClick();
                var hex = Get<HexTerminalControl>(control, "hexTerminalControl1");
                peer.Send(new byte[] { 0, 1, 0x80, 0xFF });
                PumpUntil(() => hex.LastDataReceived.Length == 4, "the hex view gets the bytes");
                string savedHex = Path.Combine(dir, "out.bin");
                using (AnswerFileDialog(Get<SaveFileDialog>(control, "saveFileDialog1"), savedHex))
                    Get<ToolStripButton>(control, "toolStripButton2").PerformClick();
                // In hex mode, saving writes the raw received bytes, not their hex text.
                Assert.Equal(new byte[] { 0, 1, 0x80, 0xFF }, File.ReadAllBytes(savedHex));
                Assert.Empty(messages);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Returns a port that was free a moment ago and now has no listener.
    /// </summary>
    static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void SettingsDialog_EditsTcpAndSerialAndTestsTheConnection()
    {
        var messages = new List<string>();
        DeviceTerminalSettings result = null;
        Exception error = null;
        using (var peer = new Peer())
        using (new Answerer(f => f.GetType().Name == "MessageBoxForm", f => { messages.Add(Get<string>(f, "msgbox_text")); f.Close(); }))
        using (new Answerer(f => f is AdvancedSerialDialog, f =>
        {
            // The combo boxes are taken in layout order: index 0 is the baud rate, 2 the parity
            // and 4 the flow control.
            var combos = f.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<ComboBox>().ToArray();
            combos[0].Text = "9600";
            combos[2].SelectedItem = "Even";
            combos[4].SelectedItem = "RequestToSend";
            ((Button)f.AcceptButton).PerformClick();
        }))
        using (new Answerer(f => f is DeviceSettingsDialog, f =>
        {
            // An exception thrown inside the callback is kept and asserted after the dialog
            // closes. The accept button is still clicked so ShowModal returns.
            try
            {
                var control = f.Controls.OfType<DeviceTerminalSettingsControl>().Single();
                var test = Get<Button>(control, "button1");
                // The first test reaches the peer and succeeds. The second targets a closed port
                // and fails, giving the two messages checked below.
                test.PerformClick();
                Get<NumericUpDown>(control, "numTcpPort").Value = ClosedPort();
                test.PerformClick();
                Get<RadioButton>(control, "rbComPort").Checked = true;
                // The port name is only stored in the settings, so it need not exist.
                Get<ComboBox>(control, "cbComPort").Text = "/dev/ttyS-smartty-test";
                Get<Button>(control, "btnAdvancedComPort").PerformClick();
            }
            catch (Exception ex) { error = ex; }
            ((Button)f.AcceptButton).PerformClick();
        }))
        using (var dialog = new DeviceSettingsDialog(new RawConnectionSettings { Settings = Tcp(peer.Port) }))
        {
            Assert.Equal(DialogResult.OK, dialog.ShowModal());
            result = dialog.Settings;
            Assert.True(dialog.save);
        }
        // Any failure inside the dialog callback surfaces here.
        Assert.Null(error);
        Assert.Equal(2, messages.Count);
        Assert.StartsWith("Connection test to 127.0.0.1:", messages[0]);
        Assert.Contains("succeeded", messages[0]);
        Assert.StartsWith("Connection test failed: ", messages[1]);
        var serial = Assert.IsType<DeviceTerminalSettings.ConnectionSettings.Serial>(result.Connection);
        Assert.Equal("/dev/ttyS-smartty-test", serial.ComPortName);
        Assert.Equal(9600, serial.AdvancedSettings.BaudRate);
        Assert.Equal(System.IO.Ports.Parity.Even, serial.AdvancedSettings.Parity);
        Assert.Equal(System.IO.Ports.Handshake.RequestToSend, serial.AdvancedSettings.FlowControl);
    }

    //Stands in for a serial device: the port's name, the bytes over a TCP connection to the peer
    sealed class LoopbackSerial : Connection
    {
        readonly TcpClient _Client = new TcpClient();
        readonly string _PortName;
        readonly int _PeerPort;
        /// <summary>
        /// Open ignores the proxy lookup and connects straight to the peer on loopback.
        /// </summary>
        public LoopbackSerial(string portName, int peerPort) { _PortName = portName; _PeerPort = peerPort; }
        public string Description => "Opening " + _PortName + "...";
        public void Open(HostResolver proxyLookup) => _Client.Connect(IPAddress.Loopback, _PeerPort);
        public void Close() => _Client.Close();
        public Stream GetStream() => _Client.GetStream();
        public string GetEndpoint(bool differentiateDialupConnections) => _PortName;
        public void Dispose() => _Client.Close();
    }

    static DeviceTerminalSettings Serial(string port) => new DeviceTerminalSettings
    {
        Connection = new DeviceTerminalSettings.ConnectionSettings.Serial
        {
            ComPortName = port,
            AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings { BaudRate = 9600, Parity = System.IO.Ports.Parity.Even, FlowControl = System.IO.Ports.Handshake.XOnXOff }
        }
    };

    [Fact]
    public void Serial_OpensThePortWithItsSettingsAndChangesTheBaudRate()
    {
        //A port that does not exist: the failure state
        var settings = Serial("/dev/ttyS-smartty-none");
        var serial = (DeviceTerminalSettings.ConnectionSettings.Serial)settings.Connection;
        using (var form = Open(settings, out var control))
        {
            // The named port does not exist, so opening it fails.
            PumpUntil(() => Get<Label>(control, "lblConnecting").Text.StartsWith("Connection failed: "), "the failure state");
            var baudRate = Get<ToolStripComboBox>(control, "cbBaudRate");
            Assert.Equal("9600", baudRate.Text);

            //No serial device talks back here: the test hands the control a Connection through its ConnectionFactory
            using (var peer = new Peer())
            {
                // The private field is replaced by name. Renaming _streamProvider breaks this
                // test.
                typeof(DeviceTerminalControl).GetField("_streamProvider", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(control, new ConnectionFactory(() => new LoopbackSerial(serial.ComPortName, peer.Port)));
                var tryAgain = Get<LinkLabel>(control, "linkLabel1");
                Call(tryAgain, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(tryAgain.Links[0]));
                peer.Accept();
                var terminal = Get<TerminalEmulator>(control, "terminalEmulatorControl1");
                peer.Send("boot> ");
                PumpUntil(() => Screen(terminal)[0] == "boot>", "the device's output");
                Type(terminal, "x");
                peer.Expect("x");

                //The baud-rate box and Connection settings... reconnect with the new settings
                baudRate.SelectedItem = "115200";
                // Picking a new baud rate reconnects, so the peer must accept a new connection.
                peer.Accept();
                // The settings object passed in is updated in place.
                Assert.Equal(115200, serial.AdvancedSettings.BaudRate);
                using (new Answerer(f => f is AdvancedSerialDialog, f =>
                {
                    // The second combo box holds the data bits. The item is the integer 7, not a
                    // string.
                    f.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<ComboBox>().ElementAt(1).SelectedItem = 7;
                    ((Button)f.AcceptButton).PerformClick();
                }))
                    Get<ToolStripMenuItem>(control, "changeSettingsToolStripMenuItem").PerformClick();
                peer.Accept();
                Assert.Equal(7, serial.AdvancedSettings.DataBits);
                // Changing the data bits leaves the baud rate chosen earlier unchanged.
                Assert.Equal(115200, serial.AdvancedSettings.BaudRate);
            }
        }

        //A port this machine has (if any): SerialConnection opens it with the advanced settings
        var port = System.IO.Ports.SerialPort.GetPortNames().FirstOrDefault(name =>
        {
            // A port counts only if it opens. The probe closes it again before the form opens it.
            try { using (var p = new System.IO.Ports.SerialPort(name)) p.Open(); return true; }
            catch { return false; }
        });
        // Without a usable port, the rest of the test is skipped.
        if (port == null)
            return;
        using (var form = Open(Serial(port), out var control))
        {
            PumpUntil(() => Get<ToolStrip>(control, "toolStrip1").Visible, "the connected state");
            var session = Get<object>(control, "_terminal");
            // The opened SerialPort is read through reflection to check the settings it was opened
            // with.
            var opened = ((SerialStreamAdapter)session.GetType().GetProperty("SerialPortStream").GetValue(session)).Port;
            Assert.True(opened.IsOpen);
            Assert.Equal(port, opened.PortName);
            Assert.Equal(9600, opened.BaudRate);
            Assert.Equal(System.IO.Ports.Parity.Even, opened.Parity);
            Assert.Equal(System.IO.Ports.Handshake.XOnXOff, opened.Handshake);
        }
    }

    [Fact]
    public void SavedSerialConnection_FileNameIsValidForADevicePath()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rawstore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var settings = Serial("/dev/ttyUSB0");
            ((DeviceTerminalSettings.ConnectionSettings.Serial)settings.Connection).DeviceDescription = "FTDI";
            // The device path contains '/', which the saved file's name must cope with. A fresh
            // store reloads it from the same directory.
            new ConnectionStore(dir).SaveRaw(new RawConnectionSettings { Settings = settings });
            var loaded = new ConnectionStore(dir).RawConnections.Single();
            Assert.Equal("/dev/ttyUSB0", ((DeviceTerminalSettings.ConnectionSettings.Serial)loaded.Settings.Connection).ComPortName);
            Assert.Equal(9600, ((DeviceTerminalSettings.ConnectionSettings.Serial)loaded.Settings.Connection).AdvancedSettings.BaudRate);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
