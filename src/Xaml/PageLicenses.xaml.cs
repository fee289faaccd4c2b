using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Лицензии.
/// </summary>
public partial class PageLicenses
{
	/// <summary>
	/// Создать <see cref="PageLicenses"/>.
	/// </summary>
	public PageLicenses()
	{
		// Builds the page from its XAML; no other setup.
		InitializeComponent();
	}
}
