using System.Windows.Controls;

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
}
