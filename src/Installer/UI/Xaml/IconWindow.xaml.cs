namespace StockSharp.Installer.UI.Xaml
{
	using System.Windows;

	using StockSharp.Logging;
	using StockSharp.Xaml;

	/// <summary>
	///     https://docs.devexpress.com/WPF/10067/controls-and-libraries/notifications/in-app-notifications/trayservice
	/// </summary>
	public partial class IconWindow : Window
	{
		public IconWindow()
		{
			InitializeComponent();
		}
	}
}
