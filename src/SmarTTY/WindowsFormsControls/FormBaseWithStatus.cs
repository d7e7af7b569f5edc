/*
 * Dialog base with a bottom-docked OK/Cancel panel bound to Enter and Escape; subclasses reach it
 * through GetButtonPanel.
 */
using System.Windows.Forms;

public class FormBaseWithStatus : BaseForm2 {
    private Panel pnlButtons;
    private Button btnOK;
    private Button btnCancel;

    public FormBaseWithStatus() {
        InitializeComponent();
    }

    protected Control GetButtonPanel() {
        return pnlButtons;
    }

    void InitializeComponent() {
        this.pnlButtons = new Panel();
        this.btnOK = new Button();
        this.btnCancel = new Button();
        this.pnlButtons.SuspendLayout();
        this.SuspendLayout();
        this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnOK.DialogResult = DialogResult.OK;
        this.btnOK.Location = new System.Drawing.Point(116, 7);
        this.btnOK.Name = "btnOK";
        this.btnOK.Size = new System.Drawing.Size(75, 23);
        this.btnOK.TabIndex = 100;
        this.btnOK.Text = "OK";
        this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnCancel.DialogResult = DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(197, 7);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 101;
        this.btnCancel.Text = "Cancel";
        this.pnlButtons.Controls.Add(this.btnOK);
        this.pnlButtons.Controls.Add(this.btnCancel);
        this.pnlButtons.Dock = DockStyle.Bottom;
        this.pnlButtons.Location = new System.Drawing.Point(0, 225);
        this.pnlButtons.Name = "pnlButtons";
        this.pnlButtons.Size = new System.Drawing.Size(284, 37);
        this.pnlButtons.TabIndex = 100;
        this.AcceptButton = this.btnOK;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(284, 262);
        this.Controls.Add(this.pnlButtons);
        this.Name = "FormBaseWithStatus";
        this.pnlButtons.ResumeLayout(false);
        this.ResumeLayout(false);
    }
}
