using System;
using System.IO;
using System.Xml.Serialization;

//XmlSerializer helpers for settings files and deep copies; extraTypes are the derived types the XML may hold.
public static class FileSerializer
{
	public static byte[] Serialize(object obj, Type[] extraTypes)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			new XmlSerializer(obj.GetType(), extraTypes).Serialize(stream, obj);
			return stream.ToArray();
		}
	}

	public static T Deserialize<T>(byte[] data, Type[] extraTypes)
	{
		using (MemoryStream stream = new MemoryStream(data))
			return (T)new XmlSerializer(typeof(T), extraTypes).Deserialize(stream);
	}

	public static T Deserialize<T>(string filePath, Type[] extraTypes)
	{
		using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			return (T)new XmlSerializer(typeof(T), extraTypes).Deserialize(stream);
	}

	public static T LoadXml<T>(string filePath, params Type[] extraTypes)
	{
		return Deserialize<T>(filePath, extraTypes);
	}

	public static void SaveXml(object obj, string filePath, params Type[] extraTypes)
	{
		using (FileStream stream = File.Create(filePath))
			new XmlSerializer(obj.GetType(), extraTypes).Serialize(stream, obj);
	}
}
