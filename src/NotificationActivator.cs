namespace StockSharp.Installer.UI
{
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Windows;

	using DevExpress.Mvvm.UI;

	/// <summary>
	/// Toast notification.
	/// </summary>
	[Guid("1C2B8F11-08F4-4DC5-97CE-62A0827AECAD")]
	[ComVisible(true)]
	public class NotificationActivator : ToastNotificationActivator
	{
		/// <summary>
		/// Called when user clicks toast notification.
		/// </summary>
		/// <param name="arguments">Notification arguments.</param>
		/// <param name="data">Notification data.</param>
		public override void OnActivate(string arguments, Dictionary<string, string> data)
		{
			// Toast activation can arrive off the UI thread, so the main window is shown through
			// the application dispatcher; Invoke waits until it has run.
			Application.Current.Dispatcher.Invoke(() => VMTrayIcon.Instance.CmdShow());
		}
	}
}
