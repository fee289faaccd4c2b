/*
 * Keeps the publishing area's view models: a parent that owns two child pages and a list of the
 * user's own products, plus a base class giving each child page a reference back to that parent.
 * The parent fills its product list from the provider's products flagged as the user's own. It
 * does this once at construction and again each time the provider finishes an update check, with
 * both runs dispatched onto the GUI dispatcher. Entries are matched by id and updated in place
 * rather than duplicated. At most one unsaved new product can exist at a time, and only an unsaved
 * one can be removed here.
 */
namespace StockSharp.Installer.UI
{
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Threading.Tasks;

	using Ecng.Configuration;
	using Ecng.Xaml;

	using DevExpress.Mvvm.Native;

	using StockSharp.Logging;
	using StockSharp.Localization;

	class VMPagePublishing : VMPage
	{
		private readonly List<VMPage> _pages;
		public IEnumerable<VMPage> Pages => _pages;

		public VMPagePublishingBase SelectedPage
		{
			get => GetValue<VMPagePublishingBase>();
			set => SetValue(value);
		}

		private readonly ObservableCollection<VMMyProduct> _myProducts = new ObservableCollection<VMMyProduct>();
		public IEnumerable<VMMyProduct> MyProducts => _myProducts;

		public VMMyProduct SelectedProduct
		{
			get => GetValue<VMMyProduct>();
			set => SetValue(value);
		}

		public VMPagePublish PagePublish { get; }
		public VMPageMyProducts PageMyProducts { get; }

		public VMPagePublishing()
		{
			Header = LocalizedStrings.Publishing;

			// Both child pages receive this instance so they can reach the shared product list and
			// switch pages through SetActivePage; the My Products page is first in the list.
			_pages = new List<VMPage>
			{
				(PageMyProducts	= new VMPageMyProducts(this)),
				(PagePublish		= new VMPagePublish(this))
			};

			var provider = ConfigManager.GetService<ProductProvider>();

			XamlHelper.GuiAsync(GuiDispatcher.GlobalDispatcher.Dispatcher, () => TryAddMyProductsAsync());
			// The handler is attached to the provider service and is not detached here, so it
			// stays subscribed as long as the provider keeps it.
			provider.CheckUpdatesComplete += (_, __) => XamlHelper.GuiAsync(GuiDispatcher.GlobalDispatcher.Dispatcher, () => TryAddMyProductsAsync());

			SetActivePage(PageMyProducts);
		}

		public void CmdAddProduct()
		{
			// If an unsaved product already exists, the user is told to save it and it is
			// reselected instead of a second one being added.
			var newProduct = _myProducts.FirstOrDefault(p => p.IsNew);
			if (newProduct != null)
			{
				new MessageBoxBuilder()
					.Error()
					.Caption(LocalizedStrings.Str152)
					.Text(LocalizedStrings.SaveNewProductFirst)
					.Show();

				SelectedProduct = newProduct;
				return;
			}

			var newProd = new VMMyProduct();
			_myProducts.Add(newProd);
			SelectedProduct = newProd;
		}

		public void RemoveUnsavedProduct(VMMyProduct prod)
		{
			// Saved products cannot be dropped through this method; only entries still flagged as
			// new are accepted.
			if (!prod.IsNew) throw new System.InvalidOperationException("not new");

			_myProducts.Remove(prod);
			if (SelectedProduct == prod)
				SelectedProduct = null;
		}

		/// <summary>
		/// Guards against overlapping runs: a refresh requested while another is still awaiting
		/// product loads is skipped, not queued.
		/// </summary>
		bool _addingProducts;
		private async Task TryAddMyProductsAsync()
		{
			if (_addingProducts)
				return;

			try
			{
				_addingProducts = true;

				var provider = ConfigManager.GetService<ProductProvider>();

				foreach (var prod in provider.Products.Where(p => p.IsMyProduct))
				{
					// For example, a provider product with StockSharpId 42 matches the entry whose
					// Message.Id is 42; an entry with no Message, such as an unsaved new one,
					// never matches.
					var myprod = _myProducts.FirstOrDefault(mp => mp.Message?.Id == prod.StockSharpId);

					if (myprod == null)
					{
						myprod = new VMMyProduct();
						await myprod.SetFromProductAsync(prod);
						_myProducts.Add(myprod);
					}
					else
					{
						await myprod.SetFromProductAsync(prod);
					}
				}
			}
			finally
			{
				// Reset in finally so that an exception from SetFromProductAsync does not block
				// every later refresh.
				_addingProducts = false;
			}
		}

		public void SetActivePage(VMPagePublishingBase page)
		{
			// The selection is set before OnPageSelected runs, so the page's hook already sees
			// itself as the selected page.
			SelectedPage = page;
			page.OnPageSelected();
		}
	}

	class VMPagePublishingBase : VMPage
	{
		public VMPagePublishing VMParent { get; }

		protected VMPagePublishingBase(VMPagePublishing vmParent)
		{
			VMParent = vmParent;
		}

		/// <summary>
		/// Does nothing by default; derived pages override it to react when they are shown.
		/// </summary>
		public virtual void OnPageSelected()
		{
		}
	}
}
