/*
 * Adds a hidden red error line to the base form's button panel; setting ErrorText shows or clears
 * it and grows or shrinks the form to fit.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class LineErrorForm : FormBaseWithStatus {
    public string ErrorText {
        get {
            return lblError.Text;
        }
        set {
            SetErrorMessage(value);
        }
    }
    protected bool isErrorVisible;
    private IContainer components;
    private Label lblError;
    private ToolTip toolTip;

    public LineErrorForm() {
        InitializeComponent();
        GetButtonPanel().Controls.Add(lblError);
        lblError.Location = new Point(12, 2);
        lblError.Hide();
    }


    void SetErrorMessage(string message) {
        if(String.IsNullOrEmpty(message)) {
            lblError.Text = "";
            toolTip.RemoveAll();
            // isErrorVisible keeps each resize from being applied twice. The form, its size limits
            // and the panel change by the label height plus 3, which is 16 pixels for the
            // designer's 13-pixel label. MinimumSize is lowered before Height so the shrink is not
            // blocked.
            if(isErrorVisible) {
                lblError.Hide();
                MinimumSize = new Size(MinimumSize.Width, Height - (lblError.Height + 3));
                if(MaximumSize.Width != 0 && MaximumSize.Height != 0) MaximumSize = new Size(MaximumSize.Width, Height - (lblError.Height + 3));
                Height -= lblError.Height + 3;
                GetButtonPanel().Size = new Size(GetButtonPanel().Width, GetButtonPanel().Height - (lblError.Height + 3));
                isErrorVisible = false;
            }
        } else {
            lblError.Text = message;
            toolTip.RemoveAll();
            if(!isErrorVisible) {
                // MaximumSize is changed only when both of its dimensions are set; raising
                // MinimumSize above the current Height makes the form grow.
                if(MaximumSize.Width != 0 && MaximumSize.Height != 0) MaximumSize = new Size(MaximumSize.Width, Height + (lblError.Height + 3));
                MinimumSize = new Size(MinimumSize.Width, Height + (lblError.Height + 3));
                GetButtonPanel().Size = new Size(GetButtonPanel().Width, GetButtonPanel().Height + (lblError.Height + 3));
                lblError.Show();
                isErrorVisible = true;
            }
            using (var graphics = CreateGraphics()) {
                // The label truncates long text with an ellipsis, so the full message goes into a
                // tooltip when it measures wider than the label.
                if (graphics.MeasureString(message, lblError.Font).Width > lblError.Width) toolTip.SetToolTip(lblError, message);
            }
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && this.components != null) {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        this.lblError = new System.Windows.Forms.Label();
        this.toolTip = new System.Windows.Forms.ToolTip(this.components);
        this.SuspendLayout();
        // 
        // lblError
        // 
        this.lblError.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.lblError.AutoEllipsis = true;
        this.lblError.ForeColor = System.Drawing.Color.Red;
        this.lblError.Location = new System.Drawing.Point(12, 2);
        this.lblError.Name = "lblError";
        this.lblError.Size = new System.Drawing.Size(541, 13);
        this.lblError.TabIndex = 103;
        this.lblError.Visible = false;
        // 
        // LineErrorOKCancelFormBase
        // 
        this.ClientSize = new System.Drawing.Size(563, 203);
        this.Name = "LineErrorOKCancelFormBase";
        this.Text = "LineErrorOKCancelFormBase";
        this.ResumeLayout(false);

    }
}
