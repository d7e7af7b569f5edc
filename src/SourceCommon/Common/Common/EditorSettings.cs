namespace VisualTTY
{
	//Settings of the remote file editor (GlobalSettings.Editor)
	public class EditorSettings
	{
		//Remote folder for the temporary copy a save uploads before it 'cat's it over the file
		public string TemporaryDirectory = "/tmp";
		public int TabSize = 4;
		public bool ShowLineNumbers = true;
	}
}
