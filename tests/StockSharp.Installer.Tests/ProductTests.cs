using Ecng.Configuration;

using NuGet.Packaging.Core;
using NuGet.Resolver;
using NuGet.Versioning;

using StockSharp.Community;
using StockSharp.Configuration;

using Xunit;

namespace StockSharp.Installer.Tests;

public class ProductTests
{
	static string[] FilesIn(string folder)
		=> [.. Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order()];

	[Fact]
	public async Task InstallLaysDownNearestFrameworkFilesAndIsKnownAfterRestart()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt", "sub/data.txt", "lib/net472/legacy.txt", "content/readme.txt"], "Acme.Lib 1.0.0");
		TestEnv.Pack(env.NugetFeed, "Acme.Lib", "1.0.0", ["lib/netstandard2.0/lib.txt"]);
		var provider = await env.StartAsync();
		var folder = env.Folder("app");

		var product = await TestEnv.InstallAsync(provider, "Acme.App", folder);

		Assert.Equal(["app.txt", "lib.txt", "readme.txt", Path.Combine("sub", "data.txt")], FilesIn(folder));
		Assert.Same(product, provider.TryGetByInstallPath(folder + Path.DirectorySeparatorChar));
		Assert.Contains(env.Report.Statuses, s => s.StartsWith("extracting Acme.Lib"));

		provider = await env.RestartAsync();
		Assert.Equal("1.0.0", provider["Acme.App"].Installation.Version);
		Assert.Same(provider["Acme.App"], provider.TryGetByInstallPath(folder));
	}

	[Fact]
	public async Task UpdateReplacesChangedPackagesAndDropsRemovedFiles()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt", "old.txt"], "Acme.Lib 1.0.0");
		TestEnv.Pack(env.StockSharpFeed, "Acme.Lib", "1.0.0", ["lib.txt"]);
		var provider = await env.StartAsync();
		var folder = env.Folder("app");
		var product = await TestEnv.InstallAsync(provider, "Acme.App", folder);
		Assert.Null(product.AvailableUpdate);

		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "2.0.0", ["app.txt", "new.txt"], "Acme.Lib 1.0.0");
		Assert.Null(await TestEnv.CheckAsync(provider));
		Assert.Equal([new PackageIdentity("Acme.App", NuGetVersion.Parse("2.0.0"))], product.AvailableUpdate.GetChangedPackages());

		await product.UpdateAsync(product.AvailableVersion, true, CancellationToken.None);

		Assert.Equal(["app.txt", "lib.txt", "new.txt"], FilesIn(folder));
		Assert.Equal("Acme.App 2.0.0 app.txt", File.ReadAllText(Path.Combine(folder, "app.txt")));
		Assert.Null(product.AvailableUpdate);
	}

	[Fact]
	public async Task RepairRestoresDeletedFile()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt"]);
		var provider = await env.StartAsync();
		var folder = env.Folder("app");
		var product = await TestEnv.InstallAsync(provider, "Acme.App", folder);
		File.Delete(Path.Combine(folder, "app.txt"));

		await product.RepairAsync(product.AvailableVersion, CancellationToken.None);

		Assert.True(File.Exists(Path.Combine(folder, "app.txt")));
	}

	[Fact]
	public async Task RemoveLeavesFolderWithoutProductFiles()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt", "sub/data.txt"]);
		var provider = await env.StartAsync();
		var folder = env.Folder("app");
		File.WriteAllText(Path.Combine(folder, "mine.txt"), "user's own");
		var product = await TestEnv.InstallAsync(provider, "Acme.App", folder);

		await product.RemoveAsync(CancellationToken.None);

		Assert.Equal(["mine.txt"], Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
		Assert.False(product.IsInstalled);
		Assert.Null(provider.TryGetByInstallPath(folder));
	}

	[Fact]
	public async Task ConflictingDependenciesGiveInvalidOperationWithResolverException()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt"], "Acme.A [1.0.0]", "Acme.B 1.0.0");
		TestEnv.Pack(env.StockSharpFeed, "Acme.B", "1.0.0", ["b.txt"], "Acme.A [2.0.0]");
		TestEnv.Pack(env.StockSharpFeed, "Acme.A", "1.0.0", ["a.txt"]);
		TestEnv.Pack(env.StockSharpFeed, "Acme.A", "2.0.0", ["a.txt"]);
		var provider = await env.StartAsync();

		var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => TestEnv.InstallAsync(provider, "Acme.App", env.Folder("app")));

		Assert.IsType<NuGetResolverConstraintException>(ex.InnerException);
		Assert.False(provider["Acme.App"].IsInstalled);
	}

	[Fact]
	public async Task PaidProductNotBoughtCanBeBoughtButNotInstalled()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.Paid", 10);
		TestEnv.Pack(env.StockSharpFeed, "Acme.Paid", "1.0.0", ["app.txt"]);
		var provider = await env.StartAsync();
		var product = provider["Acme.Paid"];
		var folder = env.Folder("paid");

		Assert.True(product.CanBuy);
		Assert.False(product.CanInstall);
		var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => product.InstallAsync(product.AvailableVersion, folder, CancellationToken.None));
		Assert.Contains("bought", ex.Message);
		Assert.Empty(Directory.EnumerateFileSystemEntries(folder));

		CommunityServicesRegistry.StandIn.RecordPurchase(ConfigManager.GetService<ProfileHelper>().Message.Id.Value, product.StockSharpId);
		Assert.Null(await TestEnv.CheckAsync(provider));
		Assert.True(product.CanInstall);
	}

	[Fact]
	public async Task PrereleaseIsOfferedOnlyWithAllowPrereleaseVersions()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt"]);
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.1.0-beta", ["app.txt"]);
		var provider = await env.StartAsync();
		Assert.Equal("1.0.0", provider["Acme.App"].AvailableVersion.ToString());
		var updated = 0;
		provider.SettingsUpdated += () => updated++;

		provider.AllowPrereleaseVersions = true;
		Assert.Null(await TestEnv.CheckAsync(provider));

		Assert.Equal("1.1.0-beta", provider["Acme.App"].AvailableVersion.ToString());
		Assert.Equal(1, updated);
		Assert.True((await env.RestartAsync()).AllowPrereleaseVersions);
	}

	[Fact]
	public async Task CheckRaisesNewProductAndReportsUnreadableRepository()
	{
		using var env = new TestEnv();
		var provider = await env.StartAsync();
		var added = new List<string>();
		provider.NewProduct += p => added.Add(p.ProductId);
		TestEnv.Publish("Acme.New");

		Assert.Null(await TestEnv.CheckAsync(provider));
		Assert.Equal(["Acme.New"], added);

		// a product added during a check that fails is announced all the same
		TestEnv.WriteNuGetConfig(env.StockSharpFeed, Path.Combine(env.Root, "missing"));
		TestEnv.Publish("Acme.Later");
		Assert.NotNull(await TestEnv.CheckAsync(provider));
		Assert.Equal(["Acme.New", "Acme.Later"], added);
	}

	[Fact]
	public async Task UnresolvableUpdateDoesNotStopCheckOfOtherProducts()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Publish("Acme.Other");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt"]);
		var provider = await env.StartAsync();
		await TestEnv.InstallAsync(provider, "Acme.App", env.Folder("app"));

		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "2.0.0", ["app.txt"], "Acme.Missing 1.0.0");
		TestEnv.Pack(env.StockSharpFeed, "Acme.Other", "1.0.0", ["other.txt"]);

		Assert.NotNull(await TestEnv.CheckAsync(provider));
		Assert.Equal("1.0.0", provider["Acme.Other"].AvailableVersion.ToString());
	}

	[Fact]
	public async Task NewerInstallerProcessRequestsExit()
	{
		using var env = new TestEnv();
		var provider = await env.StartAsync();
		var exit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		provider.ExitRequested += exit.SetResult;

		new InstallerLocator { ProcessId = Environment.ProcessId + 1 }.Save();

		await exit.Task.WaitAsync(TimeSpan.FromSeconds(10));
	}
}
