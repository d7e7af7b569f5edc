/*
 * Shows a fixed-size about dialog. InitializeComponent builds the picture, labels, link and Close
 * button. The constructor then shows VersionText in place of the built-in version line when
 * VersionText is set. The Close button is also the form's CancelButton, so Escape closes the
 * dialog with DialogResult.Cancel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

public class AboutForm : BaseForm2
{
    public static string VersionText;

    private IContainer components;

    private PictureBox pictureBox;

    private Label titleLabel;

    private Label versionLabel;

    private Label descriptionLabel;

    private Button closeButton;

    private Label copyrightLabel;

    private LinkLabel websiteLink;

    private Label creditsLabel;

    private Label rightsLabel;

    public AboutForm()
    {
        this.InitializeComponent();
        // A null VersionText keeps the version text set in InitializeComponent.
        if (AboutForm.VersionText != null)
        {
            this.versionLabel.Text = AboutForm.VersionText;
        }
    }

    private void websiteLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // Hands the link label's own text to the shell, so editing that text changes where the
        // link opens.
        Process.Start(this.websiteLink.Text);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
        this.titleLabel = new Label();
        this.versionLabel = new Label();
        this.descriptionLabel = new Label();
        this.closeButton = new Button();
        this.copyrightLabel = new Label();
        this.websiteLink = new LinkLabel();
        this.creditsLabel = new Label();
        this.rightsLabel = new Label();
        this.pictureBox = new PictureBox();
        ((System.ComponentModel.ISupportInitialize)this.pictureBox).BeginInit();
        base.SuspendLayout();
        this.titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.titleLabel.Font = new Font("Microsoft Sans Serif", 20.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.titleLabel.Location = new Point(160, 12);
        this.titleLabel.Name = "label1";
        this.titleLabel.Size = new Size(354, 41);
        this.titleLabel.TabIndex = 1;
        this.titleLabel.Text = "SmarTTY";
        this.titleLabel.TextAlign = ContentAlignment.MiddleCenter;
        this.versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.versionLabel.Font = new Font("Microsoft Sans Serif", 9.75f);
        this.versionLabel.Location = new Point(162, 46);
        this.versionLabel.Name = "label2";
        this.versionLabel.Size = new Size(341, 26);
        this.versionLabel.TabIndex = 2;
        this.versionLabel.Text = "Version 3.3 [05 May 2022]";
        this.versionLabel.TextAlign = ContentAlignment.MiddleCenter;
        this.descriptionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.descriptionLabel.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.descriptionLabel.Location = new Point(151, 84);
        this.descriptionLabel.Name = "label4";
        this.descriptionLabel.Size = new Size(364, 28);
        this.descriptionLabel.TabIndex = 2;
        this.descriptionLabel.Text = "A multi-tabbed SSH client with SCP support.";
        this.descriptionLabel.TextAlign = ContentAlignment.MiddleCenter;
        this.closeButton.Anchor = AnchorStyles.Bottom;
        this.closeButton.DialogResult = DialogResult.Cancel;
        this.closeButton.Font = new Font("Microsoft Sans Serif", 12f);
        this.closeButton.Location = new Point(194, 259);
        this.closeButton.Name = "button1";
        this.closeButton.Size = new Size(139, 30);
        this.closeButton.TabIndex = 3;
        this.closeButton.Text = "Close";
        this.closeButton.UseVisualStyleBackColor = true;
        this.copyrightLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.copyrightLabel.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.copyrightLabel.Location = new Point(31, 140);
        this.copyrightLabel.Name = "label3";
        this.copyrightLabel.Size = new Size(278, 28);
        this.copyrightLabel.TabIndex = 2;
        this.copyrightLabel.Text = "Copyright © 2015-2022 Dravidor OÜ";
        this.copyrightLabel.TextAlign = ContentAlignment.MiddleCenter;
        this.websiteLink.AutoSize = true;
        this.websiteLink.Font = new Font("Microsoft Sans Serif", 12f);
        this.websiteLink.Location = new Point(330, 144);
        this.websiteLink.Name = "linkLabel1";
        this.websiteLink.Size = new Size(150, 20);
        this.websiteLink.TabIndex = 4;
        this.websiteLink.TabStop = true;
        this.websiteLink.Text = "http://dravidor.com/";
        this.websiteLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.websiteLink_LinkClicked);
        this.creditsLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.creditsLabel.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.creditsLabel.Location = new Point(12, 192);
        this.creditsLabel.Name = "label5";
        this.creditsLabel.Size = new Size(502, 62);
        this.creditsLabel.TabIndex = 2;
        this.creditsLabel.Text = "Uses the libssh2 library (see libssh2.txt)\r\nUses Oxygen icon set (see oxygen.txt)\r\nIncludes an unmodified copy of XMing X11 server (licensed under GPL)";
        this.creditsLabel.TextAlign = ContentAlignment.MiddleCenter;
        this.rightsLabel.Anchor = AnchorStyles.Top;
        this.rightsLabel.BackColor = Color.Transparent;
        this.rightsLabel.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.rightsLabel.Location = new Point(141, 166);
        this.rightsLabel.Name = "label6";
        this.rightsLabel.Size = new Size(247, 28);
        this.rightsLabel.TabIndex = 5;
        this.rightsLabel.Text = "All rights reserved";
        this.rightsLabel.TextAlign = ContentAlignment.MiddleCenter;
        this.pictureBox.Image = (Image)resources.GetObject("pictureBox1.Image");
        this.pictureBox.Location = new Point(12, 12);
        this.pictureBox.Name = "pictureBox1";
        this.pictureBox.Size = new Size(132, 126);
        this.pictureBox.TabIndex = 0;
        this.pictureBox.TabStop = false;
        base.CancelButton = this.closeButton;
        base.ClientSize = new Size(526, 301);
        base.Controls.Add(this.websiteLink);
        base.Controls.Add(this.closeButton);
        base.Controls.Add(this.creditsLabel);
        base.Controls.Add(this.copyrightLabel);
        base.Controls.Add(this.descriptionLabel);
        base.Controls.Add(this.versionLabel);
        base.Controls.Add(this.titleLabel);
        base.Controls.Add(this.pictureBox);
        base.Controls.Add(this.rightsLabel);
        base.FormBorderStyle = FormBorderStyle.FixedDialog;
        base.MaximizeBox = false;
        base.MinimizeBox = false;
        base.Name = "AboutForm";
        base.ShowIcon = false;
        base.StartPosition = FormStartPosition.CenterParent;
        this.Text = "About SmarTTY";
        ((System.ComponentModel.ISupportInitialize)this.pictureBox).EndInit();
        base.ResumeLayout(false);
        base.PerformLayout();
    }
}
