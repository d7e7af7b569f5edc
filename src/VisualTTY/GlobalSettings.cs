/*
 * Holds the application-wide options and stores them as XML in GlobalSettings.xml under the user's
 * local data folder. Load gives null when the file is missing or unreadable, and Save writes the
 * whole object. Clone copies through the serializer, while CopyValuesTo copies the readable and
 * writable public properties onto an existing instance. Only DefaultDownloadDirectory raises
 * PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using VisualTTY.DeviceTerminal;

namespace VisualTTY
{
	public class GlobalSettings : INotifyPropertyChanged
	{
		public EditorSettings Editor { get; set; } = new EditorSettings();

		//The folder of SmarTTY's own files (saved connections, ...), created on first use.
		public static string DataDirectory
		{
			get
			{
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmarTTY");
				// Runs on every read of the property; CreateDirectory does nothing when the folder
				// already exists.
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		static string FilePath => Path.Combine(DataDirectory, "GlobalSettings.xml");

		public event PropertyChangedEventHandler PropertyChanged;

		public SmarTTYTheme Theme { get; set; }
		public HeaderOrientation TabHeaderOrientation { get; set; } = HeaderOrientation.Top;
		public HeaderOrientation SessionHeaderOrientation { get; set; } = HeaderOrientation.Bottom;

		public bool AutoWrapLines { get; set; } = true;
		public bool AutoCloseTabs { get; set; } = true;
		public bool ShowUnrecognizedCharactersAsHex { get; set; }
		public bool CopyOnSelection { get; set; } = true;
		public bool UseCtrlShortcuts { get; set; } = true;
		public bool InterceptCtrlClipboardShortcuts { get; set; }
		public bool OpenLocalDirAfterDownload { get; set; } = true;
		public bool ShowMinimalisticModeWarning { get; set; } = true;

		public string FontName { get; set; }
		public float FontSize { get; set; }

		//The terminal font: the chosen one, or a monospace default
		[XmlIgnore]
		public Font EffectiveFont
		{
			get
			{
				// Falls back to the generic monospace family at size 10 when no name is set, the
				// size is 0, or the Font constructor throws.
				if (FontName != null && FontSize != 0)
					try
					{
						return new Font(FontName, FontSize);
					}
					catch
					{
					}
				return new Font(FontFamily.GenericMonospace, 10);
			}
		}

		public int LargeBlockCutoffPoint { get; set; }
		public TerminalEmulator.BeepMode BeepMode { get; set; } = TerminalEmulator.BeepMode.Flash;
		public string BeepFileName { get; set; }
		public DeviceTerminalSettings.ColorWrapper DefaultTextColor { get; set; }
		public ConsolePalette PaletteOverride { get; set; }

		public enum ScrollbarMode { Show, Hide, Auto }
		public ScrollbarMode VerticalScrollbarMode { get; set; } = ScrollbarMode.Auto;
		public ScrollbarMode HorizontalScrollbarMode { get; set; } = ScrollbarMode.Auto;

		public string DefaultUploadDirectory { get; set; }

		string _DefaultDownloadDirectory;
		public string DefaultDownloadDirectory
		{
			get => _DefaultDownloadDirectory;
			set
			{
				_DefaultDownloadDirectory = value;
				// The only property that notifies listeners; the others change without notice.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultDownloadDirectory)));
			}
		}

		public VirtualTerminalSettings VirtualTerminal { get; set; } = new VirtualTerminalSettings();

		public XServerType XServer { get; set; }
		public string CustomXServerPath { get; set; }
		//Extra command-line arguments of the X server
		public string XMingMode { get; set; } = "-multiwindow -clipboard";

		//Returns null when there are no saved settings or they cannot be read
		public static GlobalSettings Load()
		{
			try
			{
				// Any exception while reading is swallowed and the caller gets null, the same as
				// when no file exists.
				if (File.Exists(FilePath))
					return FileSerializer.LoadXml<GlobalSettings>(FilePath);
			}
			catch
			{
			}
			return null;
		}

		public void Save()
		{
			FileSerializer.SaveXml(this, FilePath);
		}

		public GlobalSettings Clone()
		{
			// The serialize and deserialize round trip gives fresh Editor, VirtualTerminal and
			// PaletteOverride objects. EffectiveFont is marked XmlIgnore and is computed instead.
			return FileSerializer.Deserialize<GlobalSettings>(FileSerializer.Serialize(this, null), null);
		}

		public void CopyValuesTo(GlobalSettings target)
		{
			// The copy is shallow: the target ends up sharing Editor, VirtualTerminal and the
			// other reference-typed values. EffectiveFont has no setter and is skipped. Setting
			// DefaultDownloadDirectory raises the target's PropertyChanged.
			foreach (var prop in typeof(GlobalSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
				if (prop.CanRead && prop.CanWrite)
					prop.SetValue(target, prop.GetValue(this));
		}
	}

	public class VirtualTerminalSettings
	{
		//';'-separated file extensions that become links in the Smart Terminal
		public string AutoLinkExtensions { get; set; } = ".c;.cpp;.h;.hpp;.cs;.py;.sh;.txt;.log;.xml;.json;.mk;.cmake";
		public CompletionTriggers CompletionTriggers { get; set; } = new CompletionTriggers();
		public bool InteractiveModeWrapper { get; set; } = true;
		public string DefaultShell { get; set; } = "bash";
		public bool ShowFileExplorer { get; set; } = true;
		public VirtualTerminalMode DefaultMode { get; set; }
	}

	public class CompletionTriggers
	{
		public bool FirstCharacterInWord { get; set; } = true;
		public bool Space { get; set; } = true;
		public bool Slash { get; set; } = true;
		public bool CtrlSpace { get; set; } = true;
	}

	public enum VirtualTerminalMode { NotSet, Enabled, Disabled }
}

public enum SmarTTYTheme { Light, Dark }

public enum XServerType { None, Vcxsrv, XMing, Custom }

public enum HeaderOrientation { Top, Bottom, Left, Right }
