/*
 * Keeps the known products keyed by package id, ignoring case, merging the catalogue from
 * IProductClient with installations saved as JSON under the app data path, and runs update checks.
 * Start loads the settings and installations, then starts a loop that each second looks for a
 * newer installer process and runs automatic checks; StopAsync cancels it and saves both files. A
 * check, one at a time behind a semaphore, refreshes catalogue info and purchases, raises
 * NewProduct and RemovedProduct, then asks NugetHelper for each product's available version and
 * changed packages and ends with CheckUpdatesComplete.
 */
namespace StockSharp.Installer;

using System.Text.Json;

using Ecng.Configuration;

using NuGet.Packaging.Core;

using StockSharp.Community;
using StockSharp.Configuration;
using StockSharp.Logging;

public class ProductProvider : BaseLogReceiver
{
	/// <summary>
	/// Saved as JSON; record equality lets ChangeSettings skip a value that did not change.
	/// </summary>
	private record SettingsData(bool AllowPrereleaseVersions, TimeSpan CheckUpdatesInterval, TimeSpan ErrorSleepInterval);

	/// <summary>
	/// Locked on itself for every access; readers get copies.
	/// </summary>
	private readonly Dictionary<string, Product> _products = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Lets one check run at a time.
	/// </summary>
	private readonly SemaphoreSlim _checkLock = new(1, 1);
	private SettingsData _settings = new(false, TimeSpan.FromHours(1), TimeSpan.FromMinutes(5));
	/// <summary>
	/// Each check replaces _checkCts, so CancelUpdateCheck cancels the current one; _loopCts stays
	/// null until Start, which StopAsync uses to do nothing when never started.
	/// </summary>
	private CancellationTokenSource _checkCts = new(), _loopCts;
	private Task _loop = Task.CompletedTask;
	/// <summary>
	/// Written by callers and read by the loop on another thread.
	/// </summary>
	private volatile bool _auto;
	/// <summary>
	/// Starts at DateTime.MinValue, so the first automatic check runs as soon as auto-checking is
	/// on.
	/// </summary>
	private DateTime _lastCheck;
	/// <summary>
	/// _exitRaised keeps ExitRequested to one raise.
	/// </summary>
	private bool _lastFailed, _exitRaised;

	public ProductProvider(ILogSource parent, long installerProductId)
	{
		Parent = parent;
		InstallerProductId = installerProductId;
	}

	public event Action ExitRequested;
	public event Action SettingsUpdated;
	public event Action<Exception, object> CheckUpdatesComplete;
	public event Action<Product> NewProduct;
	public event Action<Product> RemovedProduct;

	internal long InstallerProductId { get; }
	/// <summary>
	/// Null when no profile is loaded.
	/// </summary>
	internal long? UserId => ConfigManager.TryGetService<ProfileHelper>()?.Message?.Id;

	private static string SettingsPath => Path.Combine(Paths.AppDataPath, "product_settings.json");
	private static string InstalledPath => Path.Combine(Paths.AppDataPath, "installed_products.json");

	/// <summary>
	/// A copy taken under the lock, so callers may enumerate it while a check changes the
	/// dictionary.
	/// </summary>
	public IEnumerable<Product> Products
	{
		get
		{
			lock (_products)
				return [.. _products.Values];
		}
	}

	public Product this[string productId]
	{
		get
		{
			lock (_products)
				return _products.GetValueOrDefault(productId);
		}
	}

	public Product TryGetByInstallPath(string installPath)
	{
		var path = InstallerHelper.NormalizePath(installPath);
		// Compares the normalized path with each installation folder, ignoring case.
		return Products.FirstOrDefault(p => path.Equals(p.Installation?.Folder, StringComparison.OrdinalIgnoreCase));
	}

	public bool AllowPrereleaseVersions
	{
		get => _settings.AllowPrereleaseVersions;
		// Each setter saves the settings file and raises SettingsUpdated, but only when the value
		// changes.
		set => ChangeSettings(_settings with { AllowPrereleaseVersions = value });
	}

	public TimeSpan CheckUpdatesInterval
	{
		get => _settings.CheckUpdatesInterval;
		set => ChangeSettings(_settings with { CheckUpdatesInterval = value });
	}

	public TimeSpan ErrorSleepInterval
	{
		get => _settings.ErrorSleepInterval;
		set => ChangeSettings(_settings with { ErrorSleepInterval = value });
	}

	// the loop started by Start() runs a check when this is on and the interval has passed since the last one
	public bool AutoCheckForUpdates { set => _auto = value; }

	private void ChangeSettings(SettingsData settings)
	{
		if (settings == _settings)
			return;

		_settings = settings;
		File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
		SettingsUpdated?.Invoke();
	}

	internal void SaveInstalled()
	{
		lock (_products)
			File.WriteAllText(InstalledPath, JsonSerializer.Serialize(_products.Values.Where(p => p.IsInstalled && !p.IsInstaller).Select(p => p.Installation)));
	}

	public void Start()
	{
		if (File.Exists(SettingsPath))
		{
			// The saved settings replace the defaults as a whole.
			_settings = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SettingsPath));
			SettingsUpdated?.Invoke();
		}

		if (File.Exists(InstalledPath))
		{
			lock (_products)
			{
				foreach (var inst in JsonSerializer.Deserialize<ProductInstallation[]>(File.ReadAllText(InstalledPath)))
					_products[inst.ProductId] = new(this, inst.ProductId) { Installation = inst };
			}
		}

		_loopCts = new();
		_loop = LoopAsync(_loopCts.Token);
	}

	public async Task StopAsync()
	{
		if (_loopCts is null)
			return;

		// Cancels the loop and any running check, waits for the loop to end, then saves settings
		// and installations.
		_loopCts.Cancel();
		CancelUpdateCheck();
		await _loop;
		File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings));
		SaveInstalled();
	}

	private async Task LoopAsync(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			try
			{
				// a newer installer process has saved its location: this one should close
				if (!_exitRaised && InstallerLocator.TryLoad() is { } saved && saved.ProcessId != Environment.ProcessId)
				{
					_exitRaised = true;
					ExitRequested?.Invoke();
				}

				// Example: with an interval of one hour and an error interval of five minutes, a
				// failed check is retried five minutes later and a successful one repeated an hour
				// later.
				if (_auto && DateTime.UtcNow - _lastCheck >= (_lastFailed ? ErrorSleepInterval : CheckUpdatesInterval))
					await CheckAsync();
			}
			catch (Exception ex)
			{
				this.AddErrorLog(ex);
			}

			// Cancellation ends the delay without throwing, and the while condition then stops the
			// loop.
			await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
		}
	}

	public void CancelUpdateCheck() => _checkCts.Cancel();

	/// <summary>
	/// Fire and forget: errors end up in CheckUpdatesComplete and the log.
	/// </summary>
	public void CheckForUpdates() => _ = CheckAsync();

	private async Task CheckAsync()
	{
		// A second caller waits for the running check and then runs its own.
		await _checkLock.WaitAsync();
		Exception error = null;

		try
		{
			_checkCts = new();
			var token = _checkCts.Token;
			// If the token is cancelled before the work starts, Task.Run throws
			// OperationCanceledException, which is caught below as the error.
			error = await Task.Run(() => RefreshAsync(token), token);
		}
		catch (Exception ex)
		{
			error = ex;
			this.AddErrorLog("update check failed: {0}", ex);
		}
		finally
		{
			// Recorded on failure too, so the loop waits ErrorSleepInterval before the next
			// automatic try.
			_lastCheck = DateTime.UtcNow;
			_lastFailed = error is not null;
			_checkLock.Release();
		}

		// Raised after the semaphore is released, with null on success and a snapshot of the
		// products.
		CheckUpdatesComplete?.Invoke(error, Products);
	}

	// returns the first error of a product whose versions could not be read; the others are checked all the same
	private async Task<Exception> RefreshAsync(CancellationToken token)
	{
		var client = ConfigManager.GetService<IProductClient>();
		// Entries without a package id are ignored; two entries with the same id, ignoring case,
		// make ToDictionary throw and fail the whole check.
		var catalogue = client.GetProducts().Where(p => !string.IsNullOrWhiteSpace(p.PackageId)).ToDictionary(p => p.PackageId, StringComparer.OrdinalIgnoreCase);
		// Purchases are asked for only when a user is signed in.
		var bought = UserId is null ? [] : client.GetPurchasedProducts().ToHashSet();
		var added = new List<Product>();
		var removed = new List<Product>();

		lock (_products)
		{
			foreach (var id in catalogue.Keys.Where(id => !_products.ContainsKey(id)))
				added.Add(_products[id] = new(this, id));

			foreach (var p in _products.Values)
			{
				// A product missing from the catalogue loses its Info; it stays while installed
				// and is dropped otherwise.
				p.Info = catalogue.GetValueOrDefault(p.ProductId);
				p.IsPurchased = p.Info is not null && bought.Contains(p.Info.Id);

				if (p.Info is null && !p.IsInstalled)
					removed.Add(p);
			}

			foreach (var p in removed)
				_products.Remove(p.ProductId);
		}

		// The events are raised after the lock is released.
		added.ForEach(p => NewProduct?.Invoke(p));
		removed.ForEach(p => RemovedProduct?.Invoke(p));

		var pre = AllowPrereleaseVersions;
		Exception error = null;

		foreach (var p in Products)
		{
			try
			{
				// the running installer is the installed version of its own product
				if (p.IsInstaller && !p.IsInstalled)
					p.Installation = new() { ProductId = p.ProductId, ProductName = p.ProductName, Version = InstallerLocator.Instance.Version, Folder = InstallerHelper.NormalizePath(Paths.InstallerDir) };

				// A failure of one product is logged and the first kept, and the loop goes on;
				// during cancellation the filter lets the exception end the check.
				var version = await NugetHelper.GetAvailableVersionAsync(p.ProductId, pre, this, token);
				p.AvailableVersion = version is null ? null : new(version);

				PackageIdentity[] changed = null;

				// Changed packages are worked out only for a newer version of an installation with
				// recorded packages: the new graph minus the installed identities. Example:
				// installed A 1.0 and B 2.0, new graph A 1.1, B 2.0 and C 1.0 give A 1.1 and C
				// 1.0.
				if (version is not null && p.InstalledVersion is { } installed && version > installed && p.Installation.Packages.Length > 0)
				{
					var had = p.Installation.Packages.Select(x => x.Identity).ToHashSet();
					changed = [.. (await NugetHelper.ResolveAsync(new(p.ProductId, version), pre, this, token)).Keys.Where(x => !had.Contains(x))];
				}

				p.UpdateAvailability(changed);
			}
			catch (Exception ex) when (!token.IsCancellationRequested)
			{
				this.AddErrorLog("update check of {0} failed: {1}", p.ProductId, ex);
				error ??= ex;
			}
		}

		// Every product gets Refresh, including those whose check failed.
		foreach (var p in Products)
			p.RaiseRefresh();

		return error;
	}
}
