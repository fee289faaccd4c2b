using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Продукты.
/// </summary>
public partial class PageProducts
{
	/// <summary>
	/// Создать <see cref="PageProducts"/>.
	/// </summary>
	public PageProducts()
	{
		// Builds the page from its XAML; no other setup.
		InitializeComponent();
	}
}
