/*
 * Registers the community clients and the installer's own profile and product services in the
 * shared ConfigManager registry, then starts them so that a successful sign-in triggers a
 * catalogue update check. CreateServices must run before StartServices and DeinitServicesAsync,
 * because those two look the services up by type. Two small folder helpers sit alongside.
 */
namespace StockSharp.Installer;

using Ecng.Configuration;

using StockSharp.Community;
using StockSharp.Logging;

public static class InstallerHelper
{
	public static void CreateServices(ILogSource parent, long installerProductId)
	{
		ConfigManager.RegisterService(CommunityServicesRegistry.AuthenticationClient);
		ConfigManager.RegisterService(CommunityServicesRegistry.ProfileClient);
		ConfigManager.RegisterService(CommunityServicesRegistry.ProductClient);
		ConfigManager.RegisterService(CommunityServicesRegistry.FileClient);
		ConfigManager.RegisterService(new ProfileHelper(parent));
		ConfigManager.RegisterService(new ProductProvider(parent, installerProductId));
	}

	public static void StartServices()
	{
		var profile = ConfigManager.GetService<ProfileHelper>();
		var provider = ConfigManager.GetService<ProductProvider>();

		// the catalogue depends on who is signed in
		profile.LoginTask.ContinueWith(_ => provider.CheckForUpdates(), TaskContinuationOptions.OnlyOnRanToCompletion);

		provider.Start();
		// profile.Start returns at once and signs in on a worker thread. LoginTask is only ever
		// completed on success, so a failed or skipped sign-in never reaches CheckForUpdates.
		profile.Start();
	}

	public static Task DeinitServicesAsync() => ConfigManager.GetService<ProductProvider>().StopAsync();

	/// <summary>
	/// GetFullPath resolves relative segments against the current directory. Trimming the trailing
	/// separator lets two spellings of one folder, such as C:\S\ and C:\S, compare equal as
	/// strings.
	/// </summary>
	public static string NormalizePath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

	/// <summary>
	/// EnumerateFileSystemEntries throws if the folder does not exist. Any stops at the first
	/// entry, so a large folder is not fully listed.
	/// </summary>
	public static bool CheckDirContainsAnything(string path) => Directory.EnumerateFileSystemEntries(path).Any();
}
