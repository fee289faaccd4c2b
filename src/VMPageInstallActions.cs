/*
 * Runs the queued product actions as the last wizard step. CmdExecuteAsync wraps ExecuteAsync. It
 * blocks back navigation, raises the global install-in-progress flag, clears the list page's
 * selections, and reports cancellation or failure to the shared progress log and a message box.
 * ExecuteAsync checks the settings again and cancels any pending update check. It then either
 * hands off to the installer's self update or applies each action in order. CmdBack returns to the
 * list once a run has finished, or when the settings page is not needed.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Linq;
	using System.Threading;

	using Ecng.Configuration;
	using Ecng.Xaml;
	using Ecng.Common;

	using StockSharp.Logging;
	using StockSharp.Localization;
	using StockSharp.Installer.UI.Xaml;

	using NuGet.Resolver;

	class VMPageInstallActions : VMPageProductsBase
	{
		/// <summary>
		/// Set only in CmdExecuteAsync's finally block and cleared on page selection, so after any
		/// run, successful or failed, CmdBack goes straight to the list.
		/// </summary>
		private bool _isFinished;

		public bool CanGoBack
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		public bool IsStarted
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		/// <summary>
		/// Each visit puts the page back into its not-yet-run state.
		/// </summary>
		public override void OnPageSelected()
		{
			base.OnPageSelected();
			_isFinished = false;
			IsStarted = false;
			CanGoBack = true;
		}

		public VMPageInstallActions(VMPageProducts vmProducts)
			: base(vmProducts)
		{
		}

		public void CmdBack()
		{
			// Example: with an Install action queued and nothing run yet, CanSkip is false, so
			// Back goes to the settings page.
			VMProducts.SetActivePage(_isFinished || VMProducts.PageInstallSettings.CanSkip ? VMProducts.PageList : VMProducts.PageInstallSettings);
		}

		public async System.Threading.Tasks.Task CmdExecuteAsync()
		{
			var progress = ConfigManager.GetService<ProgressHelper>();

			try
			{
				// Back stays disabled for the whole run, and the finally block re-enables it even
				// on failure.
				CanGoBack = false;
				App.VMMain.InstallOperationInProgress = true;

				// This clears the list page's per-product selections. ExecuteAsync reads
				// VMProducts.Actions, a separate collection built earlier by the list page.
				VMProducts.PageList.ResetSelectedActions();

				await ExecuteAsync();

				// Reached whenever ExecuteAsync returns without throwing, including its early
				// returns for rejected settings or a self update.
				NugetHelper.ResetResolverException();
			}
			catch (OperationCanceledException)
			{
				progress.AddErrorLog(LocalizedStrings.OperationCanceled);
			}
			catch (Exception ex)
			{
				// A NuGet resolver constraint failure arrives wrapped in
				// InvalidOperationException. It is flagged in NugetHelper and gets an extra cache
				// error line before the generic message.
				if (ex is InvalidOperationException ioe && ioe.InnerException is NuGetResolverConstraintException)
				{
					NugetHelper.SetResolverException();
					this.AddWarningLog("nuget resolver error");
					progress.AddErrorLog(LocalizedStrings.CacheError);
				}

				var msg = ex.GetType().Name + ": " + ex.Message;
				progress.AddErrorLog(msg);
				this.AddErrorLog("CmdExecuteAsync error: {0}", ex);
				new MessageBoxBuilder().Error().Caption(LocalizedStrings.Str152).Text(msg).Show();
			}
			finally
			{
				App.VMMain.InstallOperationInProgress = false;

				_isFinished = true;
				CanGoBack = true;
			}
		}

		private async System.Threading.Tasks.Task ExecuteAsync()
		{
			if (!VMProducts.PageInstallSettings.CheckInstallSettingsOk())
				return;

			// Set only after validation passes, so rejected settings leave the page in its
			// not-started state.
			IsStarted = true;

			var progress = ConfigManager.GetService<ProgressHelper>();

			progress.SetStatus(string.Empty, true);
			progress.Clear();

			progress.AddInfoLog("starting...");

			// This source is local and is not cancelled within this method. Its token is only
			// passed to each product operation.
			var cts = new CancellationTokenSource();
			var prov = ConfigManager.GetService<ProductProvider>();

			prov.CancelUpdateCheck();

			var actions = VMProducts.Actions.ToArray();

			// If the installer itself is queued for update or repair, only the self update runs
			// and the rest of the queue is not processed.
			var selfAction = actions.FirstOrDefault(a => a.Product.IsInstaller && (a.Action == ProductAction.Update || a.Action == ProductAction.Repair));
			if (selfAction != null)
			{
				progress.AddInfoLog($"Self update {selfAction.Action} {selfAction.Product.ProductName}");
				Xaml.App.Current.TrySelfUpdate();
				return;
			}

			// Actions run one at a time in list order. An exception ends the loop and leaves the
			// later actions unapplied.
			foreach (var action in actions)
			{
				progress.AddInfoLog("-------------------------------");
				progress.AddInfoLog($"{action.Action} {action.Product.ProductName}...");
				progress.AddInfoLog("-------------------------------");

				switch (action.Action)
				{
					case ProductAction.Install:
					{
						// Installing into a folder already registered to a product aborts the
						// whole run through the caller's catch.
						var installed = prov.TryGetByInstallPath(action.InstallPath);
						if (installed != null)
							throw new InvalidOperationException($"can't install into '{action.InstallPath}'. found '{installed.ProductName}'");

						await action.Product.InstallAsync(action.AvailableVersion, action.InstallPath, cts.Token);
						break;
					}

					case ProductAction.Update:
					{
						await action.Product.UpdateAsync(action.AvailableVersion, true, cts.Token);
						break;
					}

					case ProductAction.Repair:
					{
						await action.Product.RepairAsync(action.AvailableVersion, cts.Token);
						break;
					}

					case ProductAction.Remove:
					{
						await action.Product.RemoveAsync(cts.Token);
						break;
					}
				}

				progress.AddInfoLog($"Complete {action.Action} {action.Product.ProductName}");
			}
		}
	}
}
