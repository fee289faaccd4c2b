using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Статус загрузок.
/// </summary>
public partial class PagePublishing
{
	/// <summary>
	/// Создать <see cref="PagePublishing"/>.
	/// </summary>
	public PagePublishing()
	{
		// Builds the page from its XAML; no other setup.
		InitializeComponent();
	}
}
