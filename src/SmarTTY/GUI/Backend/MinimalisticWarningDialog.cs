/*
 * Information dialog explaining how to reach the hidden menu and tabs in minimalistic mode, with a
 * checkbox whose state the caller reads through HideNextTime after the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;

//Shown when the minimalistic mode is turned on
public class MinimalisticWarningDialog : Form
{
	readonly CheckBox cbHideNextTime = new CheckBox { Text = "Do not show this message again", AutoSize = true, Location = new Point(12, 84) };

	/// <summary>
	/// The dialog stores nothing itself; persisting the choice is up to the caller.
	/// </summary>
	public bool HideNextTime => cbHideNextTime.Checked;

	public MinimalisticWarningDialog()
	{
		var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(297, 80) };
		Controls.Add(new Label
		{
			Text = "In minimalistic mode the main menu and the tab headers are hidden.\r\nMove the mouse to the top edge of the window to show the menu, or to the edge holding the tabs to show them.",
			Location = new Point(12, 12),
			Size = new Size(360, 60)
		});
		Controls.Add(cbHideNextTime);
		Controls.Add(btnOK);
		AcceptButton = btnOK;
		Text = "Minimalistic mode";
		ClientSize = new Size(384, 115);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
	}
}
