using System.Drawing;

namespace VisualTTY
{
	//Settings of the remote file editor (GlobalSettings.Editor)
	public class EditorSettings
	{
		//Remote folder for the temporary copy a save uploads before it 'cat's it over the file
		public string TemporaryDirectory { get; set; } = "/tmp";
		public int TabSize { get; set; } = 4;
		public bool ShowLineNumbers { get; set; } = true;

		//The editor's colours in the given theme
		public EditorColors GetEffectiveColors(SmarTTYTheme theme)
		{
			// Only Dark gets fixed colours. Any other theme uses the system colours, so it follows
			// the Windows colour scheme.
			if (theme == SmarTTYTheme.Dark)
				return new EditorColors { BackColor = Color.FromArgb(30, 30, 30), TextColor = Color.Gainsboro, LineNumberBackground = Color.FromArgb(45, 45, 48), LineNumberForeground = Color.Gray };
			return new EditorColors { BackColor = SystemColors.Window, TextColor = SystemColors.WindowText, LineNumberBackground = SystemColors.ButtonFace, LineNumberForeground = Color.DarkGray };
		}
	}

	public class EditorColors
	{
		public Color BackColor, TextColor, LineNumberBackground, LineNumberForeground;
	}
}
