// Stand-in for StockSharp.Configuration (vendor library, not available): the installer's folders, its location record and start settings.
using System.Globalization;
using System.Reflection;

using Ecng.Common;
using Ecng.Serialization;

using StockSharp.Localization;

namespace StockSharp.Configuration;

public static class Paths
{
	public static string AppDataPath => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "StockSharp", "Installer")).FullName;
	public static string InstallerDir => AppContext.BaseDirectory;
	public static string AppNameWithVersion => $"{LocalizedStrings.StockSharpInstaller} {InstallerLocator.Instance.Version}";

	internal static void SaveXml(SettingsStorage storage, string fileName)
		=> Converter.DoInCulture(CultureInfo.InvariantCulture, () => new XmlSerializer<SettingsStorage>().Serialize(storage, Path.Combine(AppDataPath, fileName)));
}

public class InstallerLocator
{
	private const string _fileName = "installer_location.xml";

	public static InstallerLocator Instance { get; } = new()
	{
		Path = Environment.ProcessPath,
		Version = (Assembly.GetEntryAssembly() ?? typeof(InstallerLocator).Assembly).GetName().Version?.ToString(),
		ProcessId = Environment.ProcessId,
	};

	public string Path { get; set; }
	public string Version { get; set; }
	public int ProcessId { get; set; }

	public void Save() => Paths.SaveXml(new SettingsStorage().SetValue(nameof(Path), Path).SetValue(nameof(Version), Version).SetValue(nameof(ProcessId), ProcessId), _fileName);

	public static InstallerLocator TryLoad()
	{
		var file = System.IO.Path.Combine(Paths.AppDataPath, _fileName);

		if (!File.Exists(file))
			return null;

		InstallerLocator locator = null;

		Converter.DoInCulture(CultureInfo.InvariantCulture, () =>
		{
			var s = new XmlSerializer<SettingsStorage>().Deserialize(file);
			locator = new() { Path = s.GetValue<string>(nameof(Path)), Version = s.GetValue<string>(nameof(Version)), ProcessId = s.GetValue<int>(nameof(ProcessId)) };
		});

		return locator;
	}
}

public class AppStartSettings
{
	public void TrySave()
	{
		try
		{
			Paths.SaveXml(new SettingsStorage()
				.SetValue("Path", Environment.ProcessPath)
				.SetValue("Culture", CultureInfo.CurrentUICulture.Name), "start_settings.xml");
		}
		catch (Exception)
		{
			// start settings are a convenience: failing to save them must not stop the program
		}
	}
}
