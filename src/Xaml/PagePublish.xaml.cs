using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Публикация.
/// </summary>
public partial class PagePublish
{
	/// <summary>
	/// Создать <see cref="PagePublish"/>.
	/// </summary>
	public PagePublish()
	{
		// Builds the page from its XAML; no other setup.
		InitializeComponent();
	}
}
