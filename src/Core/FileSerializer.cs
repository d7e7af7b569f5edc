/*
 * Keeps one XmlSerializer for each root type and set of extra types, and uses it to turn objects
 * into XML bytes or files and back again. Every public method goes through GetSerializer, whose
 * lock lets callers on several threads share the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

//XmlSerializer helpers for settings files and deep copies; extraTypes are the derived types the XML may hold.
public static class FileSerializer
{
	private static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

	private static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
	{
		// The key is the root type's assembly-qualified name with each extra type's name appended
		// after a '|', a null entry adding only the separator; root T with extras [A, null] gives
		// "T|A|".
		string key = type.AssemblyQualifiedName;
		if (extraTypes != null)
			foreach (Type t in extraTypes)
				key += "|" + (t == null ? "" : t.AssemblyQualifiedName);
		lock (serializers)
		{
			XmlSerializer serializer;
			if (!serializers.TryGetValue(key, out serializer))
			{
				// Created once per key and kept for the process lifetime, because a serializer
				// built with extra types is costly to create and the framework does not reuse it.
				serializer = new XmlSerializer(type, extraTypes);
				serializers.Add(key, serializer);
			}
			return serializer;
		}
	}

	public static byte[] Serialize(object obj, Type[] extraTypes)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			// Uses the object's runtime type, so a derived object is written with its own members
			// and is cached under a different key than its base type.
			GetSerializer(obj.GetType(), extraTypes).Serialize(stream, obj);
			return stream.ToArray();
		}
	}

	public static T Deserialize<T>(byte[] data, Type[] extraTypes)
	{
		using (MemoryStream stream = new MemoryStream(data))
			return (T)GetSerializer(typeof(T), extraTypes).Deserialize(stream);
	}

	public static T Deserialize<T>(string filePath, Type[] extraTypes)
	{
		// ReadWrite sharing lets the file be read while another handle has it open for writing.
		using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			return (T)GetSerializer(typeof(T), extraTypes).Deserialize(stream);
	}

	public static T LoadXml<T>(string filePath, params Type[] extraTypes)
	{
		return Deserialize<T>(filePath, extraTypes);
	}

	public static void SaveXml(object obj, string filePath, params Type[] extraTypes)
	{
		// File.Create truncates any existing file before the new XML is written.
		using (FileStream stream = File.Create(filePath))
			GetSerializer(obj.GetType(), extraTypes).Serialize(stream, obj);
	}
}
