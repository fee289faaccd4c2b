/*
 * The main installer window. The constructor registers login callbacks with ProfileHelper: a modal
 * credentials prompt and an error box, both run on this window's dispatcher. On the first Loaded
 * event the window is sized vertically to the screen. Closing only hides the window unless the app
 * is exiting, so the same instance can be shown again.
 */
namespace StockSharp.Installer.UI.Xaml
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Interop;

	using Ecng.Xaml;
	using Ecng.ComponentModel;
	using Ecng.Configuration;
	using Ecng.Interop;

	using DevExpress.Xpf.Core;

	using StockSharp.Xaml;
	using StockSharp.Community;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		public MainWindow()
		{
			InitializeComponent();
			Title = App.Current.NameWithVersion;

			RegisterLoginHandlers();
			Loaded += OnLoaded;
		}

		private bool _initialized;

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Loaded can fire more than once. The layout is set only the first time.
			if (_initialized)
				return;

			_initialized = true;

			Thread.CurrentThread.Priority = ThreadPriority.Highest;

			WinApiWindows.GetScreenParams(new WindowInteropHelper(this).Handle, out int cx, out int sy, out _, out int resY);

			// Example: with resY 1440 the height is 1000 and Top is sy + 220. With resY 900 the
			// height is 900 and Top is sy.
			double height = Math.Min(1000, resY);

			Top		= sy + (resY - height) / 2;
			Height	= height;
		}

		public void ShowQuestionWindow() => Ecng.Common.IOHelper.OpenLink($"https://stocksharp.{StockSharp.Localization.LocalizedStrings.Domain}/support/", false);

		private void Login_OnMouseDown(object sender, RoutedEventArgs e) => ((VMMainWindow)DataContext).HandleMouseDown();

		private void MainWindow_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => ((VMMainWindow)DataContext).HandleVisibilityChanged(e);

		private void MainWindow_OnClosing(object sender, CancelEventArgs e)
		{
			if (!App.Current.IsExiting)
			{
				// Cancelling the close keeps the window alive for ShowMainWindow to show again.
				e.Cancel = true;
				Hide();
				((VMMainWindow)DataContext).OnHide();
			}
		}

		private void RegisterLoginHandlers()
		{
			var helper = ConfigManager.GetService<ProfileHelper>();

			helper.Register(lastCred =>
			{
				ServerCredentials cred = null;

				XamlHelper.GuiSync(Dispatcher, () =>
				{
					var wnd = new CredentialsWindow
					{
						IsLoggedIn = false,
						Email = lastCred?.Email,
						AutoLogon = lastCred?.AutoLogon ?? false,
						Password = lastCred?.Password,
					};

					// If the dialog is cancelled, cred stays null, so the callback's result is
					// null.
					if (!wnd.ShowModal(this))
						return;

					cred = new()
					{
						Email = wnd.Email,
						Password = wnd.Password,
						AutoLogon = wnd.AutoLogon,
					};
				});

				// GuiSync waits for the dialog to finish, so cred is already set when this line
				// runs.
				return Task.FromResult(cred);
			},
			ex =>
			{
				XamlHelper.GuiSync(Dispatcher, () =>
				{
					new MessageBoxBuilder()
							.Error(ex)
							.Owner(this)
							.Show();
				});
			});
		}
	}
}
