/*
 * Dialog for creating or editing a raw connection. It wraps a DeviceTerminalSettingsControl and
 * keeps OK enabled only while the control's connection settings are valid. On OK it copies the
 * settings and the save checkbox into Settings and save for the caller.
 */
using System;
using System.Windows.Forms;
using VisualTTY.DeviceTerminal;

/// <summary>
/// Creates or edits a raw (serial/TCP) connection: hosts a DeviceTerminalSettingsControl; OK is enabled while the connection is valid.
/// </summary>
public class DeviceSettingsDialog : BaseForm2
{
    private readonly DeviceTerminalSettingsControl settingsControl;
    private readonly CheckBox cbSave;
    private readonly Button btnOK;

    /// <summary>
    /// Written only when OK is clicked, so it stays false after a cancel.
    /// </summary>
    public bool save;

    public DeviceSettingsDialog(RawConnectionSettings connection)
    {
        // A null connection means a new one; existing settings are loaded only when editing.
        Text = connection == null ? "New Raw Connection" : "Edit a Raw Connection";
        settingsControl = new DeviceTerminalSettingsControl { Dock = DockStyle.Fill };
        if (connection != null)
            settingsControl.TerminalSettings = connection.Settings;
        cbSave = new CheckBox { Text = "Save this connection", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
        btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        buttons.Controls.AddRange(new Control[] { btnCancel, btnOK, cbSave });
        Controls.Add(settingsControl);
        Controls.Add(buttons);
        AcceptButton = btnOK;
        CancelButton = btnCancel;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        // The window is sized to the control plus the button strip.
        ClientSize = new System.Drawing.Size(settingsControl.Width, settingsControl.Height + buttons.Height);

        // Rechecked on every change; a null Connection counts as invalid and disables OK.
        settingsControl.SettingsChanged += (s, e) => btnOK.Enabled = settingsControl.TerminalSettings.Connection?.IsValid() ?? false;
        // Sets the initial state, since SettingsChanged has not fired yet.
        btnOK.Enabled = settingsControl.TerminalSettings.Connection?.IsValid() ?? false;
        // Settings stays null unless OK is clicked.
        btnOK.Click += (s, e) => { Settings = settingsControl.TerminalSettings; save = cbSave.Checked; };
    }

    public DeviceTerminalSettings Settings { get; private set; }
}
