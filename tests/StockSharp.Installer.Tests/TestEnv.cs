using System.Net;

using Ecng.Configuration;

using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

using StockSharp.Community;
using StockSharp.Configuration;
using StockSharp.Logging;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StockSharp.Installer.Tests;

public sealed class StatusReport : BaseLogReceiver, IInstallerStatusReport
{
	public List<string> Statuses { get; } = [];

	public void SetStatus(string status = "", bool reset = true, Exception error = null)
	{
		lock (Statuses)
			Statuses.Add(status);
	}
}

// one temp folder per test: the settings folder (XDG_CONFIG_HOME) with a NuGet.Config pointing both repo keys at folder feeds
public sealed class TestEnv : IDisposable
{
	public const string UserEmail = "user@test";
	private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);
	private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
	private bool _started;

	public string Root { get; } = Directory.CreateTempSubdirectory("ssi-test-").FullName;
	public string StockSharpFeed => Path.Combine(Root, "feed-stocksharp");
	public string NugetFeed => Path.Combine(Root, "feed-nuget");
	public StatusReport Report { get; } = new();

	public TestEnv()
	{
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
		Directory.CreateDirectory(StockSharpFeed);
		Directory.CreateDirectory(NugetFeed);
		WriteNuGetConfig(StockSharpFeed, NugetFeed);
		ConfigManager.RegisterService<IPackageConflictResolver>(null);
		ConfigManager.RegisterService<IInstallerStatusReport>(Report);
		NugetHelper.ResetResolverException();
	}

	public static void WriteNuGetConfig(string stocksharp, string nuget)
		=> File.WriteAllText(Path.Combine(Paths.AppDataPath, "NuGet.Config"), $"""
			<?xml version="1.0" encoding="utf-8"?>
			<configuration><packageSources><add key="stocksharp" value="{stocksharp}" /><add key="nuget" value="{nuget}" /></packageSources></configuration>
			""");

	public static ServerCredentials Credentials(string email) => new() { Email = email, Password = new NetworkCredential("", "pw").SecurePassword };

	// builds a package whose files hold "<id> <version> <path>"; a path not starting with lib/ or content/ goes to lib/net10.0/
	public static string Pack(string folder, string id, string version, string[] files, params string[] dependencies)
	{
		var builder = new PackageBuilder { Id = id, Version = NuGetVersion.Parse(version), Description = id };
		builder.Authors.Add("test");

		foreach (var file in files)
		{
			var target = file.StartsWith("lib/") || file.StartsWith("content/") ? file : $"lib/net10.0/{file}";
			builder.Files.Add(new PhysicalPackageFile(new MemoryStream(System.Text.Encoding.UTF8.GetBytes($"{id} {version} {file}"))) { TargetPath = target });
		}

		// "Id range" each
		if (dependencies.Length > 0)
			builder.DependencyGroups.Add(new(NuGetFramework.Parse("net10.0"), dependencies.Select(d => d.Split(' ')).Select(d => new PackageDependency(d[0], VersionRange.Parse(d[1])))));

		var path = Path.Combine(folder, $"{id}.{version}.nupkg");
		using (var stream = File.Create(path))
			builder.Save(stream);

		return path;
	}

	// publishes a public catalogue entry as another author (the signed-in user stays signed in)
	public static ProductInfoMessage Publish(string packageId, decimal price = 0)
	{
		var standIn = CommunityServicesRegistry.StandIn;
		var seller = standIn.Login(Credentials("seller@test"));
		standIn.SetCanPublish(seller.Id.Value, true);
		var info = standIn.AddProduct(new() { Name = packageId, PackageId = packageId, Scope = ProductScopes.Public, ContentType = ProductContentTypes.StandaloneEXE, Price = price > 0 ? new() { Value = price } : null });
		standIn.Login(Credentials(UserEmail));
		return info;
	}

	// creates and starts the services as the program does, signs in and waits for the first check
	public async Task<ProductProvider> StartAsync()
	{
		InstallerHelper.CreateServices(new Logger("test"), Extensions.Installer.Id);
		var provider = ConfigManager.GetService<ProductProvider>();
		var firstCheck = NextCheckAsync(provider);
		var profile = ConfigManager.GetService<ProfileHelper>();
		profile.Register(_ => Task.FromResult(Credentials(UserEmail)), null);
		InstallerHelper.StartServices();
		_started = true;
		await profile.LoginTask.WaitAsync(_timeout);
		await firstCheck;
		return provider;
	}

	public async Task<ProductProvider> RestartAsync()
	{
		await InstallerHelper.DeinitServicesAsync();
		return await StartAsync();
	}

	private static async Task<Exception> NextCheckAsync(ProductProvider provider)
	{
		var done = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
		Action<Exception, object> handler = (error, _) => done.TrySetResult(error);
		provider.CheckUpdatesComplete += handler;

		try
		{
			return await done.Task.WaitAsync(_timeout);
		}
		finally
		{
			provider.CheckUpdatesComplete -= handler;
		}
	}

	// runs a check and returns its error
	public static Task<Exception> CheckAsync(ProductProvider provider)
	{
		var next = NextCheckAsync(provider);
		provider.CheckForUpdates();
		return next;
	}

	public static async Task<Product> InstallAsync(ProductProvider provider, string packageId, string folder)
	{
		Assert.Null(await CheckAsync(provider));
		var product = provider[packageId];
		await product.InstallAsync(product.AvailableVersion, folder, CancellationToken.None);
		return product;
	}

	public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

	public void Dispose()
	{
		if (_started)
			InstallerHelper.DeinitServicesAsync().WaitAsync(_timeout).Wait();

		ConfigManager.RegisterService<IPackageConflictResolver>(null);
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
		Directory.Delete(Root, true);
	}
}
