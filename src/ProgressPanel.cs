using System;
using System.Drawing;
using System.Windows.Forms;

//"Waiting to complete..." strip of the remote file and folder dialogs: a busy indicator, a caption and a Cancel button.
//RemoteFolderBrowser names its members AnimateImage/Caption/CancelClicked, RemoteFileDialog IndicatorVisible/Label/Cancel.
public class ProgressPanel : UserControl
{
	readonly ProgressBar pbBusy = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(3, 3), Size = new Size(24, 16) };
	readonly System.Windows.Forms.Label lblCaption = new System.Windows.Forms.Label { AutoSize = true, Location = new Point(33, 5) };
	readonly Button btnCancel = new Button { Text = "Cancel", Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

	public event EventHandler CancelClicked;

	public ProgressPanel()
	{
		Size = new Size(327, 47);
		// Placed from the 327×47 size set just above. The Bottom|Right anchor keeps it in that
		// corner on resize.
		btnCancel.Location = new Point(Width - btnCancel.Width - 3, Height - btnCancel.Height - 3);
		// Raised with the panel, not the button, as sender.
		btnCancel.Click += (s, e) => CancelClicked?.Invoke(this, e);
		Controls.AddRange(new Control[] { pbBusy, lblCaption, btnCancel });
	}

	public bool AnimateImage
	{
		get { return pbBusy.Visible; }
		set { pbBusy.Visible = value; }
	}

	public string Caption
	{
		get { return lblCaption.Text; }
		set { lblCaption.Text = value; }
	}

	/// <summary>
	/// IndicatorVisible, Label and Cancel are aliases sharing the same state as AnimateImage,
	/// Caption and CancelClicked.
	/// </summary>
	public bool IndicatorVisible
	{
		get { return AnimateImage; }
		set { AnimateImage = value; }
	}

	public string Label
	{
		get { return Caption; }
		set { Caption = value; }
	}

	/// <summary>
	/// Handlers added through either event name are raised once per click and can be removed
	/// through either name.
	/// </summary>
	public event EventHandler Cancel
	{
		add { CancelClicked += value; }
		remove { CancelClicked -= value; }
	}
}
