/*
 * Wraps a Product for the product list view, exposing its state as bindable read-only properties
 * plus commands to buy, open details and run. The product's refresh and installed-version events
 * are dispatched to the GUI dispatcher, where every public instance property is re-raised and the
 * parent list refreshed. The icon and author view models are replaced there when their ids change,
 * and the static Refresh event is then fired. The subscriptions on the product and the parent page
 * are kept in fields so that DisposeManaged can detach them and dispose the author.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Reflection;

	using Ecng.Common;
	using Ecng.Xaml;

	using MoreLinq;

	using StockSharp.Messages;
	using StockSharp.Localization;
	using StockSharp.Logging;

	class VMProduct : DXViewModelBase
	{
		public Product Product { get; }
		public VMPageProductsList ParentPage { get; }

		public bool IsInstalled => Product.IsInstalled;

		/// <summary>
		/// Static, so a subscriber receives refreshes from every instance, each raised after that
		/// instance has re-raised its own properties.
		/// </summary>
		public static event Action<VMProduct> Refresh;

		public bool IsSelected => ParentPage.SelectedProduct == this;

		public bool IsUpdateAvailable => Product.IsUpdateAvailable;

		public bool IsInstalledAndUpdateAvailable => Product.IsInstalled && Product.IsUpdateAvailable;

		public bool IsInstalledAndLicenseExpired => Product.IsInstalled && Product.CanBuy;

		public bool CanInstall => Product.CanInstall;

		public bool CanUpdate => Product.CanUpdate;

		/// <summary>
		/// The installer product itself is never offered for removal, and CanRun excludes it the
		/// same way.
		/// </summary>
		public bool CanRemove => Product.CanRemove && !Product.IsInstaller;

		public bool CanRepair => Product.CanRepair;

		public bool CanModify => Product.CanModify;

		public bool IsFreeProduct => Product.IsFreeProduct;

		public bool CanBuy => Product.CanBuy;

		public bool IsPurchasedConnector => Product.IsPurchasedConnector;

		/// <summary>
		/// A free product shows Free; one with a price above zero shows the price; otherwise Buy
		/// appears when the product can be bought, and an empty string when it cannot.
		/// </summary>
		public string PriceStrDetails => IsFreeProduct ? LocalizedStrings.Free :
			Product.Price?.Value > 0 ? Product.Price.ToString() : !CanBuy ? string.Empty : LocalizedStrings.Buy;

		/// <summary>
		/// Unlike the detail text, this shows the price only when the product can also be bought,
		/// and never shows Free.
		/// </summary>
		public string PriceStrList => (CanBuy && Product.Price?.Value > 0) ? Product.Price.ToString() : !CanBuy ? string.Empty : LocalizedStrings.Buy;

		public bool CanRun => (Product.Installation?.CanRun ?? false) && !Product.IsInstaller;

		public bool? WasRated => Product.WasRated;

		public bool CanRate => Product.CanRate;

		public double? Rating => Product.Rating;

		public double RatingDbl => Product.Rating ?? 0;

		public ProductAction Action
		{
			get => GetValue<ProductAction>();
			set => SetValue(value);
		}

		public VMIcon Icon
		{
			get => GetValue<VMIcon>();
			private set => SetValue(value);
		}

		public string Id => Product.ProductId;

		public string Name => Product.ProductName;

		public string Description => Product.Description;

		public VMUser Author
		{
			get => GetValue<VMUser>();
			private set
			{
				// The previous author is disposed before being replaced, which also covers
				// assigning null during disposal.
				Author?.Dispose();
				SetValue(value);
			}
		}

		/// <summary>
		/// Collected once by reflection so that a refresh can raise change notifications for all
		/// public instance properties without listing them by hand.
		/// </summary>
		private static readonly string[] _propNames = typeof(VMProduct).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(pi => pi.Name).ToArray();
		private readonly Action _onRefresh;
		private readonly PropertyChangedEventHandler _onParentChanged;

		public VMProduct(VMPageProductsList parent, Product product)
		{
			((ILogSource)this).Name = $"product({product.ProductId})";

			ParentPage = parent ?? throw new ArgumentNullException(nameof(parent));
			Product = product;

			// A single delegate instance is kept so the same handler can be unsubscribed from both
			// events.
			_onRefresh = () => XamlHelper.GuiAsync(Dispatcher, Product_OnRefresh);
			Product.Refresh += _onRefresh;
			Product.InstalledVersionChanged += _onRefresh;

			// IsSelected is computed from the parent page, so it is re-raised whenever the
			// parent's SelectedProduct changes.
			parent.PropertyChanged += _onParentChanged = (sender, args) =>
			{
				if (args.PropertyName == nameof(VMPageProductsList.SelectedProduct))
					RaisePropertyChanged(nameof(IsSelected));
			};
		}

		protected override void DisposeManaged()
		{
			Product.Refresh -= _onRefresh;
			Product.InstalledVersionChanged -= _onRefresh;
			ParentPage.PropertyChanged -= _onParentChanged;
			Author = null;
			base.DisposeManaged();
		}

		public void CmdBuy()
		{
			IOHelper.OpenLink($"https://stocksharp.{LocalizedStrings.Domain}/robot/{Product.StockSharpId}", false);
		}

		public void CmdDetails()
		{
			var page = ParentPage.VMProducts.PageDetails;
			page.Product = this;
			ParentPage.VMProducts.SetActivePage(page);
		}

		public void CmdRunProduct()
		{
			this.AddInfoLog("starting '{0}'...", Name);

			// Launch failures are logged rather than rethrown.
			try
			{
				Product.Installation.RunApplication();
			}
			catch (Exception ex)
			{
				this.AddErrorLog("can't run '{0}'.\n{1}", Name, ex);
			}
		}

		private void Product_OnRefresh()
		{
			_propNames.ForEach(RaisePropertyChanged);

			ParentPage.Refresh();

			var pic = Product.Info?.Picture;
			// The icon is rebuilt only when the picture id changes, and a null picture clears it.
			if (Icon?.PictureId != pic)
				Icon = pic == null ? null : new VMIcon(pic.Value, true);

			var pid = Product.Info?.Author;
			// The author view model is replaced only when the id differs; a change to a null id
			// still creates a VMUser for null.
			if (pid != Author?.Id)
				Author = new VMUser(pid);

			Refresh?.Invoke(this);
		}
	}
}
