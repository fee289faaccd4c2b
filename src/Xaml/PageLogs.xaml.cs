using System.Linq;
using System.Windows;
using System.Windows.Controls;

using StockSharp.Xaml;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Page for log messages.
/// </summary>
public partial class PageLogs
{
	/// <summary>
	/// Initializes a new instance of the <see cref="PageLogs"/>.
	/// </summary>
	public PageLogs()
	{
		InitializeComponent();

		Loaded += OnLoaded;
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// The shared log control is moved here once; later Loaded events keep it.
		if (_container.Children.OfType<LogControl>().Any())
			return;

		var ctrl = App.Current.LogControl;
		((Grid)ctrl.Parent)?.Children.Remove(ctrl);
		_container.Children.Add(ctrl);
	}
}
