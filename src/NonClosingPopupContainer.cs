/*
 * Overrides item-click handling with an empty body, so base item-click behaviour never runs.
 */
using DevExpress.Xpf.Bars;
using System.Windows;

namespace StockSharp.Installer.UI;

class NonClosingPopupContainer : PopupControlContainer
{

	protected override void OnItemClick(object sender, RoutedEventArgs e)
	{

	}
}
