using Ecng.Configuration;

using Xunit;

namespace StockSharp.Installer.Tests;

public class RepositoryTests
{
	sealed class Resolver(string answer) : IPackageConflictResolver
	{
		public string ResolveNugetRepository(string packageId, IEnumerable<string> availableInRepoKeys) => answer;
	}

	[Fact]
	public async Task PushedVersionIsReadBackAsNewest()
	{
		using var env = new TestEnv();
		var build = env.Folder("build");

		foreach (var version in new[] { "1.9.0", "1.10.0" })
			await NugetHelper.PushPackage(TestEnv.Pack(build, "Acme.Robot", version, ["a.txt"]), "stocksharp", null, null, CancellationToken.None);

		Assert.Equal("1.10.0", (await NugetHelper.GetLastVersionAsync("Acme.Robot", "stocksharp", false, null, CancellationToken.None))?.ToString());
	}

	[Fact]
	public async Task PrereleaseIsIgnoredUnlessAsked()
	{
		using var env = new TestEnv();
		TestEnv.Pack(env.NugetFeed, "Acme.Robot", "1.0.0", ["a.txt"]);
		TestEnv.Pack(env.NugetFeed, "Acme.Robot", "1.1.0-beta", ["a.txt"]);

		Assert.Equal("1.0.0", (await NugetHelper.GetLastVersionAsync("Acme.Robot", "nuget", false, null, CancellationToken.None)).ToString());
		Assert.Equal("1.1.0-beta", (await NugetHelper.GetLastVersionAsync("Acme.Robot", "nuget", true, null, CancellationToken.None)).ToString());
	}

	[Fact]
	public async Task UnknownPackageGivesNull()
	{
		using var env = new TestEnv();
		Assert.Null(await NugetHelper.GetLastVersionAsync("Acme.Nothing", "stocksharp", true, null, CancellationToken.None));
	}

	[Fact]
	public async Task PackageInBothRepositoriesComesFromResolverAnswerElseFirstKey()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt"], "Acme.Lib [1.0.0]");
		TestEnv.Pack(env.NugetFeed, "Acme.App", "2.0.0", ["app.txt"], "Acme.Lib [1.0.0]");
		TestEnv.Pack(env.StockSharpFeed, "Acme.Lib", "1.0.0", ["lib.txt"]);
		TestEnv.Pack(env.NugetFeed, "Acme.Lib", "1.0.0", ["lib.txt"]);
		var provider = await env.StartAsync();

		Assert.Equal("1.0.0", provider["Acme.App"].AvailableVersion.ToString());

		ConfigManager.RegisterService<IPackageConflictResolver>(new Resolver("nuget"));
		var product = await TestEnv.InstallAsync(provider, "Acme.App", env.Folder("app"));

		Assert.Equal("2.0.0", product.Installation.Version);
		Assert.Equal(["nuget", "nuget"], product.Installation.Packages.Select(p => p.Repository));
	}
}
