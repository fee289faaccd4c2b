/*
 * Starts and stops the installer application. The static constructor lowers the process priority,
 * applies the theme and sets verbose logging. Startup adds file and on-screen log listeners, saves
 * the installer location, then creates and starts the services, stopping with exit code 1 if
 * either step fails. After that it builds the main view model and the tray window, and shows the
 * main window unless the tray argument is given. ExitAppAsync sets IsExiting, which allows the
 * main window to really close, then deinitialises the services and shuts down. OnExit disposes the
 * view models.
 */
namespace StockSharp.Installer.UI.Xaml
{
	using System;
	using System.Linq;
	using System.Reflection;
	using System.Diagnostics;
	using System.Windows;
	using System.Threading.Tasks;

	using Ecng.Xaml;
	using Ecng.Common;
	using Ecng.Serialization;
	using Ecng.ComponentModel;
	using Ecng.Configuration;

	using DevExpress.Xpf.Core;

	using StockSharp.Logging;
	using StockSharp.Localization;
	using StockSharp.Xaml;
	using StockSharp.Configuration;
	using StockSharp.Community;

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
		/// <summary>
		/// Each argument is trimmed and lowercased before the comparison, so "/TRAY" also matches.
		/// </summary>
		public const string HideOnStartupArg = "/tray";

		public static new App Current => (App)Application.Current;
		public VMMainWindow VMMain => VMMainWindow.Instance;

		public new MainWindow MainWindow => (MainWindow)base.MainWindow;
		public string NameWithVersion { get; } = Paths.AppNameWithVersion;
		public LogControl LogControl { get; private set; }

		public bool IsExiting { get; private set; }

		static App()
		{
			using var process = Process.GetCurrentProcess();
			process.PriorityClass = ProcessPriorityClass.BelowNormal;

			StockSharp.Xaml.ThemeExtensions.ApplyDefaultTheme();

			new LogManager().Application.LogLevel = LogLevels.Verbose;
		}

		public App()
		{
			new AppStartSettings().TrySave();
		}

		private void App_OnStartup(object sender, StartupEventArgs e)
		{
			// NOTE. From XAML or ctor it is too early to use Services

			var fileListener = new FileLogListener(System.IO.Path.Combine(Paths.InstallerDir, "Logs", $"installer{DateTime.Now:HHmmss}.txt")) { SeparateByDates = SeparateByDateModes.SubDirectories, Append = true };
			
			LogManager.Instance.Listeners.Add(fileListener);

			LogControl = new()
			{
				AutoResize = true,
				AutoScroll = true,
			};

			LogManager.Instance.Listeners.Add(new GuiLogListener(LogControl));
			LogManager.Instance.Application.AddInfoLog(NameWithVersion);

			// Each failing step has already called Shutdown(1), so returning here only stops the
			// rest of startup.
			if (!EnsureVersionOrShutdown())
				return;

			if (!InitServices())
				return;

			// This must run before IconWindow, whose constructor and VMTrayIcon read
			// App.Current.VMMain and add services to it.
			new VMMainWindow(LogManager.Instance.Application);
			new IconWindow();

			// With the tray argument, only the tray icon appears. The window is created later,
			// when ShowMainWindow first runs.
			if (Environment.GetCommandLineArgs().Any(a => a.Trim().ToLowerInvariant() == HideOnStartupArg))
				return;

			ShowMainWindow();
		}

		private bool InitServices()
		{
			var progress = new ProgressHelper
			{
				Parent = LogManager.Instance.Application,
			};

			ConfigManager.RegisterService(progress);
			// The same ProgressHelper is registered both under its own type and as
			// IInstallerStatusReport.
			ConfigManager.RegisterService<IInstallerStatusReport>(progress);

			try
			{
				InstallerHelper.CreateServices(LogManager.Instance.Application, Extensions.Installer.Id);
				InstallerHelper.StartServices();

				var productProvider = ConfigManager.TryGetService<ProductProvider>();
				// Turns on automatic update checks. VMTrayIcon listens for their completion.
				productProvider.AutoCheckForUpdates = true;

				return true;
			}
			catch (Exception ex)
			{
				LogManager.Instance.Application.AddErrorLog("InitServices: {0}", ex);

				new MessageBoxBuilder()
						.Error()
						.Caption(LocalizedStrings.StockSharpInstaller)
						.Text(ex.GetType().Name + ": " + ex.Message)
						.Show();

				Shutdown(1);
			}

			return false;
		}

		public void ShowMainWindow()
		{
			// The window is created on first show. Later calls reuse it, because closing only
			// hides it unless the app is exiting.
			if (base.MainWindow is not Xaml.MainWindow)
			{
				var window = new MainWindow()
				{
					DataContext = VMMain
				};

				base.MainWindow = window;
			}

			MainWindow.Show();
			MainWindow.Activate();
		}

		private bool EnsureVersionOrShutdown()
		{
			try
			{
				// Any exception while saving stops the app with exit code 1.
				InstallerLocator.Instance.Save();
			}
			catch (Exception ex)
			{
				LogManager.Instance.Application.AddErrorLog(ex.ToString());

				new MessageBoxBuilder()
					.Error()
					.Caption(LocalizedStrings.StockSharpInstaller)
					.Text(LocalizedStrings.StatusSaveError + "\n" + ex?.ToString())
					.Show();

				Shutdown(1);
				return false;
			}

			return true;
		}

		protected override void OnExit(ExitEventArgs e)
		{
			//
			// https://github.com/DevExpress/DevExpress.WPF.Themes/blob/master/DevExpress.Xpf.Core.v20.2/DevExpress.Xpf.Core.v20.2.Extensibility/NotifyMenu/NotifyMenu.cs#L73
			// https://www.devexpress.com/Support/Center/Question/Details/T876702
			//
			typeof(NotifyIconService).Assembly
				.GetType("DevExpress.Xpf.Core.WpfNotifyIcon")?
				.GetMethod("OnMenuClosed", BindingFlags.Static | BindingFlags.NonPublic)?
				.Invoke(null, new object[2]);

			// Both null-conditional calls cover paths where startup ended before these objects
			// were created.
			VMMain?.Dispose();
			VMTrayIcon.Instance?.Dispose();
			base.OnExit(e);
		}

		public void TrySelfUpdate()
		{
			// when install from web-install bat
			var installerBatchPath =
				IOHelper.ToFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "StockSharp.Installer.Console.bat"));

			// Looks first one level above the application's base directory, then one level above
			// the current directory.
			if (!System.IO.File.Exists(installerBatchPath))
				installerBatchPath = IOHelper.ToFullPath(System.IO.Path.Combine("..", "StockSharp.Installer.Console.bat"));

			if (!System.IO.File.Exists(installerBatchPath))
			{
				// When the batch file is not found, the error message shows the last path tried
				// and the app keeps running.
				new MessageBoxBuilder()
					.Error()
					.Caption(LocalizedStrings.Str1575)
					.Text(installerBatchPath)
					.Show();
			}
			else
			{
				Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{installerBatchPath}\"")
				{
					WorkingDirectory = System.IO.Path.GetDirectoryName(installerBatchPath)
				});

				// Not awaited. The app starts exiting right after the batch file is launched.
				ExitAppAsync();
			}
		}

		public async Task ExitAppAsync()
		{
			// Set first so that MainWindow_OnClosing stops cancelling the close while the app
			// shuts down.
			IsExiting = true;
			await Task.Delay(TimeSpan.FromMilliseconds(200));
			await InstallerHelper.DeinitServicesAsync();
			Shutdown();
		}
	}
}
