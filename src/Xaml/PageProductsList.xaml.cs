/*
 * Code-behind that relays product clicks, filter popup opening and closing, and license link
 * navigation to the VMPageProductsList data context; each call is skipped when the data context is
 * another type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Список продуктов.
/// </summary>
public partial class PageProductsList
{
	/// <summary>
	/// Создать <see cref="PageProductsList"/>.
	/// </summary>
	public PageProductsList()
	{
		InitializeComponent();
	}

	private VMPageProductsList Vm => DataContext as VMPageProductsList;

	/// <summary>
	/// The clicked element's DataContext is cast to VMProduct and passed on.
	/// </summary>
	private void Product_OnClick(object sender, MouseButtonEventArgs e) => Vm?.HandleProductClick((VMProduct)((FrameworkElement)sender).DataContext);

	private void FilterPopup_OnOpened(object sender, EventArgs e) => Vm?.HandleFilterPopupOpening();

	private void FilterPopup_OnClosed(object sender, EventArgs e) => Vm?.HandleFilterPopupClosed();

	private void License_OnRequestNavigate(object sender, RequestNavigateEventArgs e) => Vm?.CmdLicenseUriClick(e);
}
