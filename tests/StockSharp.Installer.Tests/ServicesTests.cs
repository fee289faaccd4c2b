using System.Net;

using Ecng.Configuration;

using StockSharp.Community;
using StockSharp.Configuration;
using StockSharp.Logging;

using Xunit;

namespace StockSharp.Installer.Tests;

public class ServicesTests
{
	static readonly TimeSpan _timeout = TimeSpan.FromSeconds(10);

	// services as App.InitServices makes them, without a sign-in yet
	static ProfileHelper CreateProfile()
	{
		InstallerHelper.CreateServices(new Logger("test"), Extensions.Installer.Id);
		return ConfigManager.GetService<ProfileHelper>();
	}

	[Fact]
	public async Task SignInThroughRegisteredRequestCompletesLoginTask()
	{
		using var env = new TestEnv();
		await env.StartAsync();
		var profile = ConfigManager.GetService<ProfileHelper>();

		Assert.True(profile.LoginTask.IsCompletedSuccessfully);
		Assert.Equal("user", profile.UserName);
		Assert.False(profile.CanPublish);
		Assert.True(profile.UploadMaxIconSize > 0);
		Assert.Same(CommunityServicesRegistry.AuthenticationClient, ConfigManager.GetService<IAuthenticationClient>());
	}

	[Fact]
	public async Task CancelledRequestStaysSignedOutAndLaterSignInReachesWaiters()
	{
		using var env = new TestEnv();
		var profile = CreateProfile();
		var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		profile.Register(_ => { asked.TrySetResult(); return Task.FromResult<ServerCredentials>(null); }, ex => Assert.Fail(ex.Message));
		var waiter = profile.LoginTask;

		profile.Start();
		await asked.Task.WaitAsync(_timeout);
		await Task.Delay(200);

		Assert.False(profile.IsLoggedIn);
		Assert.False(waiter.IsCompleted);

		profile.Register(_ => Task.FromResult(TestEnv.Credentials(TestEnv.UserEmail)), ex => Assert.Fail(ex.Message));
		profile.Start();

		await waiter.WaitAsync(_timeout);
		Assert.True(profile.IsLoggedIn);
	}

	[Fact]
	public async Task FailedSignInGoesToErrorHandler()
	{
		using var env = new TestEnv();
		var profile = CreateProfile();
		var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
		profile.Register(_ => Task.FromResult(new ServerCredentials { Email = "user@test", Password = new NetworkCredential("", "").SecurePassword }), ex => error.TrySetResult(ex));

		profile.Start();

		Assert.NotNull(await error.Task.WaitAsync(_timeout));
		Assert.False(profile.IsLoggedIn);
		Assert.False(profile.LoginTask.IsCompleted);
	}

	[Fact]
	public async Task AutoLogonCredentialsSignInWithoutAsking()
	{
		using var env = new TestEnv();
		var profile = CreateProfile();
		var cred = TestEnv.Credentials(TestEnv.UserEmail);
		cred.AutoLogon = true;
		profile.Register(_ => Task.FromResult(cred), null);
		profile.Start();
		await profile.LoginTask.WaitAsync(_timeout);
		Assert.DoesNotContain("\"pw\"", File.ReadAllText(Path.Combine(Paths.AppDataPath, "credentials.json")));

		profile = CreateProfile();
		profile.Register(_ => throw new InvalidOperationException("asked again"), ex => Assert.Fail(ex.Message));
		profile.Start();

		await profile.LoginTask.WaitAsync(_timeout);
		Assert.Equal("user", profile.UserName);
	}

	[Fact]
	public async Task AcceptedEulaIsKeptByServer()
	{
		using var env = new TestEnv();
		await env.StartAsync();
		var profile = ConfigManager.GetService<ProfileHelper>();
		Assert.False(profile.IsEULAAccepted);

		await profile.AcceptEULA();
		Assert.True(profile.IsEULAAccepted);

		await env.RestartAsync();
		Assert.True(ConfigManager.GetService<ProfileHelper>().IsEULAAccepted);
	}

	[Fact]
	public async Task TimerChecksUntilServicesAreDeinitialized()
	{
		using var env = new TestEnv();
		var provider = await env.StartAsync();
		var checks = 0;
		var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		provider.CheckUpdatesComplete += (_, _) => { Interlocked.Increment(ref checks); first.TrySetResult(); };

		provider.CheckUpdatesInterval = TimeSpan.Zero;
		provider.AutoCheckForUpdates = true;
		await first.Task.WaitAsync(_timeout);

		await InstallerHelper.DeinitServicesAsync();
		var stopped = checks;
		await Task.Delay(2500);

		Assert.Equal(stopped, checks);
	}

	[Fact]
	public async Task DetailsGiveFeedbackRatingAndWasRated()
	{
		using var env = new TestEnv();
		TestEnv.Publish("Acme.App");
		TestEnv.Pack(env.StockSharpFeed, "Acme.App", "1.0.0", ["app.txt"]);
		var provider = await env.StartAsync();
		var product = await TestEnv.InstallAsync(provider, "Acme.App", env.Folder("app"));
		await product.EnsureProductDetailsAsync(false);
		Assert.Null(product.Rating);
		Assert.False(product.WasRated);
		Assert.True(product.CanRate);

		ConfigManager.GetService<IProductClient>().SendFeedback(product.Info, 4, "good");
		await product.EnsureProductDetailsAsync(false);
		Assert.Null(product.Rating);

		await product.EnsureProductDetailsAsync(true);
		Assert.Equal(4, product.Rating);
		Assert.True(product.WasRated);
		Assert.Equal("good", Assert.Single(product.FeedbackMessages).Text);
	}

	[Fact]
	public async Task OwnPrivateProductIsMineInCatalogue()
	{
		using var env = new TestEnv();
		var provider = await env.StartAsync();
		var profile = ConfigManager.GetService<ProfileHelper>();

		var info = ConfigManager.GetService<IProductClient>().AddProduct(new() { Name = "Mine", PackageId = "Acme.Mine", Scope = ProductScopes.Private, Author = profile.Message.Id.Value });
		Assert.Null(await TestEnv.CheckAsync(provider));

		var product = provider["Acme.Mine"];
		Assert.True(product.IsMyProduct);
		Assert.Equal(info.Id, product.StockSharpId);
		Assert.False(product.CanBuy);
		Assert.False(provider[Extensions.Installer.PackageId].IsMyProduct);
	}
}
