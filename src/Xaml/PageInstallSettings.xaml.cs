using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Настройки.
/// </summary>
public partial class PageInstallSettings
{
	/// <summary>
	/// Создать <see cref="PageInstallSettings"/>.
	/// </summary>
	public PageInstallSettings()
	{
		// Builds the page from its XAML; no other setup.
		InitializeComponent();
	}
}
