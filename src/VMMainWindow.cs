/*
 * Drives the installer's main window. The constructor builds the pages, shows the products page
 * and marks settings dirty on any property change of the settings page or the product list. A
 * periodic GUI action saves the settings when they are dirty and syncs autorun. It also tracks
 * login state and publishes itself through a static Instance. Disposal does a last save, then
 * disposes every page.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

using DevExpress.Mvvm;

using Ecng.Common;
using Ecng.Configuration;
using Ecng.Interop;
using Ecng.Xaml;

using MoreLinq;

using StockSharp.Logging;
using StockSharp.Community;
using StockSharp.Studio.Controls;
using StockSharp.Localization;

#endregion


namespace StockSharp.Installer.UI
{
	public class VMMainWindow : DXViewModelBase
	{
		private readonly VMPage[] _pages;


		/// <summary>
		/// Starts true, so the first periodic check saves right away.
		/// </summary>
		private bool _needToSaveSettings = true;
		/// <summary>
		/// The autorun state last applied to the system. The autorun entry is rewritten only when
		/// the setting differs from it.
		/// </summary>
		private bool _isAutorunEnabled;
		/// <summary>
		/// Ensures the hide notification appears once per window lifetime.
		/// </summary>
		private bool _runningNotificationWasShown;
		/// <summary>
		/// Turns literal "\n" sequences in the localized text into real line breaks.
		/// </summary>
		public static string StillRunningText { get; } = LocalizedStrings.ApplicationStillRunning.Replace("\\n", "\n");

		public IDialogService DialogService => GetService<IDialogService>();

		public IDispatcherService DispatcherService => GetService<IDispatcherService>();

		public event Action WindowActivated;

		public VMMainWindow(ILogSource parent)
		{
			Instance = this;
			Parent = parent;
			ProgressHelper = ConfigManager.GetService<ProgressHelper>();
			Name = "Main window";

			_pages = new VMPage[]
			{
				PageProducts = new VMPageProducts(),
				PagePublishing = new VMPagePublishing(),
				PageSettings = VMPageSettings.Load(),
				PageLogs = new VMPageLogs(),
				new VMPageLicenses(),
			};

			_isAutorunEnabled = PageSettings.AutoRun;

			SetActivePage(PageProducts);

			PageSettings.PropertyChanged += (sender, args) => _needToSaveSettings = true;
			PageProducts.PageList.PropertyChanged += (sender, args) => _needToSaveSettings = true;

			GuiDispatcher.GlobalDispatcher.AddPeriodicalAction(CheckSaveSettings);

			// This call is not awaited, and its errors are logged inside it.
			HandleLoginAsync();
		}

		protected override void DisposeManaged()
		{
			CheckSaveSettings();

			_pages.ForEach(p => p.Dispose());

			base.DisposeManaged();
		}

		private async Task HandleLoginAsync()
		{
			try
			{
				var profile = ConfigManager.TryGetService<ProfileHelper>();

				// If the login task throws, the error is logged and IsLoggedIn and LoginString
				// keep their previous values.
				await profile.LoginTask;

				IsLoggedIn = profile.IsLoggedIn;
				LoginString = LocalizedStrings.LoggedInAsParams.Put(profile.UserName);
			}
			catch (Exception ex)
			{
				this.AddErrorLog(ex);
			}
		}

		private void CheckSaveSettings()
		{
			if (!_needToSaveSettings)
				return;

			// The flag is cleared before saving, so a change made during the save marks the
			// settings dirty again.
			_needToSaveSettings = false;

			PageSettings.Save();
			PageProducts.PageList.Save();

			if (_isAutorunEnabled != PageSettings.AutoRun)
			{
				// The command is the quoted entry-assembly path plus the hide-on-startup argument.
				// The last argument decides whether the entry is enabled.
				ManagedWinApiHelper.UpdateAutoRun("StockSharp_Installer", $"\"{Assembly.GetEntryAssembly().Location}\" {Xaml.App.HideOnStartupArg}", PageSettings.AutoRun);
				_isAutorunEnabled = PageSettings.AutoRun;
			}
		}

		public void HandleMouseDown()
		{
			if (!Profile.IsLoggedIn)
				Profile.Start();
		}

		public void HandleVisibilityChanged(DependencyPropertyChangedEventArgs e)
		{
			// Only the window becoming visible (NewValue true) triggers a login attempt and
			// WindowActivated.
			if (!(bool)e.NewValue)
				return;

			if (!Profile.IsLoggedIn)
				Profile.Start();

			WindowActivated?.Invoke();
		}

		private void CmdSettings()
		{
			SetActivePage(PageSettings);
		}

		private void CmdBack()
		{
			SetActivePage(PageProducts);
		}

		public bool CanSendQuestion()
		{
			return IsLoggedIn;
		}

		public void CmdQuestion()
		{
			if (!IsLoggedIn)
				return;

			// The question window opens only when both the login flag and the authentication
			// client's credentials are present.
			var cred = ConfigManager.TryGetService<IAuthenticationClient>()?.Credentials;

			if (cred == null)
				return;

			App.MainWindow.ShowQuestionWindow();
		}

		public IEnumerable<VMPage> Pages => _pages;

		public VMPage SelectedPage
		{
			get => GetValue<VMPage>(nameof(SelectedPage));
			set => SetValue(value, nameof(SelectedPage));
		}

		private static VMMainWindow _instance;
		public static VMMainWindow Instance { get => _instance; private set => _instance = value; }

		public ProgressHelper ProgressHelper { get; }

		private void SetActivePage(VMPage page)
		{
			SelectedPage = page;
		}

		public void OnHide()
		{
			if (_runningNotificationWasShown)
				return;

			_runningNotificationWasShown = true;

			// Shown only on the first hide, after which the flag stays set.
			NotificationService.CreateCustomNotification(null).ShowAsync();
		}

		public bool IsLoggedIn
		{
			get => GetValue<bool>(nameof(IsLoggedIn));
			private set => SetValue(value, nameof(IsLoggedIn));
		}

		public string LoginString
		{
			get => GetValue<string>(nameof(LoginString));
			private set => SetValue(value, nameof(LoginString));
		}

		public bool InstallOperationInProgress
		{
			get => GetValue<bool>(nameof(InstallOperationInProgress));
			set => SetValue(value, nameof(InstallOperationInProgress));
		}

		private VMPageProducts PageProducts { get; }

		private VMPagePublishing PagePublishing { get; }

		public VMPageSettings PageSettings { get; }

		public VMPageLogs PageLogs { get; }
	}
}
