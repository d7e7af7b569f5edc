using System;
using System.IO;

namespace VisualTTY
{
	public class GlobalSettings
	{
		public EditorSettings Editor = new EditorSettings();

		//The folder of SmarTTY's own files (saved connections, ...), created on first use.
		public static string DataDirectory
		{
			get
			{
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmarTTY");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}
	}
}
