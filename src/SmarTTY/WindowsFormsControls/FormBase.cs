/*
 * Base dialog form with a fixed starting client size, no minimize, maximize or icon, centred on
 * its parent.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class BaseForm : BaseForm2 {
    private IContainer components;

    public BaseForm() {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing) {
        if (disposing && this.components != null) {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }
    void InitializeComponent() {
    this.SuspendLayout();
    this.ClientSize = new System.Drawing.Size(284, 262);
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.Name = "FormBase";
    this.ShowIcon = false;
    this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
    this.Text = "FormBase";
    this.ResumeLayout(false);

    }
}
