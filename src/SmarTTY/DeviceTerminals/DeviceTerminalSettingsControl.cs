/*
 * Maps a terminal configuration covering connection, colors, line endings and display options onto
 * the controls of this panel and back. Each read of TerminalSettings builds a new configuration
 * from the current control state, and its setter writes a configuration into the controls. Control
 * edits reach OnChangeSettings, which raises SettingsChanged, so the setter's own writes raise the
 * event too. Advanced serial settings and the device description have no controls and are kept in
 * fields between the setter and the getter. The test button opens a connection from the current
 * settings and reports the result.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using VisualTTY.DeviceTerminal;
using System.Drawing;
using Config = VisualTTY.DeviceTerminal.DeviceTerminalSettings;
using System.ComponentModel;

public partial class DeviceTerminalSettingsControl : BaseContainerControl
{
	public event EventHandler SettingsChanged;

	/// <summary>
	/// Set by the setter or by the advanced dialog, and copied into each Serial connection the
	/// getter builds.
	/// </summary>
	private Config.ConnectionSettings.Serial.AdvancedSerialPortSettings advancedSerialPortSettings;
	private string deviceDescription;

	public DeviceTerminalSettingsControl()
	{
		InitializeComponent();
		// Checking this fires rbComPort_CheckedChanged, which enables the port combo and the
		// advanced button.
		rbComPort.Checked = true;

		foreach (string portName in SerialPort.GetPortNames())
			cbComPort.Items.Add(portName);

		if (cbComPort.Items.Count > 0)
			cbComPort.SelectedIndex = 0;

		// Runs the setter with a default configuration so the combos, checkboxes and color panels
		// take its values.
		TerminalSettings = new Config();
	}

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Config TerminalSettings
	{
		get
		{
			Config config = new Config();

			if(rbComPort.Checked)
			{
				// The typed text wins so a port missing from the list is kept; the selected item
				// is used only when the text is empty.
				string portName = cbComPort.Text;

				if (portName == "" && cbComPort.SelectedItem != null)
					portName = cbComPort.SelectedItem.ToString();

				config.Connection = new Config.ConnectionSettings.Serial()
				{
					ComPortName = portName,
					AdvancedSettings = advancedSerialPortSettings,
					DeviceDescription = deviceDescription,
				};
			}
			else if (rbTcp.Checked)
			{
				config.Connection = new Config.ConnectionSettings.Tcp()
				{
					Host = txtTcpHost.Text,
					Port = (int)numTcpPort.Value,
				};
			}

			config.EchoTypedCharacters = cbEcho.Checked;
			
			config.Colors = new Config.TerminalColors()
			{
				Background = this.pnlBackgroundColor.BackColor,
				Text = this.pnlIncomingTextColor.BackColor,
				Echo = this.pnlEchoColor.BackColor,
				Disconnected = this.pnlDisconnectedColor.BackColor,
			};

			config.TreatLFAsCRLF = cbTreatLFAsCRLF.Checked;
			// Casts the index straight to the enum, so the item order CR, LF, CRLF must match
			// LineEndingType.
			config.LineEnding = (Config.LineEndingType)cbLineEnding.SelectedIndex;
			
			// Hex settings
			if (cbDisplayMode.SelectedIndex == 0)
			{
				// In text-only mode no HexSettings are written, so the new config keeps its
				// defaults for them.
				config.DisplayMode = Config.CharacterDisplayMode.ASCII;
			}
			else
			{
				config.DisplayMode = Config.CharacterDisplayMode.HEX;
				// Index 2 is text and hex; index 1 is hex only.
				config.HexSettings.ShowTextView = (cbDisplayMode.SelectedIndex == 2);
				config.HexSettings.SendAsHex = (cbSendHex.SelectedIndex == 1);
				config.HexSettings.AutoSend = (cbAutoSend.SelectedIndex == 0);
				config.HexSettings.MaximumBytesPerLine = (int) numBytesPerLine.Value;
				config.HexSettings.BreaksAroundEcho = cbBreaksAroundEcho.Checked;
				if (cbBreaksAfterTimeout.Checked)
				{
					config.HexSettings.TimeoutForAutoBreak = (int)numBreakTimeout.Value;
				}
				else
				{
					// Zero means no timeout breaks; the setter reads zero back as an unchecked
					// box.
					config.HexSettings.TimeoutForAutoBreak = 0;
				}
				
			}

			return config;
		}
		set
		{
			if (value == null)
				value = new Config();

			// Cleared first so that a TCP configuration does not carry serial settings from an
			// earlier value.
			advancedSerialPortSettings = null;

			if (value.Connection is Config.ConnectionSettings.Serial)
			{
				rbComPort.Checked = true;
				cbComPort.Text = ((Config.ConnectionSettings.Serial) value.Connection).ComPortName;
				advancedSerialPortSettings = ((Config.ConnectionSettings.Serial) value.Connection).AdvancedSettings;
				deviceDescription = ((Config.ConnectionSettings.Serial) value.Connection).DeviceDescription;
			}
			else if (value.Connection is Config.ConnectionSettings.Tcp)
			{
				rbTcp.Checked = true;
				txtTcpHost.Text = ((Config.ConnectionSettings.Tcp) value.Connection).Host;
				numTcpPort.Value = ((Config.ConnectionSettings.Tcp) value.Connection).Port;
			}
			cbEcho.Checked = value.EchoTypedCharacters;

			this.pnlBackgroundColor.BackColor = value.Colors.Background;
			this.pnlDisconnectedColor.BackColor = value.Colors.Disconnected;
			this.pnlIncomingTextColor.BackColor = value.Colors.Text;
			this.pnlEchoColor.BackColor = value.Colors.Echo;


			// Picks a hex index for now; the ASCII case is corrected at the end.
			cbDisplayMode.SelectedIndex = value.HexSettings.ShowTextView ? 2 : 1;
			cbAutoSend.SelectedIndex = value.HexSettings.AutoSend ? 0 : 1;

			cbSendHex.SelectedIndex = value.HexSettings.SendAsHex ? 1 : 0;

			// NumericUpDown rejects values outside its range of 0 to 1000.
			this.numBytesPerLine.Value = value.HexSettings.MaximumBytesPerLine;
			this.cbBreaksAroundEcho.Checked = value.HexSettings.BreaksAroundEcho;
			cbLineEnding.SelectedIndex = (int) value.LineEnding;
			cbTreatLFAsCRLF.Checked = value.TreatLFAsCRLF;

			if (value.HexSettings.TimeoutForAutoBreak > 0)
			{
				cbBreaksAfterTimeout.Checked = true;
				this.numBreakTimeout.Value = value.HexSettings.TimeoutForAutoBreak;
			}
			else
			{
				cbBreaksAfterTimeout.Checked = false;
			}

			// Applied last, so the hex fields above are still loaded and reappear if the user
			// switches to a hex mode.
			if (value.DisplayMode == Config.CharacterDisplayMode.ASCII)
				cbDisplayMode.SelectedIndex = 0;
		}
	}

	private void rbComPort_CheckedChanged(object sender, EventArgs e)
	{
		cbComPort.Enabled = btnAdvancedComPort.Enabled = rbComPort.Checked;
		// OnChangeSettings ignores its arguments, so nulls are passed.
		OnChangeSettings(null, null);
	}

	private void rbTcp_CheckedChanged(object sender, EventArgs e)
	{
		txtTcpHost.Enabled = label2.Enabled = numTcpPort.Enabled = rbTcp.Checked;
		OnChangeSettings(null, null);
	}

	private void OnChangeSettings(object sender, EventArgs e)
	{
		if (SettingsChanged != null)
			SettingsChanged(this, EventArgs.Empty);
	}

	private void btnAdvancedComPort_Click(object sender, EventArgs e)
	{
		AdvancedSerialDialog advForm = new AdvancedSerialDialog(advancedSerialPortSettings, cbComPort.Text);
		if (advForm.ShowModal() == DialogResult.OK)
		{
			advancedSerialPortSettings = advForm.Settings;
			OnChangeSettings(null, null);
		}
	}

	private void pnlColor_Click(object sender, EventArgs e)
	{
		// All four color panels share this handler, and the sender tells which one was clicked.
		Panel pnlColor = sender as Panel;
		colorDialog.Color = pnlColor.BackColor;
		if (colorDialog.ShowDialog() == DialogResult.OK)
		{
			pnlColor.BackColor = colorDialog.Color;
			OnChangeSettings(sender, e);
		}
	}

	private void cbHexMode_SelectedIndexChanged(object sender, EventArgs e)
	{
		// Hex options apply to both index 1 (hex only) and index 2 (text and hex).
		this.pnlHex.Enabled = cbDisplayMode.SelectedIndex > 0;
		OnChangeSettings(null, null);
	}

	private void cbBreaksAfterTimeout_CheckedChanged(object sender, EventArgs e)
	{
		this.label12.Enabled = this.numBreakTimeout.Enabled = cbBreaksAfterTimeout.Checked;
		this.OnChangeSettings(null, null);
	}

	private void button1_Click(object sender, EventArgs e)
	{
		try
		{
			// Reads the getter, so the test uses the current unsaved edits.
			ConnectionFactory.ConnectionArgs target = DeviceTerminalControl.GetConnectionArgs(this.TerminalSettings.Connection);
			if (target == null) throw new Exception("Connection type not specified");
			string targetName = null;
			// The using block disposes the connection once the endpoint name has been read.
			using (Connection connection = new ConnectionFactory(target).GetSource())
			{
				if (connection == null)
					throw new Exception("Unspecified error");
				connection.Open(null);
				targetName = connection.GetEndpoint(true);
			}

			MessageBox.Show(
				"Connection test to " + targetName + " succeeded. Your settings appear to be valid.",
				"Raw Terminal",
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);
		}
		catch (Exception ex)
		{
			// Every exception above, including the missing connection type, lands here as a
			// failure message.
			MessageBox.Show(
				"Connection test failed: " + ex.Message,
				"Raw Terminal",
				MessageBoxButtons.OK,
				MessageBoxIcon.Error);
		}
	}
}
