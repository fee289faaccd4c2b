using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Детали продукта.
/// </summary>
public partial class PageProductDetails
{
	/// <summary>
	/// Создать <see cref="PageProductDetails"/>.
	/// </summary>
	public PageProductDetails()
	{
		InitializeComponent();
	}
}
