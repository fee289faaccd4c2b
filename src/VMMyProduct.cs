/*
 * Edits a product owned by the signed-in author and saves it through the community product client.
 * Every property edit outside a fixed ignore list sets CanSave, which also puts a "not saved"
 * prefix on DisplayName. SaveAsync validates the fields, adds or updates the product, then syncs
 * user permissions by comparing the edited list with the last saved set of ids.
 * SetFromMessageAsync loads state from a ProductInfoMessage into a temporary instance and copies
 * it over. The version commands ask NuGet for the latest version, then pack and push the project,
 * with busy flags blocking overlapping runs.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Input;

	using Ecng.Collections;
	using Ecng.Common;
	using Ecng.ComponentModel;
	using Ecng.Configuration;
	using Ecng.Serialization;
	using Ecng.Xaml;

	using MoreLinq;

	using NuGet.Packaging;
	using NuGet.Versioning;

	using StockSharp.Community;
	using StockSharp.Logging;
	using StockSharp.Localization;

	class VMMyProduct : DXViewModelBase
	{
		/// <summary>
		/// User ids the server is believed to hold permissions for. It is the baseline that
		/// SaveAsync compares against and that CancelChanges restores, and it is null until a load
		/// or save sets it.
		/// </summary>
		private HashSet<long> _savedUserAccessList;
		/// <summary>
		/// UTC time of the last successful version lookup, used to throttle non-forced refreshes.
		/// Its default value means the first refresh always runs.
		/// </summary>
		private DateTime _lastRefreshTime;
		/// <summary>
		/// The edited list of users with access, observable so that bound views update.
		/// </summary>
		private readonly ObservableCollection<VMUser> _userAccessList = new();

		public VMMyProduct()
		{
			// Defaults for a product that has not been saved yet.
			ContentType = ProductContentTypes.Connector | ProductContentTypes.Strategy;
			Scope = ProductScopes.Private;

			CanSave = true;

			// Shared static helper, created by whichever instance is constructed first.
			if (DotNetHelper is null)
				DotNetHelper = new();

			// Changes to these state, derived and version properties are not user edits. If they
			// set CanSave, loading data or refreshing the version would mark the product dirty,
			// and CanSave would set itself.
			var ignoreCanSave = new[]
			{
				nameof(IsNew),
				nameof(CanSave),
				nameof(Message),
				nameof(DisplayPrefix),
				nameof(DisplayName),
				nameof(ProjectPath),
				nameof(CurrentVersion),
				nameof(NewVersion),
				nameof(IsRefreshingCurrentVersion),
				nameof(IsPublishing),
				nameof(CurrentVersionNotFound)
			};

			// Any other change marks the product dirty. For example, setting Description makes
			// CanSave true, and the CanSave case below then raises DisplayName so the prefix
			// appears.
			PropertyChanged += (_, args) =>
			{
				if (!ignoreCanSave.Contains(args.PropertyName))
				{
					CanSave = true;
				}

				switch (args.PropertyName)
				{
					// IsNew and DisplayName both depend on Message, so they are raised here.
					case nameof(Message):
						RaisePropertiesChanged(nameof(IsNew), nameof(DisplayName));
						break;

					case nameof(CanSave):
						RaisePropertiesChanged(nameof(DisplayName));
						break;
				}
			};
		}

		public static DotNetHelper DotNetHelper { get; private set; }

		public ProductInfoMessage Message
		{
			get => GetValue<ProductInfoMessage>();
			private set => SetValue(value);
		}

		/// <summary>
		/// Stays true until a message is loaded or AddProduct returns one.
		/// </summary>
		public bool IsNew => Message is null;

		public bool CanSave
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		public string Name
		{
			get => GetValue<string>();
			set
			{
				SetValue(value);
				RaisePropertyChanged(nameof(DisplayName));
			}
		}

		public string Description
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string PackageId
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string DocUrl
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public VMIcon Icon
		{
			get => GetValue<VMIcon>();
			set => SetValue(value);
		}

		public ProductContentTypes ContentType
		{
			get => GetValue<ProductContentTypes>();
			set => SetValue(value);
		}

		public ProductScopes Scope
		{
			get => GetValue<ProductScopes>();
			set => SetValue(value);
		}

		public decimal PriceRub
		{
			get => GetValue<decimal>();
			set => SetValue(value);
		}

		public decimal PriceUsd
		{
			get => GetValue<decimal>();
			set => SetValue(value);
		}

		public decimal RenewPriceRub
		{
			get => GetValue<decimal>();
			set => SetValue(value);
		}

		public decimal RenewPriceUsd
		{
			get => GetValue<decimal>();
			set => SetValue(value);
		}

		public ProductPriceTypes PurchasePeriod
		{
			get => GetValue<ProductPriceTypes>();
			set => SetValue(value);
		}

		/// <summary>
		/// Read-only view: change the list through AddUser and RemoveUser so that CanSave is set.
		/// </summary>
		public IEnumerable<VMUser> UserAccessList => _userAccessList;

		public string ProjectPath
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string CurrentVersion
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string CurrentVersionNotFound
		{
			get => GetValue<string>();
			private set => SetValue(value);
		}

		public string NewVersion
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public bool IsRefreshingCurrentVersion
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		public bool IsPublishing
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		public string DisplayName => DisplayPrefix + Name;
		/// <summary>
		/// For example, an unsaved product named "Bot" is shown with the localized "not saved" text
		/// in brackets, followed by "Bot".
		/// </summary>
		private string DisplayPrefix => IsNew || CanSave ? "[" + LocalizedStrings.NotSaved + "] " : string.Empty;

		public void AddUser(VMUser user)
		{
			if (user is null)
				return;

			// Users are matched by Id, so adding a duplicate is ignored and does not mark the
			// product dirty.
			var cur = _userAccessList.FirstOrDefault(u => u.Id == user.Id);
			if (cur is not null)
				return;

			CanSave = true;
			_userAccessList.Add(user);
		}

		public void RemoveUser(VMUser user)
		{
			if (user is null)
				return;

			var cur = _userAccessList.FirstOrDefault(u => u.Id == user.Id);
			if (cur is null)
				return;

			CanSave = true;
			// Removes by Id rather than by instance, because the caller may pass a different
			// VMUser object with the same Id.
			_userAccessList.RemoveWhere(u => u.Id == user.Id);
		}

		/// <summary>
		/// Discards edits by reloading from the stored message and the saved permission set.
		/// Because a non-null permission set is passed, the load never calls the server, so
		/// blocking with Wait here does not wait on a network request.
		/// </summary>
		public void CancelChanges()
		{
			if (IsNew)
				return;

			SetFromMessageAsync(Message, _savedUserAccessList ?? new HashSet<long>()).Wait();
		}

		/// <summary>
		/// Checks the fields in order and throws on the first failure. It trims Name, PackageId and
		/// DocUrl in place, and those edits go through the normal property setters.
		/// </summary>
		private void ValidateBeforeSaveProduct()
		{
			if (!CanSave)
				throw new InvalidOperationException("can't save in this state");

			Name = Name?.Trim();

			if (Name.IsEmpty())
				throw new ArgumentException(LocalizedStrings.ParameterIsEmptyParams.Put(LocalizedStrings.Name));

			PackageId = PackageId?.Trim() ?? string.Empty;

			// The package id must pass NuGet's id rules and stay within NuGet's maximum length.
			if (!PackageIdValidator.IsValidPackageId(PackageId) ||
				PackageId.Length > PackageIdValidator.MaxPackageIdLength)
				throw new ArgumentException(LocalizedStrings.Str2765Params.Put(LocalizedStrings.NugetPackageId));

			DocUrl = DocUrl?.Trim();

			if (!DocUrl.IsEmpty() && !Util.IsValidWebLink(DocUrl))
				throw new ArgumentException(LocalizedStrings.Str2765Params.Put(LocalizedStrings.Str221));

			var profileHelper = ConfigManager.TryGetService<ProfileHelper>();

			// A non-private scope is allowed only when the profile can publish. The error text
			// uses the scope's localized name from ScopesItemsSource.
			if (Scope != ProductScopes.Private && !profileHelper.CanPublish)
				throw new ArgumentException(LocalizedStrings.InvalidProductAccessParams.Put(ScopesItemsSource.Instance.Values.First(v => v.Value == Scope).DisplayName));

			// Fails when there is no icon or its PictureId is not positive.
			if (!(Icon?.PictureId > 0L))
				throw new ArgumentException(LocalizedStrings.ParameterIsEmptyParams.Put(LocalizedStrings.Icon));
		}

		/// <summary>
		/// Must run on the UI thread. Validation runs before any server call, so a rejected product
		/// never reaches the server.
		/// </summary>
		public async Task SaveAsync()
		{
			Util.EnsureUiThread();

			ValidateBeforeSaveProduct();

			this.AddDebugLog("product {0} ({1}): saving...", Message?.Id, Name);

			var pclient = CommunityServicesRegistry.ProductClient;

			var productId = Message?.Id ?? 0L;

			// On update, Name is sent as null and so is PackageId, which cannot be changed.
			var msg = new ProductInfoMessage
			{
				Id = productId,
				Name = IsNew ? Name : null,
				Description = Description,
				PackageId = IsNew ? PackageId : null, // cannot update
				Repository = PackageRepositories.NuGet
			};

			// Throws when no ProfileHelper service is registered.
			msg.Author = ConfigManager.TryGetService<ProfileHelper>()?.Message.Id ?? throw new InvalidOperationException("unknown author id");

			msg.DocUrl = DocUrl;
			msg.ContentType = ContentType;
			msg.Scope = Scope;
			msg.Picture = Icon?.PictureId ?? 0L;

			var op = IsNew ? "add" : "update";

			this.AddDebugLog("saving ({0}) product name='{1}', packageid='{2}'", op, Name, PackageId);

			if (IsNew)
			{
				msg = await Task.Run(() => pclient.AddProduct(msg));

				productId = msg.Id;

				// An id that is not positive is treated as a failure, and the check comes before
				// Message is set so the product is still new.
				if (productId <= 0)
					throw new InvalidOperationException(op + " product returned invalid id=" + msg.Id);

				// Setting Message makes IsNew false, so later saves send updates.
				Message = msg;
			}
			else
			{
				// update
				await Task.Run(() => pclient.UpdateProduct(msg));
			}

			this.AddDebugLog(op + " product successful (id = {0})", msg.Id);

			// Computes the permission diff. For example, saved {1,2} and current {2,3} give remove
			// {1} and add {3}. Users are assumed to have a non-null Id.
			var hashUserAccess = _userAccessList.Select(u => u.Id.Value).ToHashSet();

			if (_savedUserAccessList is null)
				_savedUserAccessList = new HashSet<long>();

			var addUsers = new HashSet<long>(hashUserAccess);
			addUsers.ExceptWith(_savedUserAccessList);

			var removeUsers = new HashSet<long>(_savedUserAccessList);
			removeUsers.ExceptWith(hashUserAccess);

			if (removeUsers.Any() || addUsers.Any())
			{
				this.AddDebugLog("product {0} ({1}): updating permissions...", productId, Name);

				foreach (var uid in removeUsers)
				{
					this.AddDebugLog("remove permission for user {0}", uid);

					await Task.Run(() => pclient.RemovePermission(productId, uid));

					this.AddDebugLog("remove permission success");

					// The saved set is updated after each successful call, so if a later call
					// fails, a retry sends only the remaining changes.
					_savedUserAccessList.Remove(uid);
				}

				foreach (var uid in addUsers)
				{
					this.AddDebugLog("add permission for user {0}", uid);

					await Task.Run(() => pclient.AddPermission(productId, uid));

					this.AddDebugLog("add permission success", productId, Name, uid);

					_savedUserAccessList.Add(uid);
				}
			}

			this.AddDebugLog("product {0} ({1}): save operation successful", productId, Name);

			// Cleared only after every step succeeds; if anything throws, CanSave stays true.
			CanSave = false;
		}

		public async Task SetFromProductAsync(Product product)
		{
			if (!product.IsMyProduct)
				throw new InvalidOperationException("not my product");

			var msg = product.Info;

			if (msg is null)
				throw new InvalidOperationException("message is null");

			await SetFromMessageAsync(msg);
		}

		public void CmdCopyVersion()
		{
			NewVersion = CurrentVersion;
		}

		public bool CanRefreshCurrentVersion()
		{
			return !IsRefreshingCurrentVersion;
		}

		public async Task CmdRefreshCurrentVersionAsync(bool force)
		{
			// Blocks a second refresh while one is already running.
			if (IsRefreshingCurrentVersion)
				return;

			try
			{
				// Without force, a call made within one minute of the last successful lookup does
				// nothing; for example, a call 40 seconds after is skipped.
				if (!force && DateTime.UtcNow - _lastRefreshTime < TimeSpan.FromMinutes(1))
					return;

				IsRefreshingCurrentVersion = true;

				var version = await NugetHelper.GetLastVersionAsync(PackageId, "stocksharp", includePrerelease: false, this, CancellationToken.None);

				_lastRefreshTime = DateTime.UtcNow;
				CurrentVersion = version?.ToString();

				// A lookup that returns no version shows the localized "not found" text.
				if (CurrentVersion.IsEmpty())
				{
					CurrentVersionNotFound = LocalizedStrings.Str1658;
				}
				else
				{
					CurrentVersionNotFound = null;
				}
			}
			catch (Exception ex)
			{
				this.AddErrorLog(ex);

				// Errors are logged and shown in a message box, not rethrown, so callers awaiting
				// this method are not interrupted by a lookup failure.
				new MessageBoxBuilder()
					.Text(ex.Message.IsEmpty() ? ex.ToString() : ex.Message)
					.Owner(App.MainWindow).Error().Show();
			}
			finally
			{
				IsRefreshingCurrentVersion = false;
			}
		}

		public bool CanPublish()
		{
			return !IsPublishing && !IsRefreshingCurrentVersion && !IsNew &&
				DotNetHelper is not null && File.Exists(ProjectPath);
		}

		public async Task CmdPublishAsync()
		{
			if (IsPublishing && IsRefreshingCurrentVersion)
				return;

			try
			{
				IsPublishing = true;

				this.AddDebugLog("refreshing last version...");
				await CmdRefreshCurrentVersionAsync(false);
				this.AddDebugLog("last version is: {0}", CurrentVersion ?? "<none>");

				// NuGetVersion.Parse throws on malformed text, and the catch below shows that
				// error.
				var currVer = CurrentVersion.IsEmpty() ? null : NuGetVersion.Parse(CurrentVersion);

				if (NewVersion.IsEmpty())
					throw new InvalidOperationException(LocalizedStrings.NewVersionMustBeGreater);

				var newVer = NuGetVersion.Parse(NewVersion);

				// The new version must be strictly greater than the current one. For example,
				// current 1.2.0 with new 1.2.0 is rejected, and when no current version exists any
				// version is accepted.
				if (CurrentVersion != null && newVer <= currVer)
					throw new InvalidOperationException(LocalizedStrings.NewVersionMustBeGreater);

				var profileHelper = ConfigManager.TryGetService<ProfileHelper>();

				// Packs the project into a .nupkg and pushes it. The forced refresh afterwards
				// skips the throttle so the pushed version shows up.
				var nupkg = await DotNetHelper.PackProjectAsync(ProjectPath, PackageId, newVer, profileHelper.UserName, Description);
				await NugetHelper.PushPackage(nupkg.FullName, "stocksharp", null, this, CancellationToken.None);

				this.AddDebugLog("push complete. refreshing last version (force=true)...");
				await CmdRefreshCurrentVersionAsync(force: true);
				this.AddDebugLog("last version is: {0}", CurrentVersion ?? "<none>");
			}
			catch (Exception ex)
			{
				this.AddErrorLog(ex);

				new MessageBoxBuilder()
					.Text(ex.Message.IsEmpty() ? ex.ToString() : ex.Message)
					.Owner(App.MainWindow).Error().Show();
			}
			finally
			{
				IsPublishing = false;
				// Makes WPF re-check command availability, such as CanPublish, now that the busy
				// flag is cleared.
				CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// Fills a fresh instance and then copies it over this one. Supplied permissions are used
		/// as given; otherwise a private product fetches them from the server and other scopes get
		/// none. If loading permissions fails, the error is logged, the user list stays empty and
		/// the saved set becomes null.
		/// </summary>
		private async Task SetFromMessageAsync(ProductInfoMessage msg, IEnumerable<long> permissions = null)
		{
			var product = new VMMyProduct
			{
				Name = msg.Name,
				Description = msg.Description,
				PackageId = msg.PackageId,
				DocUrl = msg.DocUrl,
				ContentType = msg.ContentType,
				Scope = msg.Scope,
				PurchasePeriod = msg.PriceType,
				Icon = new(msg.Picture, false)
			};

			// Only RUB and USD prices are mapped; a missing price or another currency leaves the
			// price at zero.
			switch (msg.Price?.Type)
			{
				case CurrencyTypes.RUB: product.PriceRub = msg.Price.Value; break;
				case CurrencyTypes.USD: product.PriceUsd = msg.Price.Value; break;
			}

			switch (msg.RenewPrice?.Type)
			{
				case CurrencyTypes.RUB: product.RenewPriceRub = msg.RenewPrice.Value; break;
				case CurrencyTypes.USD: product.RenewPriceUsd = msg.RenewPrice.Value; break;
			}

			product._userAccessList.Clear();
			product._savedUserAccessList?.Clear();

			try
			{
				var plist = (permissions?.ToArray()) ??
					(msg.Scope == ProductScopes.Private ? (await Task.Run(() => CommunityServicesRegistry.ProductClient.GetPermissions(msg.Id)))
														  .ToArray()
													    : ArrayHelper.Empty<long>());

				this.AddDebugLog("list of permission for product {0} ({1}): {2} users", msg.Id, msg.Name, plist.Length);

				plist.Select(id => new VMUser(id))
					.ForEach(u => product._userAccessList.Add(u));

				product._savedUserAccessList = plist.ToHashSet();
			}
			catch (Exception ex)
			{
				this.AddErrorLog("error getting list of permission for product {0} ({1}): {2}", msg.Id, msg.Name, ex);
			}

			product.Message = msg;

			// Copying raises property changes that set CanSave, so it is reset afterwards.
			CopyFrom(product);

			CanSave = false;
		}

		/// <summary>
		/// Copies field by field. The VMUser objects and the saved-set reference are shared with
		/// the other instance, not cloned.
		/// </summary>
		private void CopyFrom(VMMyProduct other)
		{
			Name = other.Name;
			Description = other.Description;
			PackageId = other.PackageId;
			DocUrl = other.DocUrl;
			ContentType = other.ContentType;
			Scope = other.Scope;
			PriceRub = other.PriceRub;
			PriceUsd = other.PriceUsd;
			RenewPriceRub = other.RenewPriceRub;
			RenewPriceUsd = other.RenewPriceUsd;
			PurchasePeriod = other.PurchasePeriod;
			Icon = other.Icon;

			_userAccessList.Clear();
			other._userAccessList.ForEach(u => _userAccessList.Add(u));
			_savedUserAccessList = other._savedUserAccessList;

			Message = other.Message;
			CanSave = other.CanSave;
		}
	}

	/// <summary>
	/// Localized display names for product scopes. The shared Instance is used for validation
	/// messages, and an unknown scope throws.
	/// </summary>
	sealed class ScopesItemsSource : ItemsSourceBase<ProductScopes>
	{
		public ScopesItemsSource()
		{
		}

		public static ScopesItemsSource Instance { get; } = new();

		public static IEnumerable<IItemsSourceItem> AllValues => Instance.Values;

		protected override string GetName(ProductScopes value) => value switch
		{
			ProductScopes.Public => LocalizedStrings.PublicProduct,
			ProductScopes.Restricted => LocalizedStrings.RestrictedProduct,
			ProductScopes.Private => LocalizedStrings.PrivateProduct,
			_ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
		};
	}
}
