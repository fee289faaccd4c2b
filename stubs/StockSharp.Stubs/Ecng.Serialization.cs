// Stand-in for Ecng.Serialization (vendor library, not available): settings storage saved as an XML file.
using System.Xml;
using System.Xml.Linq;

using Ecng.Common;

namespace Ecng.Serialization;

public interface IPersistable
{
	void Load(SettingsStorage storage);
	void Save(SettingsStorage storage);
}

public class SettingsStorage
{
	internal readonly Dictionary<string, object> Values = [];

	public T GetValue<T>(string name, T defaultValue = default) => Values.TryGetValue(name, out var v) && v != null ? v.To<T>() : defaultValue;

	public SettingsStorage SetValue<T>(string name, T value)
	{
		Values[name] = value;
		return this;
	}
}

public static class PersistableHelper
{
	public static SettingsStorage Save(this IPersistable persistable)
	{
		var storage = new SettingsStorage();
		persistable.Save(storage);
		return storage;
	}

	public static void ForceLoad<T>(this T persistable, SettingsStorage storage)
		where T : IPersistable
		=> persistable.Load(storage);
}

// Values are written as text in the current culture (callers wrap this in Converter.DoInCulture); SettingsStorage.GetValue converts them back.
public class XmlSerializer<T>
	where T : SettingsStorage, new()
{
	public void Serialize(T graph, string fileName)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
		using var writer = XmlWriter.Create(fileName, new() { Indent = true, NewLineHandling = NewLineHandling.Entitize });
		Write(graph, "Settings").WriteTo(writer);
	}

	public T Deserialize(string fileName) => (T)Read(XElement.Load(fileName, LoadOptions.PreserveWhitespace), new T());

	private static XElement Write(SettingsStorage storage, string name)
	{
		var root = new XElement(name);

		foreach (var (key, value) in storage.Values)
		{
			if (value is null)
				continue;

			var e = new XElement("Value");
			e.SetAttributeValue("name", key);

			if (value is System.Collections.IEnumerable items and not string)
				e.Add(new XAttribute("kind", "array"), items.Cast<object>().Select(i => new XElement("Item", i.To<string>())));
			else
				e.Value = value.To<string>();

			root.Add(e);
		}

		return root;
	}

	private static SettingsStorage Read(XElement element, SettingsStorage storage)
	{
		foreach (var e in element.Elements("Value"))
		{
			storage.Values[(string)e.Attribute("name")] = (string)e.Attribute("kind") switch
			{
				"array" => e.Elements("Item").Select(i => i.Value).ToArray(),
				_ => e.Value,
			};
		}

		return storage;
	}
}
