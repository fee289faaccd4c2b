/*
 * Base for pages inside the products section, with a hook run on activation.
 */
namespace StockSharp.Installer.UI
{
	class VMPageProductsBase : VMPage
	{
		public VMPageProducts VMProducts { get; }

		protected VMPageProductsBase(VMPageProducts vmProducts)
		{
			VMProducts = vmProducts;
		}

		public virtual void OnPageSelected()
		{
		}
	}
}
