/*
 * Ties one settings object to an XML file: the constructor reads it once, and Save writes it back
 * after creating the containing directory.
 */
using System;
using System.IO;

public class FileBackedSettings<Type> where Type : class, new()
{
	public readonly string FilePath;

	private readonly Type settings;

	public string Directory => Path.GetDirectoryName(FilePath);

	public Type Settings => settings;

	public FileBackedSettings(string filePath)
	{
		FilePath = filePath;
		// Any load error is swallowed, so a missing, corrupt or null-yielding file leaves a new
		// default instance.
		try
		{
			if (File.Exists(filePath))
			{
				settings = FileSerializer.LoadXml<Type>(filePath);
			}
		}
		catch
		{
		}
		if (Settings == null)
		{
			settings = new Type();
		}
	}

	public FileBackedSettings(params string[] pathParts)
		: this(PathHelper.JoinPaths(pathParts))
	{
	}

	public void Save()
	{
		System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
		FileSerializer.SaveXml(Settings, FilePath);
	}
}
