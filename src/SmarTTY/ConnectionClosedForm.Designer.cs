partial class ConnectionClosedForm {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectionClosedForm));
        this.label1 = new System.Windows.Forms.Label();
        this.btnConnect = new System.Windows.Forms.Button();
        this.btnIgnore = new System.Windows.Forms.Button();
        this.btnExit = new System.Windows.Forms.Button();
        this.statusStrip1 = new System.Windows.Forms.StatusStrip();
        this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
        this.sshConnectionBackend1 = new BackgroundSessionInitiator(this.components);
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.lblHeading = new System.Windows.Forms.Label();
        this.statusStrip1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(13, 32);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(352, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "The connection to remote host has been closed. Please select an action:";
        // 
        // btnConnect
        // 
        this.btnConnect.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnConnect.Location = new System.Drawing.Point(98, 48);
        this.btnConnect.Name = "btnConnect";
        this.btnConnect.Size = new System.Drawing.Size(276, 23);
        this.btnConnect.TabIndex = 1;
        this.btnConnect.Text = "Try reconnecting to host";
        this.btnConnect.UseVisualStyleBackColor = true;
        this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
        // 
        // btnIgnore
        // 
        this.btnIgnore.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnIgnore.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnIgnore.Location = new System.Drawing.Point(98, 106);
        this.btnIgnore.Name = "btnIgnore";
        this.btnIgnore.Size = new System.Drawing.Size(276, 23);
        this.btnIgnore.TabIndex = 3;
        this.btnIgnore.Text = "Ignore";
        this.btnIgnore.UseVisualStyleBackColor = true;
        // 
        // btnExit
        // 
        this.btnExit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnExit.DialogResult = System.Windows.Forms.DialogResult.Abort;
        this.btnExit.Location = new System.Drawing.Point(98, 77);
        this.btnExit.Name = "btnExit";
        this.btnExit.Size = new System.Drawing.Size(276, 23);
        this.btnExit.TabIndex = 2;
        this.btnExit.Text = "Exit SmarTTY";
        this.btnExit.UseVisualStyleBackColor = true;
        // 
        // statusStrip1
        // 
        this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.toolStripStatusLabel1});
        this.statusStrip1.Location = new System.Drawing.Point(0, 138);
        this.statusStrip1.Name = "statusStrip1";
        this.statusStrip1.Size = new System.Drawing.Size(386, 22);
        this.statusStrip1.TabIndex = 2;
        this.statusStrip1.Text = "statusStrip1";
        // 
        // toolStripStatusLabel1
        // 
        this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
        this.toolStripStatusLabel1.Size = new System.Drawing.Size(48, 17);
        this.toolStripStatusLabel1.Text = "Inactive";
        // 
        // sshConnectionBackend1
        // 
        this.sshConnectionBackend1.Form = this;
        this.sshConnectionBackend1.ConnectionError += new BackgroundSessionInitiator.ConnectionErrorHandler(this.sshConnectionBackend1_ConnectionError);
        this.sshConnectionBackend1.ConnectionCompleted += new BackgroundSessionInitiator.ConnectionCompletedHandler(this.sshConnectionBackend1_ConnectionCompleted);
        this.sshConnectionBackend1.CredentialsRequested += new BackgroundSessionInitiator.CredentialsRequestHandler(this.sshConnectionBackend1_CredentialsRequested);
        this.sshConnectionBackend1.PromptRequested += new BackgroundSessionInitiator.PromptHandler(this.sshConnectionBackend1_PromptRequested);
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
        this.pictureBox1.Location = new System.Drawing.Point(12, 49);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(80, 80);
        this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        this.pictureBox1.TabIndex = 3;
        this.pictureBox1.TabStop = false;
        // 
        // lblHeading
        // 
        this.lblHeading.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblHeading.Location = new System.Drawing.Point(12, 7);
        this.lblHeading.Name = "lblHeading";
        this.lblHeading.Size = new System.Drawing.Size(362, 25);
        this.lblHeading.TabIndex = 4;
        this.lblHeading.Text = "Connection closed";
        this.lblHeading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // ConnectionClosedForm
        // 
        this.AcceptButton = this.btnConnect;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.CancelButton = this.btnIgnore;
        this.ClientSize = new System.Drawing.Size(386, 160);
        this.Controls.Add(this.lblHeading);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.statusStrip1);
        this.Controls.Add(this.btnExit);
        this.Controls.Add(this.btnIgnore);
        this.Controls.Add(this.btnConnect);
        this.Controls.Add(this.label1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ConnectionClosedForm";
        this.ShowIcon = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Connection closed";
        this.statusStrip1.ResumeLayout(false);
        this.statusStrip1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button btnConnect;
    private System.Windows.Forms.Button btnIgnore;
    private System.Windows.Forms.Button btnExit;
    private System.Windows.Forms.StatusStrip statusStrip1;
    private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
    private BackgroundSessionInitiator sshConnectionBackend1;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.Label lblHeading;
}
