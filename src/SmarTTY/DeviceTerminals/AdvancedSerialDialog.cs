/*
 * Edits serial line parameters on a copy of the given settings, so the caller's object is
 * untouched. The combo boxes are filled from fixed values or enum names and preset from the copy.
 * Their values are written back into the copy only when OK passes the baud-rate check, and the
 * caller reads Settings afterwards.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using VisualTTY.DeviceTerminal;
using PortSettings = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings;

/// <summary>
/// Edits the baud rate, data bits, parity, stop bits and flow control of a serial port. Settings is a copy.
/// </summary>
public class AdvancedSerialDialog : BaseForm
{
    private readonly ComboBox cbBaudRate, cbDataBits, cbParity, cbStopBits, cbFlowControl;
    private readonly PortSettings _Settings;

    public AdvancedSerialDialog(PortSettings settings, string portName)
    {
        // A null argument starts from a new settings object with its defaults.
        _Settings = settings?.Clone() ?? new PortSettings();
        Text = "Serial port settings: " + portName;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        // DropDown lets the user type a rate that is not in the list, such as 250000; the rate is
        // parsed on OK.
        cbBaudRate = AddRow(table, "Baud rate:", ComboBoxStyle.DropDown, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 74880, 115200, 230400, 460800, 921600);
        cbDataBits = AddRow(table, "Data bits:", ComboBoxStyle.DropDownList, 5, 6, 7, 8);
        // Parity and flow control are listed as enum name strings and parsed back with Enum.Parse,
        // so the items must stay exact enum names.
        cbParity = AddRow(table, "Parity:", ComboBoxStyle.DropDownList, (object[])Enum.GetNames(typeof(Parity)));
        // Stop bits are listed as enum values and cast back directly; StopBits.None is not
        // offered.
        cbStopBits = AddRow(table, "Stop bits:", ComboBoxStyle.DropDownList, StopBits.One, StopBits.OnePointFive, StopBits.Two);
        cbFlowControl = AddRow(table, "Flow control:", ComboBoxStyle.DropDownList, (object[])Enum.GetNames(typeof(Handshake)));

        var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        btnOK.Click += btnOK_Click;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOK);
        Controls.Add(table);
        Controls.Add(buttons);
        AcceptButton = btnOK;
        CancelButton = btnCancel;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new System.Drawing.Size(300, 210);

        // The baud rate goes into Text because the box is editable; the other boxes are preset
        // through SelectedItem.
        cbBaudRate.Text = _Settings.BaudRate.ToString();
        cbDataBits.SelectedItem = _Settings.DataBits;
        cbParity.SelectedItem = _Settings.Parity.ToString();
        cbStopBits.SelectedItem = _Settings.StopBits;
        cbFlowControl.SelectedItem = _Settings.FlowControl.ToString();
    }

    public PortSettings Settings => _Settings;

    /// <summary>
    /// Adds a label and its combo box; with two columns, the TableLayoutPanel puts each pair on its
    /// own row.
    /// </summary>
    private static ComboBox AddRow(TableLayoutPanel table, string label, ComboBoxStyle style, params object[] items)
    {
        var combo = new ComboBox { DropDownStyle = style, Dock = DockStyle.Fill };
        combo.Items.AddRange(items);
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        table.Controls.Add(combo);
        return combo;
    }

    private void btnOK_Click(object sender, EventArgs e)
    {
        if (!int.TryParse(cbBaudRate.Text, out var baudRate) || baudRate <= 0)
        {
            MessageBox.Show("Invalid baud rate: " + cbBaudRate.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // For input such as "abc" or "0", resetting DialogResult keeps the dialog open after
            // the error, and the settings are left unchanged.
            DialogResult = DialogResult.None;
            return;
        }
        _Settings.BaudRate = baudRate;
        _Settings.DataBits = (int)cbDataBits.SelectedItem;
        _Settings.Parity = (Parity)Enum.Parse(typeof(Parity), (string)cbParity.SelectedItem);
        _Settings.StopBits = (StopBits)cbStopBits.SelectedItem;
        _Settings.FlowControl = (Handshake)Enum.Parse(typeof(Handshake), (string)cbFlowControl.SelectedItem);
    }
}
