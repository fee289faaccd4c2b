// Stand-in for DevExpress.Xpf.Bars (DevExpress WPF bars, not available): a popup content host that closes its popup on an item click.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevExpress.Xpf.Bars;

public class PopupControlContainer : ContentControl
{
	public PopupControlContainer() => AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));

	protected virtual void OnItemClick(object sender, RoutedEventArgs e)
	{
		if (Parent is Popup popup)
			popup.IsOpen = false;
	}
}
