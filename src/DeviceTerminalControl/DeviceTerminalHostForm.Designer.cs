partial class DeviceTerminalHostForm
{
    private System.ComponentModel.IContainer components = null;
    private DeviceTerminalControl deviceTerminalControl1;

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceTerminalHostForm));
        this.deviceTerminalControl1 = new DeviceTerminalControl();
        this.SuspendLayout();
        // 
        // deviceTerminalControl1
        // 
        this.deviceTerminalControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.deviceTerminalControl1.HexMode = false;
        this.deviceTerminalControl1.Location = new System.Drawing.Point(0, 0);
        this.deviceTerminalControl1.Name = "deviceTerminalControl1";
        this.deviceTerminalControl1.Size = new System.Drawing.Size(672, 408);
        this.deviceTerminalControl1.TabIndex = 0;
        // 
        // DeviceTerminalHostForm
        // 
        this.ClientSize = new System.Drawing.Size(672, 408);
        this.Controls.Add(this.deviceTerminalControl1);
        this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
        this.Name = "DeviceTerminalHostForm";
        this.ShowIcon = true;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "SmarTTY - Raw Terminal";
        this.ResumeLayout(false);
    }
}
