/*
 * Builds the product list page. It mirrors the provider's products as VMProduct wrappers and shows
 * them through two filtered views, installed and available. It also tracks the per-product actions
 * and EULA acceptance, and saves the content-type filter to an XML file. Provider events are
 * posted to the UI dispatcher before they touch the collection. Every add, remove, search or
 * filter change ends in Refresh, which rebuilds the filter caption and re-evaluates both views.
 * CmdNext turns non-Skip selections into the action list and picks the next wizard page. Instances
 * come from the static Load, which restores saved settings after construction.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.Windows.Data;
	using System.Windows.Navigation;
	using System.Linq;
	using System.Globalization;
	using System.Runtime.CompilerServices;

	using Ecng.Xaml;
	using Ecng.Common;
	using Ecng.Collections;
	using Ecng.ComponentModel;
	using Ecng.Configuration;
	using Ecng.Serialization;

	using MoreLinq;

	using StockSharp.Logging;
	using StockSharp.Configuration;
	using StockSharp.Localization;
	using StockSharp.Community;

	class VMPageProductsList : VMPageProductsBase
	{
		/// <summary>
		/// Snapshot taken when the filter popup opens and compared on close to decide whether
		/// anything changed.
		/// </summary>
		private HashSet<ProductContentTypes> _productTypeFilterCopy;
		private readonly ObservableCollection<VMProduct> _products = new ObservableCollection<VMProduct>();
		/// <summary>
		/// Both views wrap the same _products collection and differ only in their Filter
		/// predicates.
		/// </summary>
		private readonly ListCollectionView _installedProducts;
		private readonly ListCollectionView _availableProducts;
		public IEnumerable<VMProduct> Products => _products;
		public ICollectionView InstalledProducts => _installedProducts;
		public ICollectionView AvailableProducts => _availableProducts;

		public VMProduct SelectedProduct
		{
			get => GetValue<VMProduct>();
			private set => SetValue(value);
		}

		public string SearchString
		{
			get => GetValue<string>();
			set
			{
				SetValue(value);
				RaisePropertyChanged(nameof(IsSearchStringEmpty));
			}
		}

		public bool IsSearchStringEmpty => SearchString.IsEmpty();

		public bool IsFilterEnabled
		{
			get => GetValue<bool>();
			set => SetValue(value);
		}

		public bool ShowStandaloneApps
		{
			// The four Show properties read and write membership in _productTypeFilter. Their
			// setters do not refresh the views; that waits for HandleFilterPopupClosed.
			get => _productTypeFilter.Contains(ProductContentTypes.StandaloneEXE);
			set => SetFilter(ProductContentTypes.StandaloneEXE, value);
		}

		public bool ShowStockConnectors
		{
			get => _productTypeFilter.Contains(ProductContentTypes.StockConnector);
			set => SetFilter(ProductContentTypes.StockConnector, value);
		}

		public bool ShowCryptoConnectors
		{
			get => _productTypeFilter.Contains(ProductContentTypes.CryptoConnector);
			set => SetFilter(ProductContentTypes.CryptoConnector, value);
		}

		public bool ShowSourceCode
		{
			get => _productTypeFilter.Contains(ProductContentTypes.SourceCode);
			set => SetFilter(ProductContentTypes.SourceCode, value);
		}

		public string TypeFilterInfo
		{
			get => GetValue<string>();
			private set => SetValue(value);
		}

		public bool IsEULARequestInProgress
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		public bool IsEULAAccepted
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		/// <summary>
		/// Refresh raises the notification for this, because it depends on the view count rather
		/// than a stored value.
		/// </summary>
		public bool ShowInstalledHeader => _installedProducts.Count > 0;

		/// <summary>
		/// Field initializers run before the constructor body, so this set already exists when the
		/// constructor sets ShowStandaloneApps.
		/// </summary>
		private readonly HashSet<ProductContentTypes> _productTypeFilter = new HashSet<ProductContentTypes>();
		const string ProductTypeFilterName = "ProductTypeFilter";

		private VMPageProductsList(VMPageProducts vmProducts)
			: base(vmProducts)
		{
			// Defaults are filtering on, showing only standalone apps. The static Load may
			// overwrite both from the saved file.
			IsFilterEnabled = true;
			ShowStandaloneApps = true;
			_installedProducts = new ListCollectionView(_products);
			_availableProducts = new ListCollectionView(_products);

			// Installed products ignore the type filter; only available ones are narrowed by
			// content type.
			_installedProducts.Filter = p => ((VMProduct)p).IsInstalled && CheckTextFilter((VMProduct)p);
			_availableProducts.Filter = p => !((VMProduct)p).IsInstalled && CheckTextFilter((VMProduct)p) && CheckTypeFilter((VMProduct)p);

			// Handlers are posted to the dispatcher so the collection behind the views changes on
			// the UI thread.
			ProductProvider.NewProduct += prod => XamlHelper.GuiAsync(Dispatcher, () => OnNewProduct(prod));
			ProductProvider.RemovedProduct += prod => XamlHelper.GuiAsync(Dispatcher, () => OnRemovedProduct(prod));

			ProductProvider.Products.ForEach(OnNewProduct);

			var propNames = new[]
			{
				nameof(SearchString),
				nameof(IsFilterEnabled),
			};

			// Only search text and the filter on/off switch trigger an immediate refresh. Type
			// checkbox changes wait for the popup to close.
			PropertyChanged += (_, args) =>
			{
				if (propNames.Contains(args.PropertyName))
					Refresh();
			};

			// Not awaited: the constructor returns while login completes, and errors are logged
			// inside the method.
			UpdateEULAStateAsync();
		}

		protected override void DisposeManaged()
		{
			_products.ForEach(p => p.Dispose());
			base.DisposeManaged();
		}

		private async System.Threading.Tasks.Task UpdateEULAStateAsync()
		{
			try
			{
				IsEULARequestInProgress = true;

				var pfh = ConfigManager.TryGetService<ProfileHelper>();
				// IsEULARequestInProgress stays true until the login task finishes.
				await pfh.LoginTask;
				IsEULAAccepted = pfh.IsEULAAccepted;
			}
			catch (Exception ex)
			{
				this.AddErrorLog(ex);
			}
			finally
			{
				IsEULARequestInProgress = false;
			}
		}

		private static readonly string ConfigPath = System.IO.Path.Combine(Paths.AppDataPath, "page_products_list.xml");

		public void HandleFilterPopupOpening()
		{
			_productTypeFilterCopy = new HashSet<ProductContentTypes>(_productTypeFilter);
		}

		/// <summary>
		/// Example: the popup opens with {StandaloneEXE} and the user adds SourceCode, so the sets
		/// differ. If filtering was off, turning it on triggers Refresh through the PropertyChanged
		/// handler, so the method returns early. If the popup was never opened, the copy is null
		/// and the comparison is skipped.
		/// </summary>
		public void HandleFilterPopupClosed()
		{
			if (_productTypeFilterCopy != null &&
				_productTypeFilterCopy.SetEquals(_productTypeFilter))
			{
				// No need to refresh if filter selection hasn't changed
				return;
			}

			if (IsFilterEnabled == false && _productTypeFilter.Any())
			{
				// If filter selection has changed, but the filter isn't enabled, we need to enable it
				IsFilterEnabled = true;
				return;
			}

			Refresh();
		}

		private void SetFilter(ProductContentTypes type, bool include, [CallerMemberName] string name = null)
		{
			if (include)
				_productTypeFilter.Add(type);
			else
				_productTypeFilter.Remove(type);

			// The name comes from the calling property through CallerMemberName, so each Show
			// setter notifies itself.
			if (!name.IsEmpty())
				RaisePropertyChanged(name);
		}

		private bool CheckTextFilter(VMProduct product)
		{
			// Culture-lowercased, trimmed copy used only for the substring search below.
			var search = SearchString?.Trim().ToLower(CultureInfo.InstalledUICulture);

			if (search.IsEmptyOrWhiteSpace())
				return true;

			// The author prefix is checked on the raw SearchString, which is untrimmed and
			// case-sensitive. Example: "author:42" matches products whose Author.Id is 42, while
			// "author:bob" uses the author's name match. A product with no author never matches.
			if (SearchString.StartsWith("author:"))
			{
				var author = SearchString.Substring("author:".Length).Trim();

				if (long.TryParse(author, out var userId))
					return product.Author?.Id == userId;
				else
					return product.Author?.CheckUserNameMatch(author) ?? false;
			}

			// Otherwise a product matches when the text appears in its id, name or description; a
			// null description counts as no match.
			return product.Id.ToLower(CultureInfo.InstalledUICulture).Contains(search) ||
				product.Name.ToLower(CultureInfo.InstalledUICulture).Contains(search) ||
				(product.Description?.ToLower(CultureInfo.InstalledUICulture).Contains(search) ?? false);
		}

		private bool CheckTypeFilter(VMProduct product)
		{
			if (!IsFilterEnabled)
				return true;

			// While filtering is on, products with no content type are always hidden.
			if (product.Product.ContentType == null)
				return false;

			return _productTypeFilter.Contains(product.Product.ContentType.Value);
		}

		public void ResetSelectedActions()
		{
			_products.ForEach(p => p.Action = ProductAction.Skip);
		}

		public override void OnPageSelected()
		{
			base.OnPageSelected();

			this.Refresh();
		}

		private void OnNewProduct(Product product)
		{
			try
			{
				// Repeated notifications for the same ProductId add nothing.
				if (_products.FirstOrDefault(p => p.Id == product.ProductId) == null)
					_products.Add(new VMProduct(this, product));
			}
			finally
			{
				// Refresh runs in finally so the views update even if adding throws.
				this.Refresh();
			}
		}

		private void OnRemovedProduct(Product product)
		{
			try
			{
				// Removed wrappers are disposed as they leave the collection.
				_products.RemoveWhere(p => p.Id == product.ProductId).ForEach(p => p.Dispose());
			}
			finally
			{
				this.Refresh();
			}
		}

		public void HandleProductClick(VMProduct prod)
		{
			SelectedProduct = prod;
		}

		public void Refresh()
		{
			// Example: with filtering on and {StockConnector, SourceCode}, the caption is the
			// Str2933 label, a colon, then both display names joined by commas. An empty set shows
			// the Str1407 text, and with filtering off the caption is empty.
			TypeFilterInfo = IsFilterEnabled
								? ((LocalizedStrings.Str2933 + ": ") +
									(_productTypeFilter.Any()
										? _productTypeFilter.Select(v => v.GetFieldDisplayName()).Join(", ")
										: LocalizedStrings.Str1407))
								: string.Empty;

			_installedProducts.Refresh();
			_availableProducts.Refresh();

			RaisePropertyChanged(nameof(ShowInstalledHeader));
		}

		public void CmdForceCheckUpdates()
		{
			ConfigManager.GetService<ProductProvider>().CheckForUpdates();
		}

		public void CmdResetSearch()
		{
			SearchString = string.Empty;
		}

		public void CmdNext()
		{
			// Each new action receives the previous action for the same product, if one exists.
			var oldActions = VMProducts.Actions;

			var actions = _products
				.Where(p => p.Action != ProductAction.Skip)
				.Select(p => new VMProductAction(p.Product, p.Action,
					oldActions?.FirstOrDefault(a => a.Product == p.Product)))
				.ToArray();

			// With nothing selected, the page stays where it is and the old actions remain.
			if (!actions.Any())
				return;

			VMProducts.ResetActions(actions);

			VMPageProductsBase nextPage;
			// The settings page is bypassed when no product is being installed.
			if (VMProducts.PageInstallSettings.CanSkip)
				nextPage = VMProducts.PageInstallActions;
			else
				nextPage = VMProducts.PageInstallSettings;

			VMProducts.SetActivePage(nextPage);
		}

		public void CmdLicenseUriClick(RequestNavigateEventArgs args)
		{
			IOHelper.OpenLink("https://vendor.example/products/eula/", false);
			// Marked handled so the hyperlink does not also navigate by itself.
			args.Handled = true;
		}

		public async System.Threading.Tasks.Task CmdEULACheckedAsync()
		{
			try
			{
				// Already accepted: re-raising the notification makes bindings read the accepted
				// value again instead of keeping the toggled state.
				if (IsEULAAccepted)
				{
					RaisePropertyChanged(nameof(IsEULAAccepted));
					return;
				}

				IsEULARequestInProgress = true;

				var profile = ConfigManager.TryGetService<ProfileHelper>();
				await profile.AcceptEULA();
				IsEULAAccepted = profile.IsEULAAccepted;
			}
			catch (Exception ex)
			{
				// On failure, bindings are told to re-read the unchanged value.
				RaisePropertyChanged(nameof(IsEULAAccepted));
				this.AddErrorLog(ex);
				new MessageBoxBuilder().Error().Caption(LocalizedStrings.StockSharpInstaller).Text(ex.GetType().Name + ": " + ex.Message).Show();
			}
			finally
			{
				IsEULARequestInProgress = false;
			}
		}

		public override void Load(SettingsStorage storage)
		{
			base.Load(storage);

			// Cleared first so the saved set replaces the constructor default. A missing key
			// leaves the filter empty, and IsFilterEnabled then defaults to false.
			_productTypeFilter.Clear();
			var filter = storage.GetValue<string[]>(ProductTypeFilterName);
			if(filter != null)
				_productTypeFilter.AddRange(filter.Select(s=>s.To<ProductContentTypes>()));
			IsFilterEnabled = storage.GetValue(nameof(IsFilterEnabled), false);
		}

		public override void Save(SettingsStorage storage)
		{
			base.Save(storage);

			storage.SetValue(ProductTypeFilterName, _productTypeFilter?.Select(f => f.To<string>()).ToArray());
			storage.SetValue(nameof(IsFilterEnabled), IsFilterEnabled);
		}

		public static VMPageProductsList Load(VMPageProducts vmProducts)
		{
			// The page is always constructed; a missing config file keeps the constructor
			// defaults.
			var settings = new VMPageProductsList(vmProducts);

			if (!File.Exists(ConfigPath))
				return settings;

			// Invariant culture keeps the file format the same whatever the user's locale.
			Converter.DoInCulture(CultureInfo.InvariantCulture, () =>
				settings.ForceLoad(new XmlSerializer<SettingsStorage>().Deserialize(ConfigPath)));

			return settings;
		}

		public void Save()
		{
			var ss = PersistableHelper.Save(this);

			Converter.DoInCulture(CultureInfo.InvariantCulture, () =>
				new XmlSerializer<SettingsStorage>().Serialize(ss, ConfigPath));
		}
	}
}
