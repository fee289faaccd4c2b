/*
 * Container for the products section. It creates the list, install-settings, install-actions and
 * details pages, tracks which one is shown, and holds the current pending product actions.
 * SetActivePage both sets SelectedPage and calls that page's OnPageSelected hook. Assigning
 * Actions through ResetActions refreshes the per-kind flags and filtered lists in one notification
 * batch.
 */
namespace StockSharp.Installer.UI
{
	using System.Collections.Generic;
	using System.Linq;

	using StockSharp.Localization;

	class VMPageProducts : VMPage
	{
		private readonly List<VMPage> _pages;

		public IEnumerable<VMPage> Pages => _pages;

		public VMPageProductsBase SelectedPage { get => GetValue<VMPageProductsBase>(); set => SetValue(value); }
		public bool CanSwitchFromProducts { get => GetValue<bool>(); set => SetValue(value); }

		public bool IsInstalling => Actions?.Any(a => a.Action == ProductAction.Install) == true;
		public bool IsUpdating => Actions?.Any(a => a.Action == ProductAction.Update) == true;
		public bool IsRepairing => Actions?.Any(a => a.Action == ProductAction.Repair) == true;
		public bool IsRemoving => Actions?.Any(a => a.Action == ProductAction.Remove) == true;

		public IEnumerable<VMProductAction> Actions
		{
			get => GetValue<IEnumerable<VMProductAction>>();
			private set
			{
				// Derived properties are raised only when the value really changed; assigning the
				// same array again notifies nothing.
				if (!SetValue(value))
					return;

				RaisePropertiesChanged(nameof(IsInstalling), nameof(IsUpdating), nameof(IsRepairing), nameof(IsRemoving),
					nameof(ActionsInstall), nameof(ActionsUpdate), nameof(ActionsRepair), nameof(ActionsRemove));
			}
		}

		public IEnumerable<VMProductAction> ActionsInstall => Actions?.Where(a => a.Action == ProductAction.Install);
		public IEnumerable<VMProductAction> ActionsUpdate => Actions?.Where(a => a.Action == ProductAction.Update);
		public IEnumerable<VMProductAction> ActionsRepair => Actions?.Where(a => a.Action == ProductAction.Repair);
		public IEnumerable<VMProductAction> ActionsRemove => Actions?.Where(a => a.Action == ProductAction.Remove);

		public VMPageProductsList PageList { get; }
		public VMPageInstallSettings PageInstallSettings { get; }
		public VMPageInstallActions PageInstallActions { get; }
		public VMPageProductDetails PageDetails { get; }

		public VMPageProducts()
		{
			Header = LocalizedStrings.Products;
			CanSwitchFromProducts = true;

			// Each page property is assigned inside the initializer, so the list and the named
			// properties refer to the same instances. PageList comes from Load, and the others are
			// constructed directly.
			_pages = new List<VMPage>
			{
				(PageList = VMPageProductsList.Load(this)),
				(PageInstallSettings = new VMPageInstallSettings(this)),
				(PageInstallActions = new VMPageInstallActions(this)),
				(PageDetails = new VMPageProductDetails(this)),
			};

			// Starts on the list page and runs its selection hook.
			SetActivePage(PageList);
		}

		protected override void DisposeManaged()
		{
			// Disposes every child page before the base cleanup.
			_pages.ForEach(p => p.Dispose());

			base.DisposeManaged();
		}

		public void ResetActions(VMProductAction[] actions)
		{
			Actions = actions;
		}

		public void SetActivePage(VMPageProductsBase page)
		{
			SelectedPage = page;
			// The hook runs after SelectedPage is set; for example, the details page reloads each
			// time it is shown.
			page.OnPageSelected();
		}
	}
}
