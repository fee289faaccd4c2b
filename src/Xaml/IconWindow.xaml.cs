/*
 * Builds the tray icon. It creates VMTrayIcon as the data context, a notify icon with click
 * handlers and Show and Exit menu items, and a notification service whose activator handles toast
 * clicks. It shares the notification service with the main view model and calls Initialize last,
 * after the services are added.
 */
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

			var vm = new VMTrayIcon();
			DataContext = vm;

			var icon = new DevExpress.Xpf.Core.NotifyIconService { LeftClick = vm.HandleLeftClick, LeftDoubleClick = vm.HandleLeftDoubleClick };
			icon.AddMenuItem("Show", vm.CmdShow);
			icon.AddMenuItem("Exit", vm.CmdExit);
			// Only ToolTip changes are copied to the tray icon.
			vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ToolTip)) icon.ToolTip = vm.ToolTip; };

			var notifications = new DevExpress.Mvvm.UI.NotificationService { CustomNotificationTemplate = (DataTemplate)Resources["StillRunningTemplate"], ApplicationActivator = typeof(NotificationActivator) };
			vm.Services.Add(icon);
			vm.Services.Add(notifications);
			App.Current.VMMain.Services.Add(notifications);

			vm.Initialize();
		}
	}
}
