/*
 * Keeps one cached copy of the GUI preferences, loaded from an XML file under the local
 * application data folder. Current reloads it whenever the file's last-write time differs from the
 * timestamp recorded at the last load or save. Save records the new write time, so the store does
 * not reload its own write.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using VisualTTY;

public static class GuiPreferencesStore
{
	static CommonGUIPreferences _Preferences = null;

	static string PreferencesFile
	{
		get
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmarTTY", "GUIPreferences.xml");
		}
	}

	static CommonGUIPreferences LoadPreferences()
	{
		try
		{
			if(File.Exists(PreferencesFile))
			{
				var p = FileSerializer.LoadXml<CommonGUIPreferences>(PreferencesFile, new Type[0]);
				p._Timestamp = File.GetLastWriteTime(PreferencesFile);

				return p;
			}
		}
		catch
		{}

		// A missing, unreadable or unparsable file yields default preferences; load errors are
		// swallowed.
		return new CommonGUIPreferences();
	}

	public static CommonGUIPreferences Current
	{
		get
		{
			EnsureLoaded();
			return _Preferences;
		}
	}

	public static void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile));

			FileSerializer.SaveXml(_Preferences, PreferencesFile, new Type[0]);

			_Preferences._Timestamp = File.GetLastWriteTime(PreferencesFile);
		}
		catch
		{}
	}

	public static void EnsureLoaded()
	{
		try
		{
			// A reload happens when nothing is cached yet or when the file changed since the
			// recorded timestamp; if the file has been deleted, the cached copy is kept.
			if(_Preferences == null || (File.Exists(PreferencesFile) && File.GetLastWriteTime(PreferencesFile) != _Preferences._Timestamp))
				_Preferences = LoadPreferences();
		}
		catch
		{}
	}
}
