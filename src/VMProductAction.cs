/*
 * Describes one pending action on a product for the step where the user confirms it and picks a
 * path. It records the product, its available version, the action and a description, and lets the
 * user choose an install folder. The constructor rejects any action other than Remove when the
 * product has no available version. It copies the chosen path from a previous instance, so
 * rebuilding the action keeps the user's choice. GetErrors validates only Install actions and
 * returns a message or null.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.IO;

	using DevExpress.Mvvm.Native;

	using DevExpress.Xpf.Dialogs;

	using Ecng.Common;
	using Ecng.Xaml;

	using StockSharp.Logging;
	using StockSharp.Localization;

	class VMProductAction : DXViewModelBase
	{
		public Product Product { get; }
		public ProductVersion AvailableVersion { get; }
		public string Description { get; }
		public ProductAction Action { get; }

		/// <summary>
		/// Shows the chosen path once one is set; otherwise a prompt naming the parent application
		/// for plugins, or a generic prompt.
		/// </summary>
		public string SelectPathCaption
			=> !InstallPath.IsEmptyOrWhiteSpace()
				? InstallPath
				: Product.PluginType.Return(pt => LocalizedStrings.InstallSelectPathParam.Put(Product.GetPluginParentAppName(pt)),
									() => LocalizedStrings.SelectDestination);

		public string InstallPath
		{
			get => GetValue<string>();
			set
			{
				SetValue(value);
				// The caption depends on InstallPath, so its change is raised on every set.
				RaisePropertyChanged(nameof(SelectPathCaption));
			}
		}

		public VMProductAction(Product product, ProductAction action, VMProductAction old)
		{
			var availVer = product.AvailableVersion;
			var avupd = product.AvailableUpdate;
			
			if (action != ProductAction.Remove)
			{
				if (availVer is null)
					throw new InvalidOperationException($"no available version to perform '{action}'");
			}

			// Install and Update descriptions append the available update; other actions show the
			// product name alone.
			Description = action == ProductAction.Install || action == ProductAction.Update ?
				$"{product.ProductName}: {avupd}" : product.ProductName;

			Product = product;
			AvailableVersion = availVer;
			Action = action;
			InstallPath = old?.InstallPath;
		}

		public void CmdSelectPath()
		{
			var dlg = new DXFolderBrowserDialog();

			if (Directory.Exists(InstallPath))
				dlg.SelectedPath = InstallPath;

			if (dlg.ShowModal(App.MainWindow))
			{
				// The folder must already exist or be creatable; on failure the previous path is
				// kept.
				if (!Util.EnsureDir(dlg.SelectedPath, this))
				{
					new MessageBoxBuilder()
						.Error()
						.Caption(LocalizedStrings.Str152)
						.Text(LocalizedStrings.InstallerErrorCreateDir)
						.Show();

					return;
				}

				InstallPath = dlg.SelectedPath;
			}
		}

		public string GetErrors()
		{
			if (Action == ProductAction.Install)
			{
				if (!Directory.Exists(InstallPath))
					return $"{Product.ProductName}: {LocalizedStrings.InstallErrorSelectInstallFolder}";

				// For example, an existing folder that holds any file fails here when the product
				// cannot be installed into a non-empty folder.
				if (!Product.CanInstallInNonEmptyFolder() && InstallerHelper.CheckDirContainsAnything(InstallPath))
					return $"{Product.ProductName}: {LocalizedStrings.InstallErrorFolderMustBeEmpty}";
			}
			return null;
		}
	}
}
