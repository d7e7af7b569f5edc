/*
 * A user control that runs a terminal session against a serial or TCP device and shows its traffic
 * either as text in a terminal emulator or as bytes in a hex view. ApplySettings stores the
 * settings, builds a connection factory from them, styles both views and calls Connect, which
 * replaces any running TerminalSession and subscribes to its events. Received data flows through
 * _terminal_DataReceived into whichever view HexMode selects. Typed, pasted, file and hex-box
 * input is written back through the same session, and state changes switch between a
 * connecting/failed overlay and the toolbar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using VisualTTY.DeviceTerminal;

public class DeviceTerminalControl : BaseContainerControl
{
    #region Private fields

    /// <summary>
    /// Built by ApplySettings only for serial or TCP settings; Connect calls GetSource on it
    /// unchecked, so ApplySettings must have set it first.
    /// </summary>
    private IProviderSource _streamProvider;
    /// <summary>
    /// The live session, or null after Disconnect or before the first Connect; each Connect
    /// disposes the previous one.
    /// </summary>
    private TerminalSession _terminal;

    private DeviceTerminalSettings _settings;

    /// <summary>
    /// One brush shared by the hex view's local data and the echo override in
    /// terminalEmulatorControl1_DataSent, so both show locally sent data in the same color.
    /// </summary>
    private Brush _localOutputColor;

    private bool _hexMode = false;

    /// <summary>
    /// Passed as the session's delay argument, in milliseconds, when a serial port is reopened
    /// after its baud rate or advanced settings change.
    /// </summary>
    private const int SERIAL_CHANGE_BAUDRATE_TIMEOUT = 1000;

    #endregion

    #region Designer fields

    private IContainer components;
    private TerminalEmulator terminalEmulatorControl1;
    private Panel panel1;
    private Label lblConnecting;
    private ProgressBar progressBar1;
    private ToolStrip toolStrip1;
    private ToolStripButton btnDisconnect;
    private ToolStripLabel lblConnection;
    private ToolStripButton btnReconnect;
    private LinkLabel linkLabel1;
    private ToolStripSplitButton btnSend;
    private ToolStripTextBox txtHexInput;
    private ToolStripLabel lblSend;
    private ToolStripMenuItem sendAsHEXToolStripMenuItem;
    private ToolStripMenuItem sendImmediatelyToolStripMenuItem;
    private HexTerminalControl hexTerminalControl1;
    private ToolStripButton toolStripButton1;
    private ToolStripButton toolStripButton3;
    private ToolStripButton toolStripButton2;
    private OpenFileDialog openFileDialog1;
    private SaveFileDialog saveFileDialog1;
    private ContextMenuStrip contextMenuStrip1;
    private ToolStripMenuItem copyAllToolStripMenuItem;
    private ToolStripMenuItem pasteToolStripMenuItem;
    private ToolStripDropDownButton toolStripDropDownButton1;
    private ToolStripMenuItem terminalTypeToolStripMenuItem;
    private ToolStripMenuItem asciiToolStripMenuItem;
    private ToolStripMenuItem hEXToolStripMenuItem;
    private ToolStripMenuItem echoTypedCharactersToolStripMenuItem;
    private ToolStripMenuItem changeSettingsToolStripMenuItem;
    private ToolStripLabel toolStripLabel2;
    private ToolStripComboBox cbBaudRate;

    #endregion

    /// <summary>
    /// The connecting/failed overlay is brought to the front so that, when visible, it covers both
    /// terminal views; the session itself is disposed from the Disposed event, not from
    /// Dispose(bool).
    /// </summary>
    public DeviceTerminalControl()
    {
        InitializeComponent();

        BaseForm2.DoubleBuffered(toolStrip1, true);

        Disposed += DeviceTerminalControl_Disposed;
        panel1.BringToFront();
        toolStrip1.SendToBack();
    }

    private void DeviceTerminalControl_Disposed(object sender, EventArgs e)
    {
        _terminal?.Dispose();
    }

    public bool HexMode
    {
        get { return _hexMode; }
        // Exactly one of the two views is visible, the two menu items act as a radio pair, and the
        // hex send box, its label and Send button appear only in hex mode.
        set
        {
            _hexMode = value;
            hexTerminalControl1.Visible = value;
            terminalEmulatorControl1.Visible = !value;
            asciiToolStripMenuItem.Checked = !value;
            hEXToolStripMenuItem.Checked = value;
            lblSend.Visible = txtHexInput.Visible = btnSend.Visible = value;
        }
    }

    #region Helpers
    /// <summary>
    /// Maps the line ending used as the emulator's Enter sequence; any other enum value yields
    /// null.
    /// </summary>
    private static string TranslateType(DeviceTerminalSettings.LineEndingType type)
    {
        switch (type)
        {
            case DeviceTerminalSettings.LineEndingType.LF:
                return "\n";
            case DeviceTerminalSettings.LineEndingType.CR:
                return "\r";
            case DeviceTerminalSettings.LineEndingType.CRLF:
                return "\r\n";
        }
        return null;
    }

    /// <summary>
    /// Returns a delegate instead of a connection, so a fresh SerialConnection or TcpConnection is
    /// built each time the factory is asked for a source; unknown settings types give null.
    /// </summary>
    internal static ConnectionFactory.ConnectionArgs GetConnectionArgs(DeviceTerminalSettings.ConnectionSettings deviceInfo)
    {
        if (deviceInfo is DeviceTerminalSettings.ConnectionSettings.Serial serial)
        {
            return () => new SerialConnection(serial);
        }
        if (deviceInfo is DeviceTerminalSettings.ConnectionSettings.Tcp tcp)
        {
            return () => new TcpConnection(tcp);
        }
        return null;
    }

    /// <summary>
    /// Order matters: _settings is stored before HexMode and the handlers read it, and Connect runs
    /// last so the session starts on a fully styled control.
    /// </summary>
    public void ApplySettings(DeviceTerminalSettings deviceInfo)
    {
        _settings = deviceInfo;

        var resourceProvider = GetConnectionArgs(deviceInfo.Connection);
        if(resourceProvider != null)
            _streamProvider = new ConnectionFactory(resourceProvider);

        toolStripLabel2.Visible = cbBaudRate.Visible = (deviceInfo.Connection is DeviceTerminalSettings.ConnectionSettings.Serial);
        var serialSettings = (deviceInfo.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.AdvancedSettings;
        if (serialSettings != null)
        {
            cbBaudRate.Text = serialSettings.BaudRate.ToString();
        }
        terminalEmulatorControl1.BackColor = hexTerminalControl1.BackColor = deviceInfo.Colors.Background;
        terminalEmulatorControl1.ForeColor = hexTerminalControl1.ForeColor = deviceInfo.Colors.Text;
        terminalEmulatorControl1.EnterSequence = TranslateType(deviceInfo.LineEnding);

        _localOutputColor = hexTerminalControl1.LocalDataBrush = new SolidBrush(_settings.Colors.Echo);

        HexMode = _settings.DisplayMode != DeviceTerminalSettings.CharacterDisplayMode.ASCII;
        echoTypedCharactersToolStripMenuItem.Checked = _settings.EchoTypedCharacters;

        // Hex send options are copied only when the settings open in hex mode; switching to hex
        // later keeps the menu's current checks.
        if (_hexMode)
        {
            hexTerminalControl1.TerminalSettings = deviceInfo.HexSettings;
            sendAsHEXToolStripMenuItem.Checked = deviceInfo.HexSettings.SendAsHex;
            sendImmediatelyToolStripMenuItem.Checked = deviceInfo.HexSettings.AutoSend;
        }

        changeSettingsToolStripMenuItem.Visible = _settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial;
        
        Connect();
    }

    /// <summary>
    /// clear=false keeps the screen across a serial reconfiguration; delay is handed unchanged to
    /// the new session. After disposing an old session the thread sleeps 300 ms before a new source
    /// is requested.
    /// </summary>
    private void Connect(bool clear = true, int delay = 0)
    {
        if (_terminal != null)
        {
            _terminal.Dispose();
            Thread.Sleep(300);
        }
        _terminal = null;
        if (clear)
        {
            terminalEmulatorControl1.ResetScreen();
        }
        
        var stream = _streamProvider.GetSource();
        lblConnection.Text = @"Connected to " + stream.GetEndpoint(true);
        // The calling thread's SynchronizationContext is passed in; Connect is reached from
        // ApplySettings and UI handlers.
        _terminal = new TerminalSession(stream, SynchronizationContext.Current, delay, null);
        // Handlers are attached before Start so no event raised by the starting session is missed.
        _terminal.DataReceived += _terminal_DataReceived;
        _terminal.StateChanged += _terminal_StateChanged;
        _terminal.QueueChanged += _terminal_QueueChanged;
        _terminal.Start();
    }

    private void _terminal_QueueChanged(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// The first switch decides layout, the second text and colors. Connecting and Failed hide the
    /// toolbar behind the overlay, with the marquee bar while connecting and the "Try again" link
    /// on failure; every other state shows the toolbar, with Disconnect only while Connected and
    /// Reconnect otherwise.
    /// </summary>
    private void _terminal_StateChanged(object sender, ConnectionStateEnum connectionState, string description)
    {
        switch (connectionState)
        {
            case ConnectionStateEnum.Connecting:
            case ConnectionStateEnum.Failed:
                panel1.Visible = true;
                toolStrip1.Visible = false;

                progressBar1.Visible = connectionState == ConnectionStateEnum.Connecting;
                linkLabel1.Visible = connectionState != ConnectionStateEnum.Connecting;

                break;
            default:
                panel1.Visible = false;
                toolStrip1.Visible = true;

                btnReconnect.Visible = connectionState != ConnectionStateEnum.Connected;
                btnDisconnect.Visible = connectionState == ConnectionStateEnum.Connected;
                break;
        }

        switch (connectionState)
        {
            case ConnectionStateEnum.Connecting:
                lblConnecting.Text = description;
                break;

            // A closed connection freezes the caret and hex auto-scroll and repaints both views in
            // the Disconnected color until a later Connected state restores them.
            case ConnectionStateEnum.Disconnected:
                terminalEmulatorControl1.CaretSuspended = hexTerminalControl1.SuspendAutoScroll = true;
                terminalEmulatorControl1.BackColor = hexTerminalControl1.BackColor = _settings.Colors.Disconnected;
                lblConnection.Text = lblConnecting.Text = @"Connection closed";
                break;
            
            case ConnectionStateEnum.Failed:
                lblConnecting.Text = $"Connection failed: {description}";
                break;
            
            case ConnectionStateEnum.Connected:
                terminalEmulatorControl1.BackColor = hexTerminalControl1.BackColor = _settings.Colors.Background;
                terminalEmulatorControl1.CaretSuspended = hexTerminalControl1.SuspendAutoScroll = false;
                break;
        }
    }

    /// <summary>
    /// Opens a throwaway connection only to read its endpoint description; the using block disposes
    /// it even if Open throws.
    /// </summary>
    public static string QueryConnectionInfo(DeviceTerminalSettings.ConnectionSettings connectionSettings)
    {
        var provider = GetConnectionArgs(connectionSettings);
        if (provider == null)
        {
            throw new Exception("Connection type not specified");
        }
        using (var connection = new ConnectionFactory(provider).GetSource())
        {
            if(connection == null)
                throw new Exception("Unspecified error");
            connection.Open(null);
            return connection.GetEndpoint(true);
        }
    }

    /// <summary>
    /// Hex mode passes raw bytes with the local flag false; text mode decodes as ASCII and, if
    /// TreatLFAsCRLF is set, turns each "\n" into "\r\n" before writing.
    /// </summary>
    private void _terminal_DataReceived(object sender, byte[] buffer, int count)
    {
        if (HexMode)
        {
            hexTerminalControl1.HandleIncomingData(buffer, count, false);
        }
        else
        {
            var data = Encoding.ASCII.GetString(buffer, 0, count);
            if (_settings != null && _settings.TreatLFAsCRLF)
            {
                data = data.Replace("\n", "\r\n");
            }
            terminalEmulatorControl1.WriteText(data);
        }
    }
    #endregion

    #region Terminal Interfacing
    /// <summary>
    /// Bytes go to the session first; echo follows only when enabled, in text mode, and for
    /// keyboard rather than mouse input.
    /// </summary>
    private void terminalEmulatorControl1_DataSent(object sender, byte[] data, TerminalEmulator.SendSource type)
    {
        _terminal?.Write(data, data.Length);

        if (_settings.EchoTypedCharacters && type != TerminalEmulator.SendSource.Mouse && !HexMode)
        {
            // The current style is swapped for one with the echo brush and restored afterwards, so
            // device output keeps its own colors.
            var style = terminalEmulatorControl1.currentStyle;
            var echoStyle = style;
            echoStyle.Customization = new TerminalEmulatorControl.TextCell.CellBrushOverride { Brush = _localOutputColor };
            terminalEmulatorControl1.currentStyle = echoStyle;
            var text = Encoding.ASCII.GetString(data);
            // A lone line ending moves the cursor back to column 0 and down one line instead of
            // inserting control characters.
            if (text == "\r" || text == "\n" || text == "\r\n")
            {
                terminalEmulatorControl1.MoveCursor(-terminalEmulatorControl1.CursorPosition.X, 1, true);
            }
            else
            {
                terminalEmulatorControl1.InsertText(text, true);
            }
            terminalEmulatorControl1.currentStyle = style;
        }
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        Connect();
    }

    private void btnDisconnect_Click(object sender, EventArgs e)
    {
        Disconnect();
    }

    private void btnReconnect_Click(object sender, EventArgs e)
    {
        Connect();
    }

    /// <summary>
    /// Returns the digit's value 0..15, case-insensitively, or -1; for example 'B' lowers to 'b' at
    /// index 11.
    /// </summary>
    private static int ParseHexCharacter(char character)
    {
        char[] hex = "0123456789abcdef".ToCharArray();
        for (int i = 0; i < 16; i++)
        {
            if (hex[i] == Char.ToLowerInvariant(character))
            {
                return i;
            }
        }

        return -1;
    }
    /// <summary>
    /// Reads hex in groups of at most two digits; a space or a third digit closes the current
    /// group. Trace "1 2a3": '1' gives 1, the space emits 0x01, "2a" builds 0x2A, '3' emits 0x2A
    /// and starts 3, and the end emits 0x03. Repeated spaces add nothing, an empty string yields an
    /// empty array, and any other character throws ArgumentException.
    /// </summary>
    private static byte[] ParseHexString(string hex_string)
    {
        var data = new List<byte>();

        UInt16 current = 0;
        int count = 0;

        foreach (var character in hex_string.ToCharArray())
        {
            if (character == ' ')
            {
                if (count > 0)
                {
                    data.Add((byte)current);
                    count = 0;
                    current = 0;
                }
            }
            else
            {
                int x = ParseHexCharacter(character);
                if (x == -1)
                {
                    throw new ArgumentException("Invalid HEX character: " + character);
                }

                if (count >= 2)
                {
                    data.Add((byte)current);
                    count = 0;
                    current = 0;
                }

                // With count capped at two before this line, current never exceeds 0xFF.
                current = (byte)((current << 4) | x);
                count += 1;
            }
        }

        if (count > 0)
        {
            data.Add((byte)current);
            count = 0;
            current = 0;
        }

        return data.ToArray();
    }

    #endregion

    /// <summary>
    /// Called by the button, by Enter in the hex box and by send-as-you-type. Parse and write
    /// errors end in a message box and leave the text in place.
    /// </summary>
    private void btnSend_ButtonClick(object sender, EventArgs e)
    {
        if (!btnSend.Enabled)
            return;
        try
        {
            byte[] hexData;

            if (sendAsHEXToolStripMenuItem.Checked)
            {
                hexData = ParseHexString(txtHexInput.Text);
            }
            else
            {
                hexData = System.Text.Encoding.ASCII.GetBytes(txtHexInput.Text);
            }

            _terminal.Write(hexData, hexData.Length);

            // Echoed data is passed with the local flag true so the hex view draws it with the
            // echo brush.
            if (_settings.EchoTypedCharacters)
                hexTerminalControl1.HandleIncomingData(hexData, hexData.Length, true);

            // Holding Alt keeps the text for resending; otherwise clearing it raises TextChanged
            // again with empty input, which sends nothing.
            if ((Control.ModifierKeys & Keys.Alt) == 0)
                txtHexInput.Text = "";
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void sendAsHEXToolStripMenuItem_Click(object sender, EventArgs e)
    {
        sendAsHEXToolStripMenuItem.Checked = !sendAsHEXToolStripMenuItem.Checked;
    }

    private void txtHexInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            btnSend_ButtonClick(sender, e);
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// In hex mode a send happens once the trimmed text holds two characters or ends with a space:
    /// "4" waits, "41" sends 0x41, "4 " sends 0x04. In text mode every non-empty change sends, so
    /// each typed character goes out at once.
    /// </summary>
    private void txtHexInput_TextChanged(object sender, EventArgs e)
    {
        if (sendImmediatelyToolStripMenuItem.Checked)
        {
            if (sendAsHEXToolStripMenuItem.Checked)
            {
                var input = txtHexInput.Text.TrimStart();

                if (input.Length >= 2 ||
                    input.EndsWith(" "))
                {
                    btnSend_ButtonClick(null, null);
                }
            }
            else
            {
                if (txtHexInput.Text.Length > 0)
                {
                    btnSend_ButtonClick(null, null);
                }
            }
        }
    }

    /// <summary>
    /// Keys typed into the hex view with codes 32..122 are appended to the send box, only hex
    /// digits when sending as hex; the append raises TextChanged and so may send at once. Focus
    /// then moves to the box.
    /// </summary>
    private void hexTerminalControl1_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (e.KeyChar >= 32 &&
            e.KeyChar <= 122)
        {
            if ((!sendAsHEXToolStripMenuItem.Checked) || ParseHexCharacter(e.KeyChar) != -1)
            {
                txtHexInput.Text += e.KeyChar;
                txtHexInput.SelectionStart = txtHexInput.Text.Length;
                txtHexInput.SelectionLength = 0;
            }
        }

        txtHexInput.Focus();
    }

    private void sendImmediatelyToolStripMenuItem_Click(object sender, EventArgs e)
    {
        sendImmediatelyToolStripMenuItem.Checked = !sendImmediatelyToolStripMenuItem.Checked;
    }

    /// <summary>
    /// While sending as hex, only hex digits, backspace (8) and space reach the box.
    /// </summary>
    private void txtHexInput_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (sendAsHEXToolStripMenuItem.Checked)
        {
            if (ParseHexCharacter(e.KeyChar) == -1 &&
                e.KeyChar != 8 &&
                e.KeyChar != ' ')
            {
                e.Handled = true;
            }
        }
    }

    private void toolStripButton1_Click(object sender, EventArgs e)
    {
        ClearOutput();
    }

    /// <summary>
    /// Clears both views whatever the current mode.
    /// </summary>
    public void ClearOutput()
    {
        terminalEmulatorControl1.ResetScreen();
        hexTerminalControl1.ClearLog();
    }

    /// <summary>
    /// Hex mode saves the hex view's LastDataReceived bytes; text mode saves the emulator's text.
    /// </summary>
    private void toolStripButton2_Click(object sender, EventArgs e)
    {
        if (saveFileDialog1.ShowDialog() == DialogResult.OK)
        {
            try
            {
                if (HexMode)
                {
                    File.WriteAllBytes(saveFileDialog1.FileName, hexTerminalControl1.LastDataReceived);
                }
                else
                {
                    File.WriteAllText(saveFileDialog1.FileName, terminalEmulatorControl1.Text);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// The file goes out unchanged as raw bytes; only the hex view echoes it.
    /// </summary>
    private void toolStripButton3_Click(object sender, EventArgs e)
    {
        if (openFileDialog1.ShowDialog() == DialogResult.OK)
        {
            try
            {
                var binaryData = File.ReadAllBytes(openFileDialog1.FileName);
                _terminal.Write(binaryData, binaryData.Length);

                if (HexMode && _settings.EchoTypedCharacters)
                    hexTerminalControl1.HandleIncomingData(binaryData, binaryData.Length, true);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private void copyAllToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (HexMode)
        {
            Clipboard2.SetClipboardText(this.Handle, hexTerminalControl1.Hexadecimal);
        }
        else
        {
            Clipboard2.SetClipboardText(this.Handle, terminalEmulatorControl1.Text);
        }
    }

    /// <summary>
    /// Clipboard text is sent as ASCII, so characters outside ASCII become '?' before writing.
    /// </summary>
    private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
    {
        try
        {
            var clipboardString = Clipboard2.GetClipboardText(this.Handle);
            var binaryData = System.Text.Encoding.ASCII.GetBytes(clipboardString);
            _terminal.Write(binaryData, binaryData.Length);

            if (HexMode && _settings.EchoTypedCharacters)
                hexTerminalControl1.HandleIncomingData(binaryData, binaryData.Length, true);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void cbASCII_Click(object sender, EventArgs e)
    {
        HexMode = false;
    }

    private void cbHEX_Click(object sender, EventArgs e)
    {
        HexMode = true;
    }

    /// <summary>
    /// Writes the new state into _settings as well as the menu check, since the send paths read
    /// _settings.EchoTypedCharacters.
    /// </summary>
    private void echoTypedCharactersToolStripMenuItem_Click(object sender, EventArgs e)
    {
        _settings.EchoTypedCharacters = echoTypedCharactersToolStripMenuItem.Checked = !echoTypedCharactersToolStripMenuItem.Checked;
    }

    /// <summary>
    /// Acts only when a session exists and its MatchesEndpoint accepts description; the
    /// Disconnected state is raised directly because the disposed session is detached from its
    /// handlers.
    /// </summary>
    public void Disconnect(string description = null)
    {
        if (_terminal?.MatchesEndpoint(description) ?? false)
        {
            _terminal.Dispose();
            _terminal = null;
            _terminal_StateChanged(null, ConnectionStateEnum.Disconnected, null);
        }
    }

    /// <summary>
    /// Only serial connections have this dialog; on OK the settings are replaced and the port
    /// reopened without clearing the screen.
    /// </summary>
    private void btnAdvancedSettings_Click(object sender, EventArgs e)
    {
        var connection = _settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
        if (connection == null)
            return;
        using (var f = new AdvancedSerialDialog(connection.AdvancedSettings, connection.ComPortName))
        {
            if (f.ShowModal() == DialogResult.OK)
            {
                connection.AdvancedSettings = f.Settings;
                Connect(false, SERIAL_CHANGE_BAUDRATE_TIMEOUT);
            }
        }
    }

    private void cbBaudRate_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            UpdateSerialBaudRate(cbBaudRate.Text);
        }
    }

    private void cbBaudRate_SelectedIndexChanged(object sender, EventArgs e)
    {
        UpdateSerialBaudRate(cbBaudRate.Text);
    }

    /// <summary>
    /// Non-numeric text is ignored, and an unchanged rate returns early, so Enter, Leave and
    /// selection firing for the same value reconnect at most once.
    /// </summary>
    private void UpdateSerialBaudRate(string baudRateText)
    {
        if (int.TryParse(baudRateText, out var v))
        {
            var connection = _settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
            if (connection == null)
                return;

            // Missing advanced settings are created with their defaults so the new rate has
            // somewhere to live.
            if (connection.AdvancedSettings == null)
                connection.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
            if (connection.AdvancedSettings.BaudRate == v)
                return;
            
            connection.AdvancedSettings.BaudRate = v;
            Connect(false, SERIAL_CHANGE_BAUDRATE_TIMEOUT);
        }
    }

    private void cbBaudRate_Leave(object sender, EventArgs e)
    {
        UpdateSerialBaudRate(cbBaudRate.Text);
    }

    /// <summary>
    /// Disposes only the designer container; the session is disposed by the Disposed handler set in
    /// the constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Designer-built layout: it creates and wires every child control, starts both send options
    /// checked and the overlay hidden, and adds the toolbar, both views and the overlay to this
    /// control.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceTerminalControl));
        HighlightPalette highlightPalette1 = new HighlightPalette();
        this.panel1 = new System.Windows.Forms.Panel();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
        this.lblConnecting = new System.Windows.Forms.Label();
        this.toolStrip1 = new System.Windows.Forms.ToolStrip();
        this.lblConnection = new System.Windows.Forms.ToolStripLabel();
        this.btnDisconnect = new System.Windows.Forms.ToolStripButton();
        this.btnReconnect = new System.Windows.Forms.ToolStripButton();
        this.btnSend = new System.Windows.Forms.ToolStripSplitButton();
        this.sendAsHEXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.sendImmediatelyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.txtHexInput = new System.Windows.Forms.ToolStripTextBox();
        this.lblSend = new System.Windows.Forms.ToolStripLabel();
        this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
        this.toolStripButton3 = new System.Windows.Forms.ToolStripButton();
        this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
        this.toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
        this.terminalTypeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.asciiToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.hEXToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.echoTypedCharactersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.changeSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
        this.cbBaudRate = new System.Windows.Forms.ToolStripComboBox();
        this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.copyAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.pasteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
        this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
        this.hexTerminalControl1 = new HexTerminalControl();
        this.terminalEmulatorControl1 = new TerminalEmulator();
        this.panel1.SuspendLayout();
        this.toolStrip1.SuspendLayout();
        this.contextMenuStrip1.SuspendLayout();
        this.SuspendLayout();
        // 
        // panel1
        // 
        this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.panel1.Controls.Add(this.linkLabel1);
        this.panel1.Controls.Add(this.progressBar1);
        this.panel1.Controls.Add(this.lblConnecting);
        this.panel1.Location = new System.Drawing.Point(0, 0);
        this.panel1.Name = "pnlConnectionInProgress";
        this.panel1.Size = new System.Drawing.Size(634, 236);
        this.panel1.TabIndex = 1;
        this.panel1.Visible = false;
        // 
        // linkLabel1
        // 
        this.linkLabel1.Anchor = System.Windows.Forms.AnchorStyles.None;
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.linkLabel1.Location = new System.Drawing.Point(266, 123);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(88, 24);
        this.linkLabel1.TabIndex = 2;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Try again";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // progressBar1
        // 
        this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
        this.progressBar1.Location = new System.Drawing.Point(65, 123);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new System.Drawing.Size(505, 23);
        this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        this.progressBar1.TabIndex = 1;
        // 
        // lblConnecting
        // 
        this.lblConnecting.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
        this.lblConnecting.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblConnecting.Location = new System.Drawing.Point(3, 90);
        this.lblConnecting.Name = "lblConnecting";
        this.lblConnecting.Size = new System.Drawing.Size(628, 30);
        this.lblConnecting.TabIndex = 0;
        this.lblConnecting.Text = "Connecting...";
        this.lblConnecting.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // toolStrip1
        // 
        this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.lblConnection,
        this.btnDisconnect,
        this.btnReconnect,
        this.btnSend,
        this.txtHexInput,
        this.lblSend,
        this.toolStripButton1,
        this.toolStripButton3,
        this.toolStripButton2,
        this.toolStripDropDownButton1,
        this.toolStripLabel2,
        this.cbBaudRate});
        this.toolStrip1.Location = new System.Drawing.Point(0, 0);
        this.toolStrip1.Name = "toolStrip1";
        this.toolStrip1.Size = new System.Drawing.Size(634, 25);
        this.toolStrip1.TabIndex = 3;
        this.toolStrip1.Text = "Paste binary file";
        // 
        // lblConnection
        // 
        this.lblConnection.Name = "lblConnection";
        this.lblConnection.Size = new System.Drawing.Size(65, 22);
        this.lblConnection.Text = "Connected";
        // 
        // btnDisconnect
        // 
        this.btnDisconnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnDisconnect.Image = ((System.Drawing.Image)(resources.GetObject("btnDisconnect.Image")));
        this.btnDisconnect.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnDisconnect.Name = "btnDisconnect";
        this.btnDisconnect.Size = new System.Drawing.Size(23, 22);
        this.btnDisconnect.Text = "Disconnect";
        this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
        // 
        // btnReconnect
        // 
        this.btnReconnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnReconnect.Image = ((System.Drawing.Image)(resources.GetObject("btnReconnect.Image")));
        this.btnReconnect.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnReconnect.Name = "btnReconnect";
        this.btnReconnect.Size = new System.Drawing.Size(23, 22);
        this.btnReconnect.Text = "Reconnect";
        this.btnReconnect.Click += new System.EventHandler(this.btnReconnect_Click);
        // 
        // btnSend
        // 
        this.btnSend.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
        this.btnSend.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.btnSend.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.sendAsHEXToolStripMenuItem,
        this.sendImmediatelyToolStripMenuItem});
        this.btnSend.Image = ((System.Drawing.Image)(resources.GetObject("btnSend.Image")));
        this.btnSend.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.btnSend.Name = "btnSend";
        this.btnSend.Size = new System.Drawing.Size(32, 22);
        this.btnSend.Text = "Send";
        this.btnSend.ButtonClick += new System.EventHandler(this.btnSend_ButtonClick);
        // 
        // sendAsHEXToolStripMenuItem
        // 
        this.sendAsHEXToolStripMenuItem.Checked = true;
        this.sendAsHEXToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.sendAsHEXToolStripMenuItem.Name = "sendAsHEXToolStripMenuItem";
        this.sendAsHEXToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
        this.sendAsHEXToolStripMenuItem.Text = "Send as HEX";
        this.sendAsHEXToolStripMenuItem.Click += new System.EventHandler(this.sendAsHEXToolStripMenuItem_Click);
        // 
        // sendImmediatelyToolStripMenuItem
        // 
        this.sendImmediatelyToolStripMenuItem.Checked = true;
        this.sendImmediatelyToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.sendImmediatelyToolStripMenuItem.Name = "sendImmediatelyToolStripMenuItem";
        this.sendImmediatelyToolStripMenuItem.Size = new System.Drawing.Size(163, 22);
        this.sendImmediatelyToolStripMenuItem.Text = "Send as you type";
        this.sendImmediatelyToolStripMenuItem.Click += new System.EventHandler(this.sendImmediatelyToolStripMenuItem_Click);
        // 
        // txtHexInput
        // 
        this.txtHexInput.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
        this.txtHexInput.Name = "txtHexInput";
        this.txtHexInput.Size = new System.Drawing.Size(100, 25);
        this.txtHexInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtHexInput_KeyDown);
        this.txtHexInput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtHexInput_KeyPress);
        this.txtHexInput.TextBox.TextChanged += new System.EventHandler(this.txtHexInput_TextChanged);
        // 
        // lblSend
        // 
        this.lblSend.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
        this.lblSend.Name = "lblSend";
        this.lblSend.Size = new System.Drawing.Size(72, 22);
        this.lblSend.Text = "Send values:";
        // 
        // toolStripButton1
        // 
        this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
        this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.toolStripButton1.Name = "toolStripButton1";
        this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
        this.toolStripButton1.Text = "Clear contents";
        this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
        // 
        // toolStripButton3
        // 
        this.toolStripButton3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.toolStripButton3.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton3.Image")));
        this.toolStripButton3.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.toolStripButton3.Name = "toolStripButton3";
        this.toolStripButton3.Size = new System.Drawing.Size(23, 22);
        this.toolStripButton3.Text = "Send a binary file";
        this.toolStripButton3.Click += new System.EventHandler(this.toolStripButton3_Click);
        // 
        // toolStripButton2
        // 
        this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
        this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.toolStripButton2.Name = "toolStripButton2";
        this.toolStripButton2.Size = new System.Drawing.Size(23, 22);
        this.toolStripButton2.Text = "Save output to file";
        this.toolStripButton2.Click += new System.EventHandler(this.toolStripButton2_Click);
        // 
        // toolStripDropDownButton1
        // 
        this.toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        this.toolStripDropDownButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.terminalTypeToolStripMenuItem,
        this.echoTypedCharactersToolStripMenuItem,
        this.changeSettingsToolStripMenuItem});
        this.toolStripDropDownButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripDropDownButton1.Image")));
        this.toolStripDropDownButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.toolStripDropDownButton1.Name = "toolStripDropDownButton1";
        this.toolStripDropDownButton1.Size = new System.Drawing.Size(29, 22);
        this.toolStripDropDownButton1.Text = "Settings";
        // 
        // terminalTypeToolStripMenuItem
        // 
        this.terminalTypeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.asciiToolStripMenuItem,
        this.hEXToolStripMenuItem});
        this.terminalTypeToolStripMenuItem.Name = "terminalTypeToolStripMenuItem";
        this.terminalTypeToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
        this.terminalTypeToolStripMenuItem.Text = "Terminal type";
        // 
        // asciiToolStripMenuItem
        // 
        this.asciiToolStripMenuItem.Name = "cbASCII";
        this.asciiToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
        this.asciiToolStripMenuItem.Text = "ASCII";
        this.asciiToolStripMenuItem.Click += new System.EventHandler(this.cbASCII_Click);
        // 
        // hEXToolStripMenuItem
        // 
        this.hEXToolStripMenuItem.Name = "cbHEX";
        this.hEXToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
        this.hEXToolStripMenuItem.Text = "HEX";
        this.hEXToolStripMenuItem.Click += new System.EventHandler(this.cbHEX_Click);
        // 
        // echoTypedCharactersToolStripMenuItem
        // 
        this.echoTypedCharactersToolStripMenuItem.Name = "echoTypedCharactersToolStripMenuItem";
        this.echoTypedCharactersToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
        this.echoTypedCharactersToolStripMenuItem.Text = "Echo typed characters";
        this.echoTypedCharactersToolStripMenuItem.Click += new System.EventHandler(this.echoTypedCharactersToolStripMenuItem_Click);
        // 
        // changeSettingsToolStripMenuItem
        // 
        this.changeSettingsToolStripMenuItem.Name = "changeSettingsToolStripMenuItem";
        this.changeSettingsToolStripMenuItem.Size = new System.Drawing.Size(190, 22);
        this.changeSettingsToolStripMenuItem.Text = "Connection settings...";
        this.changeSettingsToolStripMenuItem.Click += new System.EventHandler(this.btnAdvancedSettings_Click);
        // 
        // toolStripLabel2
        // 
        this.toolStripLabel2.Name = "lblBaudRate";
        this.toolStripLabel2.Size = new System.Drawing.Size(60, 22);
        this.toolStripLabel2.Text = "Baud rate:";
        // 
        // cbBaudRate
        // 
        this.cbBaudRate.Items.AddRange(new object[] {
        "1200",
        "2400",
        "4800",
        "9600",
        "19200",
        "38400",
        "57600",
        "74880",
        "115200"});
        this.cbBaudRate.Name = "cbBaudRate";
        this.cbBaudRate.Size = new System.Drawing.Size(121, 25);
        this.cbBaudRate.SelectedIndexChanged += new System.EventHandler(this.cbBaudRate_SelectedIndexChanged);
        this.cbBaudRate.Leave += new System.EventHandler(this.cbBaudRate_Leave);
        this.cbBaudRate.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cbBaudRate_KeyDown);
        // 
        // contextMenuStrip1
        // 
        this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.copyAllToolStripMenuItem,
        this.pasteToolStripMenuItem});
        this.contextMenuStrip1.Name = "contextMenuStrip1";
        this.contextMenuStrip1.Size = new System.Drawing.Size(118, 48);
        // 
        // copyAllToolStripMenuItem
        // 
        this.copyAllToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("copyAllToolStripMenuItem.Image")));
        this.copyAllToolStripMenuItem.Name = "copyAllToolStripMenuItem";
        this.copyAllToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
        this.copyAllToolStripMenuItem.Text = "Copy all";
        this.copyAllToolStripMenuItem.Click += new System.EventHandler(this.copyAllToolStripMenuItem_Click);
        // 
        // pasteToolStripMenuItem
        // 
        this.pasteToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("pasteToolStripMenuItem.Image")));
        this.pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
        this.pasteToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
        this.pasteToolStripMenuItem.Text = "Paste";
        this.pasteToolStripMenuItem.Click += new System.EventHandler(this.pasteToolStripMenuItem_Click);
        // 
        // openFileDialog1
        // 
        this.openFileDialog1.Filter = "All files|*.*";
        this.openFileDialog1.Title = "Send a binary file";
        // 
        // saveFileDialog1
        // 
        this.saveFileDialog1.Filter = "All files|*.*";
        this.saveFileDialog1.Title = "Save output to a file";
        // 
        // hexTerminalControl1
        // 
        this.hexTerminalControl1.ContextMenuStrip = this.contextMenuStrip1;
        this.hexTerminalControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.hexTerminalControl1.SuspendAutoScroll = false;
        this.hexTerminalControl1.Location = new System.Drawing.Point(0, 0);
        this.hexTerminalControl1.Name = "hexTerminalControl1";
        this.hexTerminalControl1.Size = new System.Drawing.Size(634, 236);
        this.hexTerminalControl1.TabIndex = 4;
        this.hexTerminalControl1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.hexTerminalControl1_KeyPress);
        // 
        // terminalEmulatorControl1
        // 
        this.terminalEmulatorControl1.ActiveScreenIndex = 0;
        this.terminalEmulatorControl1.AutoScroll = true;
        this.terminalEmulatorControl1.AutoWrap = true;
        this.terminalEmulatorControl1.BackColor = System.Drawing.Color.Black;
        this.terminalEmulatorControl1.BellMode = TerminalEmulator.BeepMode.None;
        this.terminalEmulatorControl1.WaveFilePath = null;
        this.terminalEmulatorControl1.NoLeftPadding = false;
        this.terminalEmulatorControl1.ForegroundColor = System.Drawing.Color.White;
        this.terminalEmulatorControl1.HandleDialogKeys = false;
        this.terminalEmulatorControl1.CompositionRectangle = new System.Drawing.Rectangle(0, 0, 0, 0);
        this.terminalEmulatorControl1.IsEditMode = true;
        this.terminalEmulatorControl1.ContextMenuStrip = this.contextMenuStrip1;
        this.terminalEmulatorControl1.TabWidth = 8;
        this.terminalEmulatorControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.terminalEmulatorControl1.IsLayoutDeferred = false;
        this.terminalEmulatorControl1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.terminalEmulatorControl1.ForeColor = System.Drawing.Color.LightGray;
        this.terminalEmulatorControl1.IsReadOnly = true;
        this.terminalEmulatorControl1.FreezeHorizontalScroll = false;
        this.terminalEmulatorControl1.CaretSuspended = false;
        this.terminalEmulatorControl1.SuppressMargins = true;
        this.terminalEmulatorControl1.ShowHorizontalScrollBar = false;
        this.terminalEmulatorControl1.CaptureAltF4 = false;
        this.terminalEmulatorControl1.MaxBufferLength = 0;
        this.terminalEmulatorControl1.ShowLineNumbers = true;
        this.terminalEmulatorControl1.TopLine = 0;
        this.terminalEmulatorControl1.Location = new System.Drawing.Point(0, 0);
        this.terminalEmulatorControl1.SelectionStyle = highlightPalette1;
        this.terminalEmulatorControl1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
        this.terminalEmulatorControl1.LineLimit = 0;
        this.terminalEmulatorControl1.MouseMode = TerminalEmulator.MouseMode2.Off;
        this.terminalEmulatorControl1.Name = "terminalEmulatorControl1";
        this.terminalEmulatorControl1.EnterSequence = null;
        this.terminalEmulatorControl1.OverwriteMode = false;
        ((UndoableEditor)this.terminalEmulatorControl1).IsReadOnly = true;
        this.terminalEmulatorControl1.CaretEnabled = false;
        this.terminalEmulatorControl1.ShowUnrecognizedAsHex = false;
        this.terminalEmulatorControl1.CenterContent = false;
        this.terminalEmulatorControl1.Size = new System.Drawing.Size(634, 236);
        this.terminalEmulatorControl1.SuspendRendering = false;
        this.terminalEmulatorControl1.TabIndex = 0;
        this.terminalEmulatorControl1.TabSize = 4;
        this.terminalEmulatorControl1.ScrollbackLimit = int.MaxValue;
        this.terminalEmulatorControl1.Title = null;
        this.terminalEmulatorControl1.HighlightBinaryDigits = false;
        this.terminalEmulatorControl1.IsModified = false;
        this.terminalEmulatorControl1.ShowVerticalScrollBar = true;
        this.terminalEmulatorControl1.UiDispatcher = null;
        this.terminalEmulatorControl1.DataSent += new TerminalEmulator.DataSentHandler(this.terminalEmulatorControl1_DataSent);
        // 
        // DeviceTerminalControl
        // 
        this.Controls.Add(this.toolStrip1);
        this.Controls.Add(this.hexTerminalControl1);
        this.Controls.Add(this.terminalEmulatorControl1);
        this.Controls.Add(this.panel1);
        this.Name = "DeviceTerminalControl";
        this.Size = new System.Drawing.Size(634, 236);
        this.panel1.ResumeLayout(false);
        this.panel1.PerformLayout();
        this.toolStrip1.ResumeLayout(false);
        this.toolStrip1.PerformLayout();
        this.contextMenuStrip1.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
