partial class DeviceTerminalSettingsControl
{
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceTerminalSettingsControl));
        this.settingsGroupBox1 = new HeaderGroupBox();
        this.button1 = new System.Windows.Forms.Button();
        this.pictureBox2 = new System.Windows.Forms.PictureBox();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.numTcpPort = new System.Windows.Forms.NumericUpDown();
        this.label2 = new System.Windows.Forms.Label();
        this.txtTcpHost = new System.Windows.Forms.TextBox();
        this.btnAdvancedComPort = new System.Windows.Forms.Button();
        this.cbComPort = new System.Windows.Forms.ComboBox();
        this.rbTcp = new System.Windows.Forms.RadioButton();
        this.rbComPort = new System.Windows.Forms.RadioButton();
        this.label1 = new System.Windows.Forms.Label();
        this.settingsGroupBox2 = new HeaderGroupBox();
        this.pnlDisconnectedColor = new System.Windows.Forms.Panel();
        this.pnlEchoColor = new System.Windows.Forms.Panel();
        this.pnlIncomingTextColor = new System.Windows.Forms.Panel();
        this.pnlBackgroundColor = new System.Windows.Forms.Panel();
        this.label4 = new System.Windows.Forms.Label();
        this.label6 = new System.Windows.Forms.Label();
        this.label5 = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.cbEcho = new System.Windows.Forms.CheckBox();
        this.colorDialog = new System.Windows.Forms.ColorDialog();
        this.settingsGroupBox3 = new HeaderGroupBox();
        this.pnlHex = new System.Windows.Forms.Panel();
        this.cbBreaksAfterTimeout = new System.Windows.Forms.CheckBox();
        this.cbBreaksAroundEcho = new System.Windows.Forms.CheckBox();
        this.label12 = new System.Windows.Forms.Label();
        this.label11 = new System.Windows.Forms.Label();
        this.numBreakTimeout = new System.Windows.Forms.NumericUpDown();
        this.numBytesPerLine = new System.Windows.Forms.NumericUpDown();
        this.label10 = new System.Windows.Forms.Label();
        this.label9 = new System.Windows.Forms.Label();
        this.label8 = new System.Windows.Forms.Label();
        this.cbSendHex = new System.Windows.Forms.ComboBox();
        this.cbAutoSend = new System.Windows.Forms.ComboBox();
        this.cbLineEnding = new System.Windows.Forms.ComboBox();
        this.label13 = new System.Windows.Forms.Label();
        this.cbDisplayMode = new System.Windows.Forms.ComboBox();
        this.label7 = new System.Windows.Forms.Label();
        this.cbTreatLFAsCRLF = new System.Windows.Forms.CheckBox();
        this.settingsGroupBox1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.numTcpPort)).BeginInit();
        this.settingsGroupBox2.SuspendLayout();
        this.settingsGroupBox3.SuspendLayout();
        this.pnlHex.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.numBreakTimeout)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.numBytesPerLine)).BeginInit();
        this.SuspendLayout();
        // 
        // settingsGroupBox1
        // 
        this.settingsGroupBox1.Controls.Add(this.button1);
        this.settingsGroupBox1.Controls.Add(this.pictureBox2);
        this.settingsGroupBox1.Controls.Add(this.pictureBox1);
        this.settingsGroupBox1.Controls.Add(this.numTcpPort);
        this.settingsGroupBox1.Controls.Add(this.label2);
        this.settingsGroupBox1.Controls.Add(this.txtTcpHost);
        this.settingsGroupBox1.Controls.Add(this.btnAdvancedComPort);
        this.settingsGroupBox1.Controls.Add(this.cbComPort);
        this.settingsGroupBox1.Controls.Add(this.rbTcp);
        this.settingsGroupBox1.Controls.Add(this.rbComPort);
        this.settingsGroupBox1.Controls.Add(this.label1);
        this.settingsGroupBox1.Dock = System.Windows.Forms.DockStyle.Top;
        this.settingsGroupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.settingsGroupBox1.HeaderColor = System.Drawing.SystemColors.Control;
        this.settingsGroupBox1.Location = new System.Drawing.Point(0, 0);
        this.settingsGroupBox1.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.settingsGroupBox1.Name = "settingsGroupBox1";
        this.settingsGroupBox1.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.settingsGroupBox1.Size = new System.Drawing.Size(465, 126);
        this.settingsGroupBox1.TabIndex = 1;
        this.settingsGroupBox1.TabStop = false;
        this.settingsGroupBox1.Text = "Connection settings";
        // 
        // button1
        // 
        this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.button1.Location = new System.Drawing.Point(13, 97);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(446, 23);
        this.button1.TabIndex = 7;
        this.button1.Text = "Test connection now";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Click += new System.EventHandler(this.button1_Click);
        // 
        // pictureBox2
        // 
        this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
        this.pictureBox2.Location = new System.Drawing.Point(16, 72);
        this.pictureBox2.Name = "pictureBox2";
        this.pictureBox2.Size = new System.Drawing.Size(16, 16);
        this.pictureBox2.TabIndex = 0;
        this.pictureBox2.TabStop = false;
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
        this.pictureBox1.Location = new System.Drawing.Point(16, 44);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(16, 16);
        this.pictureBox1.TabIndex = 0;
        this.pictureBox1.TabStop = false;
        // 
        // numTcpPort
        // 
        this.numTcpPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.numTcpPort.Enabled = false;
        this.numTcpPort.Location = new System.Drawing.Point(349, 71);
        this.numTcpPort.Maximum = new decimal(new int[] {
        65535,
        0,
        0,
        0});
        this.numTcpPort.Name = "numTcpPort";
        this.numTcpPort.Size = new System.Drawing.Size(110, 20);
        this.numTcpPort.TabIndex = 6;
        this.numTcpPort.ValueChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // label2
        // 
        this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.label2.AutoSize = true;
        this.label2.Enabled = false;
        this.label2.Location = new System.Drawing.Point(318, 73);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(25, 13);
        this.label2.TabIndex = 5;
        this.label2.Text = "port";
        // 
        // txtTcpHost
        // 
        this.txtTcpHost.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtTcpHost.Enabled = false;
        this.txtTcpHost.Location = new System.Drawing.Point(159, 70);
        this.txtTcpHost.Name = "txtTcpHost";
        this.txtTcpHost.Size = new System.Drawing.Size(153, 20);
        this.txtTcpHost.TabIndex = 5;
        this.txtTcpHost.TextChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // btnAdvancedComPort
        // 
        this.btnAdvancedComPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnAdvancedComPort.Enabled = false;
        this.btnAdvancedComPort.Location = new System.Drawing.Point(318, 42);
        this.btnAdvancedComPort.Name = "btnAdvancedComPort";
        this.btnAdvancedComPort.Size = new System.Drawing.Size(141, 23);
        this.btnAdvancedComPort.TabIndex = 3;
        this.btnAdvancedComPort.Text = "Advanced settings...";
        this.btnAdvancedComPort.UseVisualStyleBackColor = true;
        this.btnAdvancedComPort.Click += new System.EventHandler(this.btnAdvancedComPort_Click);
        // 
        // cbComPort
        // 
        this.cbComPort.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbComPort.Enabled = false;
        this.cbComPort.FormattingEnabled = true;
        this.cbComPort.Location = new System.Drawing.Point(159, 43);
        this.cbComPort.Name = "cbComPort";
        this.cbComPort.Size = new System.Drawing.Size(153, 21);
        this.cbComPort.TabIndex = 2;
        this.cbComPort.TextUpdate += new System.EventHandler(this.OnChangeSettings);
        // 
        // rbTcp
        // 
        this.rbTcp.AutoSize = true;
        this.rbTcp.Location = new System.Drawing.Point(36, 71);
        this.rbTcp.Name = "rbTcp";
        this.rbTcp.Size = new System.Drawing.Size(117, 17);
        this.rbTcp.TabIndex = 4;
        this.rbTcp.TabStop = true;
        this.rbTcp.Text = "TCP connection to:";
        this.rbTcp.UseVisualStyleBackColor = true;
        this.rbTcp.CheckedChanged += new System.EventHandler(this.rbTcp_CheckedChanged);
        // 
        // rbComPort
        // 
        this.rbComPort.AutoSize = true;
        this.rbComPort.Location = new System.Drawing.Point(36, 43);
        this.rbComPort.Name = "rbComPort";
        this.rbComPort.Size = new System.Drawing.Size(73, 17);
        this.rbComPort.TabIndex = 1;
        this.rbComPort.TabStop = true;
        this.rbComPort.Text = "COM port:";
        this.rbComPort.UseVisualStyleBackColor = true;
        this.rbComPort.CheckedChanged += new System.EventHandler(this.rbComPort_CheckedChanged);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(15, 25);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(175, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Please specify the connection type:";
        // 
        // settingsGroupBox2
        // 
        this.settingsGroupBox2.Controls.Add(this.pnlDisconnectedColor);
        this.settingsGroupBox2.Controls.Add(this.pnlEchoColor);
        this.settingsGroupBox2.Controls.Add(this.pnlIncomingTextColor);
        this.settingsGroupBox2.Controls.Add(this.pnlBackgroundColor);
        this.settingsGroupBox2.Controls.Add(this.label4);
        this.settingsGroupBox2.Controls.Add(this.label6);
        this.settingsGroupBox2.Controls.Add(this.label5);
        this.settingsGroupBox2.Controls.Add(this.label3);
        this.settingsGroupBox2.Dock = System.Windows.Forms.DockStyle.Top;
        this.settingsGroupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.settingsGroupBox2.HeaderColor = System.Drawing.SystemColors.Control;
        this.settingsGroupBox2.Location = new System.Drawing.Point(0, 126);
        this.settingsGroupBox2.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.settingsGroupBox2.Name = "settingsGroupBox2";
        this.settingsGroupBox2.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.settingsGroupBox2.Size = new System.Drawing.Size(465, 126);
        this.settingsGroupBox2.TabIndex = 2;
        this.settingsGroupBox2.TabStop = false;
        this.settingsGroupBox2.Text = "Terminal colors";
        // 
        // pnlDisconnectedColor
        // 
        this.pnlDisconnectedColor.BackColor = System.Drawing.Color.DarkGray;
        this.pnlDisconnectedColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.pnlDisconnectedColor.Location = new System.Drawing.Point(210, 74);
        this.pnlDisconnectedColor.Name = "pnlDisconnectedColor";
        this.pnlDisconnectedColor.Size = new System.Drawing.Size(38, 15);
        this.pnlDisconnectedColor.TabIndex = 3;
        this.pnlDisconnectedColor.Click += new System.EventHandler(this.pnlColor_Click);
        // 
        // pnlEchoColor
        // 
        this.pnlEchoColor.BackColor = System.Drawing.Color.LightGreen;
        this.pnlEchoColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.pnlEchoColor.Location = new System.Drawing.Point(210, 96);
        this.pnlEchoColor.Name = "pnlEchoColor";
        this.pnlEchoColor.Size = new System.Drawing.Size(38, 15);
        this.pnlEchoColor.TabIndex = 4;
        this.pnlEchoColor.Click += new System.EventHandler(this.pnlColor_Click);
        // 
        // pnlIncomingTextColor
        // 
        this.pnlIncomingTextColor.BackColor = System.Drawing.Color.LightGray;
        this.pnlIncomingTextColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.pnlIncomingTextColor.Location = new System.Drawing.Point(210, 53);
        this.pnlIncomingTextColor.Name = "pnlIncomingTextColor";
        this.pnlIncomingTextColor.Size = new System.Drawing.Size(38, 15);
        this.pnlIncomingTextColor.TabIndex = 2;
        this.pnlIncomingTextColor.Click += new System.EventHandler(this.pnlColor_Click);
        // 
        // pnlBackgroundColor
        // 
        this.pnlBackgroundColor.BackColor = System.Drawing.Color.Black;
        this.pnlBackgroundColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.pnlBackgroundColor.Location = new System.Drawing.Point(210, 31);
        this.pnlBackgroundColor.Name = "pnlBackgroundColor";
        this.pnlBackgroundColor.Size = new System.Drawing.Size(38, 15);
        this.pnlBackgroundColor.TabIndex = 1;
        this.pnlBackgroundColor.Click += new System.EventHandler(this.pnlColor_Click);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(16, 76);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(167, 13);
        this.label4.TabIndex = 0;
        this.label4.Text = "Background color (disconnected):";
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(16, 98);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(126, 13);
        this.label6.TabIndex = 0;
        this.label6.Text = "Echoed characters color:";
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(16, 55);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(102, 13);
        this.label5.TabIndex = 0;
        this.label5.Text = "Received text color:";
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(16, 33);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(94, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "Background color:";
        // 
        // cbEcho
        // 
        this.cbEcho.AutoSize = true;
        this.cbEcho.Location = new System.Drawing.Point(15, 28);
        this.cbEcho.Name = "cbEcho";
        this.cbEcho.Size = new System.Drawing.Size(255, 17);
        this.cbEcho.TabIndex = 1;
        this.cbEcho.Text = "Echo back typed characters (with different color)";
        this.cbEcho.UseVisualStyleBackColor = true;
        this.cbEcho.CheckedChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // colorDialog
        // 
        this.colorDialog.AnyColor = true;
        // 
        // settingsGroupBox3
        // 
        this.settingsGroupBox3.Controls.Add(this.pnlHex);
        this.settingsGroupBox3.Controls.Add(this.cbLineEnding);
        this.settingsGroupBox3.Controls.Add(this.label13);
        this.settingsGroupBox3.Controls.Add(this.cbDisplayMode);
        this.settingsGroupBox3.Controls.Add(this.label7);
        this.settingsGroupBox3.Controls.Add(this.cbTreatLFAsCRLF);
        this.settingsGroupBox3.Controls.Add(this.cbEcho);
        this.settingsGroupBox3.Dock = System.Windows.Forms.DockStyle.Top;
        this.settingsGroupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.settingsGroupBox3.HeaderColor = System.Drawing.SystemColors.Control;
        this.settingsGroupBox3.Location = new System.Drawing.Point(0, 252);
        this.settingsGroupBox3.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.settingsGroupBox3.Name = "settingsGroupBox3";
        this.settingsGroupBox3.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.settingsGroupBox3.Size = new System.Drawing.Size(465, 280);
        this.settingsGroupBox3.TabIndex = 3;
        this.settingsGroupBox3.TabStop = false;
        this.settingsGroupBox3.Text = "Terminal settings";
        // 
        // pnlHex
        // 
        this.pnlHex.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.pnlHex.Controls.Add(this.cbBreaksAfterTimeout);
        this.pnlHex.Controls.Add(this.cbBreaksAroundEcho);
        this.pnlHex.Controls.Add(this.label12);
        this.pnlHex.Controls.Add(this.label11);
        this.pnlHex.Controls.Add(this.numBreakTimeout);
        this.pnlHex.Controls.Add(this.numBytesPerLine);
        this.pnlHex.Controls.Add(this.label10);
        this.pnlHex.Controls.Add(this.label9);
        this.pnlHex.Controls.Add(this.label8);
        this.pnlHex.Controls.Add(this.cbSendHex);
        this.pnlHex.Controls.Add(this.cbAutoSend);
        this.pnlHex.Enabled = false;
        this.pnlHex.Location = new System.Drawing.Point(33, 128);
        this.pnlHex.Name = "pnlHex";
        this.pnlHex.Size = new System.Drawing.Size(426, 152);
        this.pnlHex.TabIndex = 4;
        // 
        // cbBreaksAfterTimeout
        // 
        this.cbBreaksAfterTimeout.AutoSize = true;
        this.cbBreaksAfterTimeout.Location = new System.Drawing.Point(18, 120);
        this.cbBreaksAfterTimeout.Name = "cbBreaksAfterTimeout";
        this.cbBreaksAfterTimeout.Size = new System.Drawing.Size(48, 17);
        this.cbBreaksAfterTimeout.TabIndex = 5;
        this.cbBreaksAfterTimeout.Text = "After";
        this.cbBreaksAfterTimeout.UseVisualStyleBackColor = true;
        this.cbBreaksAfterTimeout.CheckedChanged += new System.EventHandler(this.cbBreaksAfterTimeout_CheckedChanged);
        // 
        // cbBreaksAroundEcho
        // 
        this.cbBreaksAroundEcho.AutoSize = true;
        this.cbBreaksAroundEcho.Location = new System.Drawing.Point(18, 97);
        this.cbBreaksAroundEcho.Name = "cbBreaksAroundEcho";
        this.cbBreaksAroundEcho.Size = new System.Drawing.Size(196, 17);
        this.cbBreaksAroundEcho.TabIndex = 4;
        this.cbBreaksAroundEcho.Text = "Between echoed and received data";
        this.cbBreaksAroundEcho.UseVisualStyleBackColor = true;
        // 
        // label12
        // 
        this.label12.AutoSize = true;
        this.label12.Enabled = false;
        this.label12.Location = new System.Drawing.Point(156, 121);
        this.label12.Name = "label12";
        this.label12.Size = new System.Drawing.Size(88, 13);
        this.label12.TabIndex = 7;
        this.label12.Text = "msec of inactivity";
        // 
        // label11
        // 
        this.label11.AutoSize = true;
        this.label11.Location = new System.Drawing.Point(0, 77);
        this.label11.Name = "label11";
        this.label11.Size = new System.Drawing.Size(110, 13);
        this.label11.TabIndex = 7;
        this.label11.Text = "Additional line breaks:";
        // 
        // numBreakTimeout
        // 
        this.numBreakTimeout.Enabled = false;
        this.numBreakTimeout.Location = new System.Drawing.Point(69, 119);
        this.numBreakTimeout.Maximum = new decimal(new int[] {
        1000000,
        0,
        0,
        0});
        this.numBreakTimeout.Name = "numBreakTimeout";
        this.numBreakTimeout.Size = new System.Drawing.Size(81, 20);
        this.numBreakTimeout.TabIndex = 6;
        this.numBreakTimeout.Value = new decimal(new int[] {
        500,
        0,
        0,
        0});
        this.numBreakTimeout.ValueChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // numBytesPerLine
        // 
        this.numBytesPerLine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.numBytesPerLine.Location = new System.Drawing.Point(129, 52);
        this.numBytesPerLine.Maximum = new decimal(new int[] {
        1000,
        0,
        0,
        0});
        this.numBytesPerLine.Name = "numBytesPerLine";
        this.numBytesPerLine.Size = new System.Drawing.Size(297, 20);
        this.numBytesPerLine.TabIndex = 3;
        this.numBytesPerLine.Value = new decimal(new int[] {
        16,
        0,
        0,
        0});
        this.numBytesPerLine.ValueChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // label10
        // 
        this.label10.AutoSize = true;
        this.label10.Location = new System.Drawing.Point(0, 54);
        this.label10.Name = "label10";
        this.label10.Size = new System.Drawing.Size(119, 13);
        this.label10.TabIndex = 5;
        this.label10.Text = "Maximum bytes per line:";
        // 
        // label9
        // 
        this.label9.AutoSize = true;
        this.label9.Location = new System.Drawing.Point(0, 28);
        this.label9.Name = "label9";
        this.label9.Size = new System.Drawing.Size(116, 13);
        this.label9.TabIndex = 3;
        this.label9.Text = "Interpret typed data as:";
        // 
        // label8
        // 
        this.label8.AutoSize = true;
        this.label8.Location = new System.Drawing.Point(0, 3);
        this.label8.Name = "label8";
        this.label8.Size = new System.Drawing.Size(59, 13);
        this.label8.TabIndex = 3;
        this.label8.Text = "Send data:";
        // 
        // cbSendHex
        // 
        this.cbSendHex.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbSendHex.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbSendHex.FormattingEnabled = true;
        this.cbSendHex.Items.AddRange(new object[] {
        "Characters",
        "Hexadecimal numbers"});
        this.cbSendHex.Location = new System.Drawing.Point(129, 25);
        this.cbSendHex.Name = "cbSendHex";
        this.cbSendHex.Size = new System.Drawing.Size(297, 21);
        this.cbSendHex.TabIndex = 2;
        this.cbSendHex.SelectedIndexChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // cbAutoSend
        // 
        this.cbAutoSend.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbAutoSend.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbAutoSend.FormattingEnabled = true;
        this.cbAutoSend.Items.AddRange(new object[] {
        "As you type it",
        "When ENTER or \'Send\' is pressed"});
        this.cbAutoSend.Location = new System.Drawing.Point(129, 0);
        this.cbAutoSend.Name = "cbAutoSend";
        this.cbAutoSend.Size = new System.Drawing.Size(297, 21);
        this.cbAutoSend.TabIndex = 1;
        this.cbAutoSend.SelectedIndexChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // cbLineEnding
        // 
        this.cbLineEnding.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbLineEnding.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbLineEnding.FormattingEnabled = true;
        this.cbLineEnding.Items.AddRange(new object[] {
        "CR (\\r)",
        "LF (\\n)",
        "CRLF (\\r\\n)"});
        this.cbLineEnding.Location = new System.Drawing.Point(162, 51);
        this.cbLineEnding.Name = "cbLineEnding";
        this.cbLineEnding.Size = new System.Drawing.Size(297, 21);
        this.cbLineEnding.TabIndex = 2;
        this.cbLineEnding.SelectedIndexChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // label13
        // 
        this.label13.AutoSize = true;
        this.label13.Location = new System.Drawing.Point(15, 54);
        this.label13.Name = "label13";
        this.label13.Size = new System.Drawing.Size(89, 13);
        this.label13.TabIndex = 3;
        this.label13.Text = "Line ending style:";
        // 
        // cbDisplayMode
        // 
        this.cbDisplayMode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbDisplayMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbDisplayMode.FormattingEnabled = true;
        this.cbDisplayMode.Items.AddRange(new object[] {
        "Text only",
        "Hex only",
        "Text and hex"});
        this.cbDisplayMode.Location = new System.Drawing.Point(162, 101);
        this.cbDisplayMode.Name = "cbDisplayMode";
        this.cbDisplayMode.Size = new System.Drawing.Size(297, 21);
        this.cbDisplayMode.TabIndex = 3;
        this.cbDisplayMode.SelectedIndexChanged += new System.EventHandler(this.cbHexMode_SelectedIndexChanged);
        // 
        // label7
        // 
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(15, 104);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(73, 13);
        this.label7.TabIndex = 3;
        this.label7.Text = "Display mode:";
        // 
        // cbTreatLFAsCRLF
        // 
        this.cbTreatLFAsCRLF.AutoSize = true;
        this.cbTreatLFAsCRLF.Location = new System.Drawing.Point(162, 78);
        this.cbTreatLFAsCRLF.Name = "cbTreatLFAsCRLF";
        this.cbTreatLFAsCRLF.Size = new System.Drawing.Size(244, 17);
        this.cbTreatLFAsCRLF.TabIndex = 1;
        this.cbTreatLFAsCRLF.Text = "Treat incoming LF as CRLF when in text mode";
        this.cbTreatLFAsCRLF.UseVisualStyleBackColor = true;
        this.cbTreatLFAsCRLF.CheckedChanged += new System.EventHandler(this.OnChangeSettings);
        // 
        // DeviceTerminalSettingsControl
        // 
        this.BackColor = System.Drawing.SystemColors.Window;
        this.Controls.Add(this.settingsGroupBox3);
        this.Controls.Add(this.settingsGroupBox2);
        this.Controls.Add(this.settingsGroupBox1);
        this.MinimumSize = new System.Drawing.Size(465, 535);
        this.Name = "DeviceTerminalSettingsControl";
        this.Size = new System.Drawing.Size(465, 535);
        this.settingsGroupBox1.ResumeLayout(false);
        this.settingsGroupBox1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.numTcpPort)).EndInit();
        this.settingsGroupBox2.ResumeLayout(false);
        this.settingsGroupBox2.PerformLayout();
        this.settingsGroupBox3.ResumeLayout(false);
        this.settingsGroupBox3.PerformLayout();
        this.pnlHex.ResumeLayout(false);
        this.pnlHex.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.numBreakTimeout)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.numBytesPerLine)).EndInit();
        this.ResumeLayout(false);

    }

    #endregion
    private HeaderGroupBox settingsGroupBox1;
    private System.Windows.Forms.Button btnAdvancedComPort;
    private System.Windows.Forms.ComboBox cbComPort;
    private System.Windows.Forms.RadioButton rbTcp;
    private System.Windows.Forms.RadioButton rbComPort;
    private System.Windows.Forms.Label label1;
    private HeaderGroupBox settingsGroupBox2;
    private System.Windows.Forms.Panel pnlBackgroundColor;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.CheckBox cbEcho;
    private System.Windows.Forms.ColorDialog colorDialog;
    private System.Windows.Forms.Panel pnlEchoColor;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Panel pnlIncomingTextColor;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Panel pnlDisconnectedColor;
    private System.Windows.Forms.Label label4;
    private HeaderGroupBox settingsGroupBox3;
    private System.Windows.Forms.ComboBox cbDisplayMode;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.CheckBox cbTreatLFAsCRLF;
    private System.Windows.Forms.PictureBox pictureBox2;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.NumericUpDown numTcpPort;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox txtTcpHost;
    private System.Windows.Forms.Panel pnlHex;
    private System.Windows.Forms.Label label13;
    private System.Windows.Forms.ComboBox cbLineEnding;
    private System.Windows.Forms.ComboBox cbSendHex;
    private System.Windows.Forms.ComboBox cbAutoSend;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.NumericUpDown numBytesPerLine;
    private System.Windows.Forms.Label label10;
    private System.Windows.Forms.Label label11;
    private System.Windows.Forms.NumericUpDown numBreakTimeout;
    private System.Windows.Forms.Label label12;
    private System.Windows.Forms.CheckBox cbBreaksAroundEcho;
    private System.Windows.Forms.CheckBox cbBreaksAfterTimeout;
    private System.Windows.Forms.Button button1;
}
