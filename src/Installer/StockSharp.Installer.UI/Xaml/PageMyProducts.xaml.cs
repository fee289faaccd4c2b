using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Мои продукты.
/// </summary>
public partial class PageMyProducts
{
	/// <summary>
	/// Создать <see cref="PageMyProducts"/>.
	/// </summary>
	public PageMyProducts()
	{
		InitializeComponent();
	}
}
