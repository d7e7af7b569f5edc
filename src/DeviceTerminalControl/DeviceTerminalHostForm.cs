/*
 * Hosts a device terminal control in a form: it keeps the settings passed to the constructor and
 * applies them to the control when the form is first shown.
 */
using System;
using System.Windows.Forms;
using VisualTTY.DeviceTerminal;

public partial class DeviceTerminalHostForm : BaseForm
{
    private DeviceTerminalSettings _Settings;

    public DeviceTerminalHostForm(DeviceTerminalSettings settings)
    {
        InitializeComponent();
        _Settings = settings;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Base handling raises the Shown event first, so the settings reach the control only once
        // the form is visible, not during construction.
        deviceTerminalControl1.ApplySettings(_Settings);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

}
