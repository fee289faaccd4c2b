/*
 * Runs the tray icon's view model. The constructor sets a refresh flag whenever the main view
 * model changes or the login task finishes. Initialize starts a 100 ms dispatcher timer that
 * rebuilds the tooltip and icon state when that flag is set, and blinks the icon on every tick.
 * After an update check that ends without error, it collects the changed packages of installed
 * products that the settings still allow notifying about and shows one toast. The static Instance
 * is set by the constructor so that other classes can reach the view model. IconWindow adds the
 * icon and notification services before it calls Initialize, and the GetService calls here depend
 * on them.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Linq;
	using System.Windows.Threading;
	using System.Windows.Media;

	using Ecng.Common;
	using Ecng.Xaml;
	using Ecng.Configuration;
	using Ecng.Serialization;

	using DevExpress.Xpf.Core;
	using DevExpress.Mvvm;

	using NuGet.Packaging.Core;

	using StockSharp.Logging;
	using StockSharp.Localization;
	using StockSharp.Xaml;
	using StockSharp.Installer.UI.Xaml;

	/// <summary>
	///     https://docs.devexpress.com/WPF/8950/getting-started/in-depth-tutorial/wpf-mvvm-for-beginners
	///     https://learn.devexpress.com/items/18cded76-1197-4cfe-bd5d-eef90eda4fd3
	///     https://docs.devexpress.com/WPF/DevExpress.Mvvm.v20.2~DevExpress.Mvvm.DataAnnotations.Command_members
	///     https://handlersoft.com/blog/getting-started-with-mvvm-wpf-and-devexpress
	/// </summary>
	// ReSharper disable once UnusedMember.Global
	internal class VMTrayIcon : DXViewModelBase
	{
		/// <summary>
		/// These string keys are passed to SetStatusIcon to choose the tray image. They are also
		/// stored in _currentIconState to track which image is showing.
		/// </summary>
		public const string IconOk = "ok";
		public const string IconError = "error";
		public const string IconWarning = "warning";

		private enum IconState
		{
			Ok,
			Warning,
			Error,
		}

		/// <summary>
		/// This is the minimum time between blink toggles. With the 100 ms timer, a blinking icon
		/// flips about once per second.
		/// </summary>
		private static readonly TimeSpan BlinkInterval = TimeSpan.FromMilliseconds(1000);
		private bool _initialized;
		/// <summary>
		/// Handlers set this flag and the timer tick clears it, so the tooltip and state are
		/// rebuilt only after something has changed.
		/// </summary>
		private bool _needToRefresh;

		private IconState _state;

		/// <summary>
		/// Holds the UTC time of the last blink toggle. Its default value lets the first blink
		/// happen at once.
		/// </summary>
		private DateTime _iconTime;
		private ImageSource _stockSharpIcon;
		private INotification _notification;

		private VMMainWindow Main => App.Current.VMMain;

		public string ToolTip
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string ThemeName
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		/// <summary>
		/// Every constructor call replaces this, so the most recently created instance is the one
		/// used here and by NotificationActivator and App.OnExit.
		/// </summary>
		public static VMTrayIcon Instance { get; private set; }

		public VMTrayIcon()
		{
			Instance = this;

			Main.PropertyChanged += (_, _) => { _needToRefresh = true; };
			Profile.LoginTask.ContinueWith(_ => _needToRefresh = true);

			// Forces the first tick to compute the state even if no event has fired yet.
			_needToRefresh = true;

			ThemeManager.ApplicationThemeChanged += (_, args) => ThemeName = args.ThemeName;

			// Activating the main window dismisses any update toast that is still showing.
			App.VMMain.WindowActivated += HideNotification;
		}

		private void HideNotification()
		{
			_notification?.Hide();
			_notification = null;
		}

		protected override void DisposeManaged()
		{
			HideNotification();

			base.DisposeManaged();
		}

		public void Initialize()
		{
			// A second call returns early, so only one timer and one set of ProductProvider
			// handlers ever exist.
			if (_initialized)
				return;

			_initialized = true;

			var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher)
			{
				Interval = TimeSpan.FromMilliseconds(100)
			};
			timer.Tick += (_, _) => UpdateIconState();
			timer.Start();

			var pp = ConfigManager.TryGetService<ProductProvider>();
			pp.ExitRequested += () => XamlHelper.GuiAsync(GuiDispatcher.GlobalDispatcher.Dispatcher, CmdExit);
			// A failed update check is ignored. Only a check without error can raise the update
			// toast.
			pp.CheckUpdatesComplete += (error, _) =>
			{
				if (error is not null)
					return;

				OnCheckUpdatesComplete();
			};
		}

		//
		// Use command binding, because TrayNotify window itself can not handle events when is not focused
		//
		public void HandleLeftClick()
		{
			CmdShow();
		}

		public void HandleLeftDoubleClick()
		{
			CmdShow();
		}

		public void CmdShow()
		{
			App.Current.ShowMainWindow();
		}

		public void CmdExit()
		{
			App.Current.ExitAppAsync();
		}

		/// <summary>
		/// Starts as the ok icon, so the Ok branch calls SetStatusIcon only after a blink has
		/// changed the image.
		/// </summary>
		private string _currentIconState = IconOk;

		private void UpdateIconState()
		{
			//
			// Use custom function instead of Trigger, because icon is located outside from current window.
			// Triggers only work in window context.
			//
			// https://docs.devexpress.com/WPF/DevExpress.Xpf.Core.ThemedWindow.Status
			//
			if (_needToRefresh)
			{
				_needToRefresh = false;

				var logged		= Profile.IsLoggedIn;
				var userName	= Profile.UserName;

				// Logged in gives Ok and a user-name status. Otherwise Warning is chosen, which
				// makes the icon blink.
				var state		= logged ? IconState.Ok : IconState.Warning;
				var status		= logged ? LocalizedStrings.Str3725 + " " + userName : LocalizedStrings.Str1639;

				_state			= state;
				ToolTip			= LocalizedStrings.StockSharpInstaller + "\n" + status;
			}

			// This runs on every tick, even without a refresh, because blinking needs repeated
			// calls.
			switch (_state)
			{
				case IconState.Ok:
					if (_currentIconState != IconOk)
					{
						_currentIconState = IconOk;
						GetService<INotifyIconService>().SetStatusIcon(IconOk);
					}
					break;
				case IconState.Warning:
					AnimateIcon(IconWarning);
					break;
				case IconState.Error:
					AnimateIcon(IconError);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private void AnimateIcon(string iconState)
		{
			var ni = GetService<INotifyIconService>();
			var time = DateTime.UtcNow;

			// Example: ticks that come 100 to 900 ms after the last toggle return here. The first
			// tick at 1000 ms or later toggles the icon.
			if (time - _iconTime < BlinkInterval)
				return;

			_iconTime = time;

			// Alternates the requested icon with the ok icon, giving warning, ok, warning and so
			// on.
			var next = _currentIconState == iconState ? IconOk : iconState;

			ni.SetStatusIcon(next);

			_currentIconState = next;
		}

		private void OnCheckUpdatesComplete()
		{
			var settings	= App.VMMain.PageSettings;
			var pp			= ConfigManager.GetService<ProductProvider>();
			// Products with no available update add nothing. ToHashSet removes package identities
			// repeated across products.
			var changed		= pp.Products
									.Where(p => p.IsInstalled)
									.SelectMany(p => p.AvailableUpdate?.GetChangedPackages() ?? Array.Empty<PackageIdentity>())
									.Where(pid => settings.NeedToNotify(pid))
									.ToHashSet();

			if (changed.Count == 0)
				return;

			// The projection also records each package's notification status. It runs once, when
			// Join enumerates the set.
			var names = changed.Select(pid =>
								{
									var pname = pp[pid.Id]?.ProductName;

									// Falls back to the package id when no product matches it or
									// the product name is blank.
									if (pname.IsEmptyOrWhiteSpace())
										pname = pid.Id;

									settings.SetVersionNotificationStatus(pid);
									return pname;
								})
								.Join(", ");

			// Example: a 200-character list is cut to its first 150 characters plus "...", 153
			// characters in all.
			if (names.Length > 150)
				names = names[..150] + "...";

			// The icon image is loaded on first use and then reused for later toasts.
			_stockSharpIcon ??= ThemedIconsExtension.GetImage("StockSharp");

			// Hides any earlier toast so that only one is shown at a time.
			HideNotification();

			this.AddDebugLog($"showing update notification: {names}");

			_notification	= NotificationService.CreatePredefinedNotification(
									LocalizedStrings.StockSharpInstaller,
									LocalizedStrings.InstallerUpdatesAvailable + ": " + names,
									null, _stockSharpIcon);

			// The task is not awaited. Its outcome is only written to the log.
			_notification.ShowAsync().ContinueWith(t =>
							{
								if (t.IsFaulted)
									this.AddErrorLog("notification task failed. err = {0}", t.Exception);
								else if (t.IsCanceled)
									this.AddWarningLog("notification task canceled.");
								else if (t.IsCompletedSuccessfully)
									this.AddDebugLog("notification task complete");
								else
									this.AddErrorLog("notification task not complete");
							});
		}
	}
}
