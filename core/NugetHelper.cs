/*
 * Talks to NuGet feeds for the installer: it finds a package's newest version, resolves a package
 * and its dependencies across the repository keys, downloads a package into memory and extracts
 * its files into a folder. InstallerRepoProvider turns a repository key into a source and builds
 * the cache context for each call, and ResolverFailed, which NugetHelper sets and clears, switches
 * caching off for later calls. When several repositories hold a package, ChooseRepository picks
 * one, asking a registered IPackageConflictResolver first. An install runs ResolveAsync, then
 * DownloadAsync and Extract for each resolved package with the repository it was mapped to.
 */
namespace StockSharp.Installer;

using Ecng.Configuration;

using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Resolver;
using NuGet.Versioning;

using StockSharp.Configuration;
using StockSharp.Logging;

public interface IPackageConflictResolver
{
	string ResolveNugetRepository(string packageId, IEnumerable<string> availableInRepoKeys);
}

public interface IInstallerStatusReport : ILogReceiver
{
	void SetStatus(string status = "", bool reset = true, Exception error = null);
}

public static class InstallerRepoProvider
{
	public static bool AllowNugetCache { get; set; }

	internal static bool ResolverFailed { get; set; }

	/// <summary>
	/// Caching is used only while it is allowed and no resolver failure is flagged; otherwise the
	/// context skips NuGet's cache and downloads directly.
	/// </summary>
	internal static SourceCacheContext CreateCache()
		=> AllowNugetCache && !ResolverFailed ? new() : new() { NoCache = true, DirectDownload = true };

	/// <summary>
	/// Finds a source by name, ignoring case, among those in the NuGet settings loaded from the app
	/// data path; a key not configured there falls back to the StockSharp feed for the stocksharp
	/// key and the public nuget.org V3 feed for any other key, named with the key itself.
	/// </summary>
	internal static PackageSource GetSource(string repoKey)
		=> new PackageSourceProvider(Settings.LoadDefaultSettings(Paths.AppDataPath)).LoadPackageSources()
			.FirstOrDefault(s => s.Name.Equals(repoKey, StringComparison.OrdinalIgnoreCase))
			?? new PackageSource(repoKey == NugetHelper.StockSharpKey ? "https://nuget.stocksharp.com/v3/index.json" : NuGetConstants.V3FeedUrl, repoKey);

	/// <summary>
	/// Each call reloads the settings and builds a new repository object.
	/// </summary>
	internal static SourceRepository GetRepository(string repoKey) => Repository.Factory.GetCoreV3(GetSource(repoKey));
}

public static class NugetHelper
{
	internal const string StockSharpKey = "stocksharp";

	// the program's own framework: package files are taken for the nearest one
	internal static readonly NuGetFramework Framework = NuGetFramework.Parse(OperatingSystem.IsWindows() ? "net10.0-windows" : "net10.0");

	/// <summary>
	/// Repositories are queried in this order, and ChooseRepository falls back to the first key
	/// that holds a package.
	/// </summary>
	public static IEnumerable<string> RepoKeys { get; } = [StockSharpKey, "nuget"];

	/// <summary>
	/// Once set, every cache context created afterwards skips the cache until
	/// ResetResolverException clears the flag.
	/// </summary>
	public static void SetResolverException() => InstallerRepoProvider.ResolverFailed = true;

	public static void ResetResolverException() => InstallerRepoProvider.ResolverFailed = false;

	/// <summary>
	/// Forwards each NuGet message to the receiver as a debug line whatever its level; with a null
	/// receiver the messages are dropped.
	/// </summary>
	sealed class NuGetLog(ILogReceiver log) : LoggerBase
	{
		public override void Log(ILogMessage message) => log?.AddDebugLog(message.Message);

		public override Task LogAsync(ILogMessage message)
		{
			Log(message);
			return Task.CompletedTask;
		}
	}

	public static async Task<NuGetVersion> GetLastVersionAsync(string packageId, string repoKey, bool includePrerelease, ILogReceiver log, CancellationToken token)
	{
		using var cache = InstallerRepoProvider.CreateCache();
		var res = await InstallerRepoProvider.GetRepository(repoKey).GetResourceAsync<FindPackageByIdResource>(token);
		var versions = await res.GetAllVersionsAsync(packageId, cache, new NuGetLog(log), token);
		// Prereleases are dropped unless asked for; when no version is left, DefaultIfEmpty yields
		// one null entry and Max returns null rather than throwing.
		return versions.Where(v => includePrerelease || !v.IsPrerelease).DefaultIfEmpty().Max();
	}

	public static async Task PushPackage(string packagePath, string repoKey, string apiKey, ILogReceiver log, CancellationToken token)
	{
		var res = await InstallerRepoProvider.GetRepository(repoKey).GetResourceAsync<PackageUpdateResource>(token);
		// No symbol source, a 300-second timeout, the same API key for whatever source NuGet asks
		// about, no symbol key, and duplicates are not skipped.
		await res.Push([packagePath], null, 300, false, _ => apiKey, _ => null, false, false, null, new NuGetLog(log));
	}

	// picks the repository for a package held by several: the registered resolver's answer when it holds the package, else the first key
	internal static string ChooseRepository(string packageId, IReadOnlyList<string> holders)
	{
		// Zero holders give null and one holder gives itself, without asking the resolver.
		if (holders.Count < 2)
			return holders.FirstOrDefault();

		// The resolver is optional; an answer outside the list, null included, is ignored.
		// Example: holders [stocksharp, nuget] and the answer "other" give stocksharp.
		var answer = ConfigManager.TryGetService<IPackageConflictResolver>()?.ResolveNugetRepository(packageId, holders);
		return holders.Contains(answer) ? answer : holders[0];
	}

	// the newest version of a package in the repository that the conflict rule picks; null when no repository holds it
	internal static async Task<NuGetVersion> GetAvailableVersionAsync(string packageId, bool includePrerelease, ILogReceiver log, CancellationToken token)
	{
		var found = new Dictionary<string, NuGetVersion>();

		foreach (var key in RepoKeys)
		{
			// A repository with no matching version is left out. Example: only nuget has 1.2.0, so
			// found is {nuget: 1.2.0} and ChooseRepository returns nuget without asking the
			// resolver.
			if (await GetLastVersionAsync(packageId, key, includePrerelease, log, token) is { } v)
				found[key] = v;
		}

		var repo = ChooseRepository(packageId, [.. found.Keys]);
		// The version comes from the chosen repository only, even when another repository holds a
		// newer one.
		return repo is null ? null : found[repo];
	}

	// the package and its dependencies across the repositories, each with the repository it comes from
	internal static async Task<Dictionary<PackageIdentity, string>> ResolveAsync(PackageIdentity target, bool includePrerelease, ILogReceiver log, CancellationToken token)
	{
		using var cache = InstallerRepoProvider.CreateCache();
		var logger = new NuGetLog(log);
		var available = new List<SourcePackageDependencyInfo>();
		var repoOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Breadth-first walk over package ids from the target; repoOf records the repository
		// chosen for each id and also marks ids already visited, ignoring case.
		var queue = new Queue<string>([target.Id]);

		while (queue.TryDequeue(out var id))
		{
			if (repoOf.ContainsKey(id))
				continue;

			var found = new Dictionary<string, SourcePackageDependencyInfo[]>();

			foreach (var key in RepoKeys)
			{
				var res = await InstallerRepoProvider.GetRepository(key).GetResourceAsync<DependencyInfoResource>(token);
				// For the target only its exact version is kept; for a dependency every version is
				// kept (prereleases only when asked), leaving the choice to the resolver.
				var infos = (await res.ResolvePackages(id, Framework, cache, logger, token))
					.Where(p => id.Equals(target.Id, StringComparison.OrdinalIgnoreCase) ? p.Version == target.Version : includePrerelease || !p.Version.IsPrerelease)
					.ToArray();

				if (infos.Length > 0)
					found[key] = infos;
			}

			// Any id in the graph that no repository holds stops the whole resolution.
			if (found.Count == 0)
				throw new InvalidOperationException($"package '{id}' was not found in {string.Join(", ", RepoKeys)}");

			// Each id gets one repository, and versions from the other repositories are dropped,
			// so the resolver chooses only among that repository's versions.
			var repo = repoOf[id] = ChooseRepository(id, [.. found.Keys]);
			available.AddRange(found[repo]);

			// Dependencies of every kept version are queued, including versions the resolver later
			// discards; ids already visited are skipped when dequeued.
			foreach (var dep in found[repo].SelectMany(p => p.Dependencies))
				queue.Enqueue(dep.Id);
		}

		// Lowest behavior picks the lowest version that meets each range; the target is both the
		// only target and the only required id, with no installed packages or preferred versions.
		var context = new PackageResolverContext(DependencyBehavior.Lowest, [target.Id], [target.Id], [], [], available, RepoKeys.Select(InstallerRepoProvider.GetSource), logger);

		try
		{
			// Each resolved package is paired with the repository recorded for its id during the
			// walk; a constraint failure is rethrown as InvalidOperationException with the same
			// message.
			return new PackageResolver().Resolve(context, token).ToDictionary(p => new PackageIdentity(p.Id, p.Version), p => repoOf[p.Id]);
		}
		catch (NuGetResolverConstraintException ex)
		{
			throw new InvalidOperationException(ex.Message, ex);
		}
	}

	internal static async Task<PackageArchiveReader> DownloadAsync(PackageIdentity package, string repoKey, ILogReceiver log, CancellationToken token)
	{
		using var cache = InstallerRepoProvider.CreateCache();
		// The stream is not disposed here: the returned reader reads from it, so the caller
		// disposes the reader.
		var stream = new MemoryStream();
		var res = await InstallerRepoProvider.GetRepository(repoKey).GetResourceAsync<FindPackageByIdResource>(token);

		if (!await res.CopyNupkgToStreamAsync(package.Id, package.Version, stream, cache, new NuGetLog(log), token))
			throw new InvalidOperationException($"package '{package}' was not found in '{repoKey}'");

		// Rewinds after the copy so the reader starts at the beginning of the package.
		stream.Position = 0;
		return new PackageArchiveReader(stream);
	}

	// lays down the package's files for the nearest framework; returns their paths relative to the folder
	internal static string[] Extract(PackageArchiveReader reader, string folder)
	{
		var files = new List<string>();

		// Lib and content items are handled as separate sets, each choosing its own nearest
		// framework; a set with no group compatible with Framework contributes no files.
		foreach (var groups in new[] { reader.GetLibItems(), reader.GetContentItems() })
		{
			var fw = new FrameworkReducer().GetNearest(Framework, groups.Select(g => g.TargetFramework));

			foreach (var item in groups.Where(g => g.TargetFramework == fw).SelectMany(g => g.Items))
			{
				var parts = item.Split('/');
				// Drops the top folder and, for a specific framework, the framework folder too.
				// Example: "lib/net8.0/sub/a.dll" gives "sub/a.dll"; "content/readme.txt" in a
				// framework-less group gives "readme.txt".
				var rel = Path.Combine(parts[(fw.IsSpecificFramework && parts.Length > 2 ? 2 : 1)..]);
				var path = Path.GetFullPath(Path.Combine(folder, rel));

				// Rejects any entry whose resolved path leaves the folder, such as one with "..".
				// The folder is expected as a full path without a trailing separator, otherwise no
				// path passes this check.
				if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
					throw new InvalidOperationException($"package '{reader.GetIdentity()}' holds a file outside its folder: {item}");

				Directory.CreateDirectory(Path.GetDirectoryName(path));

				// File.Create overwrites a file already at the path.
				using (var src = reader.GetStream(item))
				using (var dst = File.Create(path))
					src.CopyTo(dst);

				files.Add(rel);
			}
		}

		return [.. files];
	}
}
