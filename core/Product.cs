/*
 * Models one product: its catalogue info, its installed state (folder, packages and the files each
 * package laid down) and the version and update on offer, with install, update, repair and remove.
 * Every operation runs through RunAsync, which reports progress through an optional
 * IInstallerStatusReport and, on success, saves the installed list through the owning
 * ProductProvider, recomputes AvailableUpdate and raises the events. Install and update resolve
 * the version's package graph with NugetHelper and extract only packages not already installed;
 * the per-package file lists kept in ProductInstallation are what removal and clean-up delete
 * later.
 */
namespace StockSharp.Installer;

using System.Diagnostics;

using Ecng.Common;
using Ecng.Configuration;

using NuGet.Packaging.Core;
using NuGet.Versioning;

using StockSharp.Community;
using StockSharp.Logging;
using StockSharp.Messages;

/// <summary>
/// Skip shares the value 0 with None.
/// </summary>
public enum ProductAction { None = 0, Skip = None, Install, Update, Repair, Remove }

public class ProductVersion(NuGetVersion version)
{
	public NuGetVersion Version { get; } = version;

	public override string ToString() => Version.ToString();
}

public class ProductUpdate(NuGetVersion from, NuGetVersion to, PackageIdentity[] changed)
{
	public IEnumerable<PackageIdentity> GetChangedPackages() => changed;

	public override string ToString() => from is null ? to.ToString() : $"{from} -> {to}";
}

/// <summary>
/// Files are paths relative to the installation folder as Extract returns them; Version holds the
/// normalized string that Identity parses back.
/// </summary>
public record InstalledPackage(string Id, string Version, string Repository, string[] Files)
{
	/// <summary>
	/// Builds a new identity on each call and throws when Version is not a valid NuGet version.
	/// </summary>
	internal PackageIdentity Identity => new(Id, NuGetVersion.Parse(Version));
}

public class ProductInstallation
{
	public string ProductId { get; init; }
	public string ProductName { get; init; }
	public string Version { get; init; }
	public string Folder { get; init; }
	public InstalledPackage[] Packages { get; init; } = [];

	/// <summary>
	/// Only top-level .exe files are considered, names starting with ProductId first (the sort is
	/// stable, so package order holds otherwise), and the first existing one wins. Example: files
	/// "Hydra.exe", "tools/x.exe" and "Other.exe" with ProductId "Hydra" try Hydra.exe first and
	/// never tools/x.exe.
	/// </summary>
	private string Executable => Packages.SelectMany(p => p.Files)
		.Where(f => Path.GetDirectoryName(f).Length == 0 && f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
		.OrderBy(f => !f.StartsWith(ProductId, StringComparison.OrdinalIgnoreCase))
		.Select(f => Path.Combine(Folder, f)).FirstOrDefault(File.Exists);

	public bool CanRun => Executable is not null;

	/// <summary>
	/// Starts through the shell in the installation folder; the returned process handle is disposed
	/// at once while the application keeps running.
	/// </summary>
	public void RunApplication() => Process.Start(new ProcessStartInfo(Executable) { WorkingDirectory = Folder, UseShellExecute = true })?.Dispose();
}

public class Product
{
	private const ProductContentTypes _connectors = ProductContentTypes.Connector | ProductContentTypes.StockConnector | ProductContentTypes.CryptoConnector;

	private readonly ProductProvider _provider;
	/// <summary>
	/// Set once feedback has been loaded, so later calls skip the server unless forced.
	/// </summary>
	private bool _detailsLoaded;

	internal Product(ProductProvider provider, string productId)
	{
		_provider = provider;
		ProductId = productId;
	}

	public event Action Refresh;
	public event Action InstalledVersionChanged;

	public string ProductId { get; }
	public ProductInfoMessage Info { get; internal set; }
	public ProductInstallation Installation { get; internal set; }
	public ProductVersion AvailableVersion { get; internal set; }
	public ProductUpdate AvailableUpdate { get; private set; }
	internal bool IsPurchased { get; set; }

	public IEnumerable<ProductFeedbackMessage> FeedbackMessages { get; private set; } = [];
	public double? Rating { get; private set; }
	public bool? WasRated { get; private set; }

	public string ProductName => Info?.Name ?? Installation?.ProductName ?? ProductId;
	public string Description => Info?.Description;
	public long StockSharpId => Info?.Id ?? 0;
	public ProductContentTypes? ContentType => Info?.ContentType;
	public Currency Price => Info?.Price;
	/// <summary>
	/// Parsed again from the stored string on each read.
	/// </summary>
	internal NuGetVersion InstalledVersion => Installation is null ? null : NuGetVersion.Parse(Installation.Version);

	public bool IsInstaller => Info is not null && Info.Id == _provider.InstallerProductId;
	public bool IsMyProduct => Info is not null && Info.Author == _provider.UserId;
	/// <summary>
	/// A missing price or one of zero or less counts as free.
	/// </summary>
	public bool IsFreeProduct => !(Price?.Value > 0);
	public bool CanBuy => !IsFreeProduct && !IsPurchased && !IsMyProduct;
	/// <summary>
	/// A paid product that is bought or the user's own, whose type has any connector flag.
	/// </summary>
	public bool IsPurchasedConnector => !IsFreeProduct && !CanBuy && ContentType is { } t && (t & _connectors) != 0;
	public bool IsInstalled => Installation is not null;
	public bool IsUpdateAvailable => AvailableUpdate is not null;
	/// <summary>
	/// A paid product not yet bought can be neither installed, updated nor repaired; removal stays
	/// open.
	/// </summary>
	public bool CanInstall => !IsInstalled && AvailableVersion is not null && !CanBuy;
	public bool CanUpdate => IsInstalled && IsUpdateAvailable && !CanBuy;
	public bool CanRepair => IsInstalled && !CanBuy;
	public bool CanRemove => IsInstalled;
	public bool CanModify => IsMyProduct;
	/// <summary>
	/// Needs a signed-in user.
	/// </summary>
	public bool CanRate => IsInstalled && _provider.UserId is not null && !IsMyProduct;

	// connectors and strategies are plugins: they go into the folder of an installed application
	public string PluginType => ContentType is { } t && (t & (_connectors | ProductContentTypes.Strategy)) != 0 ? t.ToString() : null;

	/// <summary>
	/// Joins with " / " the names of products whose type is exactly StandaloneEXE, the installer
	/// excluded; with none, "StockSharp" is returned.
	/// </summary>
	public string GetPluginParentAppName(string pluginType)
		=> string.Join(" / ", _provider.Products.Where(p => p.ContentType == ProductContentTypes.StandaloneEXE && !p.IsInstaller).Select(p => p.ProductName)) is { Length: > 0 } names ? names : "StockSharp";

	public bool CanInstallInNonEmptyFolder() => PluginType is not null;

	// AvailableUpdate is the move to AvailableVersion when it is newer than what is installed (or nothing is installed)
	internal void UpdateAvailability(PackageIdentity[] changed = null)
	{
		var to = AvailableVersion?.Version;
		var from = InstalledVersion;
		// Example: installed 1.0.0 and available 1.2.0 give an update from 1.0.0 to 1.2.0 whose
		// changed list, when none is passed, is just the product's own package at 1.2.0; available
		// 1.0.0 gives null; with nothing installed, from is null and the update reads "1.2.0".
		AvailableUpdate = to is not null && (from is null || to > from) ? new(from, to, changed ?? [new(ProductId, to)]) : null;
	}

	internal void RaiseRefresh() => Refresh?.Invoke();

	public async Task EnsureProductDetailsAsync(bool force)
	{
		// Reads as (loaded and not forced) or no catalogue info: without Info nothing is loaded.
		if (_detailsLoaded && !force || Info is null)
			return;

		// The client call runs on a thread-pool thread, not on the caller's.
		var list = await Task.Run(() => ConfigManager.GetService<IProductClient>().GetFeedbacks(Info.Id).ToArray());
		FeedbackMessages = list;
		// The rating is the mean of all feedback, null when there is none; WasRated stays null
		// when nobody is signed in.
		Rating = list.Length == 0 ? null : list.Average(f => f.Rating);
		WasRated = _provider.UserId is { } user ? list.Any(f => f.Author == user) : null;
		_detailsLoaded = true;
		Refresh?.Invoke();
	}

	public Task InstallAsync(ProductVersion version, string installPath, CancellationToken token)
		=> RunAsync("install", report => LayDownAsync(version.Version, InstallerHelper.NormalizePath(installPath), false, report, token));

	public Task UpdateAsync(ProductVersion version, bool removeOldFiles, CancellationToken token)
		=> RunAsync("update", report => LayDownAsync(version.Version, Installation.Folder, removeOldFiles, report, token));

	// lays the installed packages down again (the installed version, whatever is available)
	public Task RepairAsync(ProductVersion version, CancellationToken token) => RunAsync("repair", async report =>
	{
		// Re-extracts each recorded package from its recorded repository, overwriting its files;
		// the installation record itself is left as it was.
		foreach (var package in Installation.Packages)
			await ExtractAsync(package.Identity, package.Repository, Installation.Folder, report, token);
	});

	public Task RemoveAsync(CancellationToken token) => RunAsync("remove", report =>
	{
		Step(report, $"removing {ProductName} from {Installation.Folder}");
		// Only files recorded for the packages are deleted; anything else in the folder stays, as
		// do the folders holding it.
		DeleteFiles(Installation.Folder, Installation.Packages.SelectMany(p => p.Files));
		// With no installation, the save in RunAsync leaves the product out of the installed list.
		Installation = null;
		return Task.CompletedTask;
	});

	private async Task RunAsync(string action, Func<IInstallerStatusReport, Task> body)
	{
		// The report is optional; without one, steps go to the provider's log.
		var report = ConfigManager.TryGetService<IInstallerStatusReport>();

		try
		{
			// Only install and update are refused for a paid product not bought; repair and remove
			// go ahead.
			if (action is "install" or "update" && CanBuy)
				throw new InvalidOperationException($"'{ProductName}' is a paid product that has not been bought: buy it before you {action} it.");

			await body(report);
		}
		catch (Exception ex)
		{
			// The failure is reported and rethrown, so nothing is saved and no event is raised;
			// Installation is replaced only at the end of a lay-down, so it keeps its old value,
			// while files already extracted stay on disk.
			report?.SetStatus($"{action} {ProductName} failed", true, ex);
			throw;
		}

		// Saving comes first so the file matches the new state; the update is then recomputed from
		// the new installed version, with only the product's own package as changed.
		_provider.SaveInstalled();
		UpdateAvailability();
		Step(report, $"{action} {ProductName} complete", true);
		InstalledVersionChanged?.Invoke();
		Refresh?.Invoke();
	}

	private void Step(IInstallerStatusReport report, string text, bool last = false)
	{
		(report ?? (ILogReceiver)_provider).AddInfoLog(text);
		report?.SetStatus(text, last);
	}

	// resolves the version's packages, replaces those that changed (all on a new install) and, when asked, removes files no longer shipped
	private async Task LayDownAsync(NuGetVersion version, string folder, bool removeOldFiles, IInstallerStatusReport report, CancellationToken token)
	{
		Step(report, $"resolving {ProductId} {version}");
		var packages = await NugetHelper.ResolveAsync(new(ProductId, version), _provider.AllowPrereleaseVersions, _provider, token);

		var old = Installation?.Packages ?? [];
		// Keeps the records of installed packages whose exact id and version are in the new graph;
		// their files are not written again.
		var laid = old.Where(p => packages.ContainsKey(p.Identity)).ToList();

		// Every package of the graph without such a record is downloaded and extracted. Example:
		// old A 1.0 and B 2.0, new A 1.1 and B 2.0: B is kept and A 1.1 is extracted.
		foreach (var (id, repo) in packages.Where(p => laid.All(l => !l.Identity.Equals(p.Key))))
			laid.Add(new(id.Id, id.Version.ToNormalizedString(), repo, await ExtractAsync(id, repo, folder, report, token)));

		if (removeOldFiles)
			DeleteFiles(folder, old.SelectMany(p => p.Files).Except(laid.SelectMany(p => p.Files)));

		Installation = new() { ProductId = ProductId, ProductName = ProductName, Version = version.ToNormalizedString(), Folder = folder, Packages = [.. laid] };
	}

	private async Task<string[]> ExtractAsync(PackageIdentity package, string repo, string folder, IInstallerStatusReport report, CancellationToken token)
	{
		Step(report, $"downloading {package} from {repo}");
		// The package is held in memory and the reader is disposed once extraction ends.
		using var reader = await NugetHelper.DownloadAsync(package, repo, _provider, token);
		Step(report, $"extracting {package} into {folder}");
		return NugetHelper.Extract(reader, folder);
	}

	private static void DeleteFiles(string folder, IEnumerable<string> files)
	{
		foreach (var file in files)
		{
			// Files already gone are skipped.
			if (File.Exists(Path.Combine(folder, file)))
				File.Delete(Path.Combine(folder, file));

			// drop the folders that this leaves empty, up to the install folder
			for (var dir = Path.GetDirectoryName(file); dir.Length > 0; dir = Path.GetDirectoryName(dir))
			{
				var full = Path.Combine(folder, dir);

				if (!Directory.Exists(full) || Directory.EnumerateFileSystemEntries(full).Any())
					break;

				Directory.Delete(full);
			}
		}
	}
}
