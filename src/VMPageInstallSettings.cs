/*
 * Backs the settings step between the product list and the install run, a step needed only when at
 * least one product is queued for installation. OnPageSelected exposes just the Install actions
 * for editing. CheckInstallSettingsOk validates every queued action; it is used by CmdNext here
 * and again by the actions page before it runs anything.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;

	using Ecng.Collections;
	using Ecng.Common;
	using Ecng.Xaml;

	using StockSharp.Localization;

	class VMPageInstallSettings : VMPageProductsBase
	{
		/// <summary>
		/// True when no action is Install, which includes an empty action list.
		/// </summary>
		public bool CanSkip => !VMProducts.Actions.Any(a => a.Action == ProductAction.Install);

		public IEnumerable<VMProductAction> ConfigurableActions
		{
			get => GetValue<IEnumerable<VMProductAction>>();
			private set => SetValue(value);
		}

		public VMPageInstallSettings(VMPageProducts vmProducts)
			: base(vmProducts)
		{
		}

		public override void OnPageSelected()
		{
			base.OnPageSelected();
			ConfigurableActions = VMProducts.Actions.Where(a => a.Action == ProductAction.Install).ToArray();
		}

		public void CmdBack()
		{
			VMProducts.SetActivePage(VMProducts.PageList);
		}

		public bool CheckInstallSettingsOk()
		{
			// Gathers each action's own validation text and drops empty messages.
			var errors = VMProducts.Actions.Select(a => a.GetErrors()).Where(e => !e.IsEmptyOrWhiteSpace()).ToList();

			var duplicates = new HashSet<string>();
			foreach (var action in VMProducts.Actions)
			{
				// Only Install actions whose folder already exists on disk take part in the
				// duplicate check, and paths are compared as exact strings.
				if (action.Action == ProductAction.Install && Directory.Exists(action.InstallPath))
				{
					if (duplicates.Contains(action.InstallPath))
					{
						errors.Add(LocalizedStrings.InstallErrorDuplicateFolder);
						// One duplicate message is enough, so the scan stops at the first repeat.
						break;
					}

					duplicates.Add(action.InstallPath);
				}
			}

			if (errors.Any())
			{
				new MessageBoxBuilder().Error().Caption(LocalizedStrings.Str152).Text(errors.Join("\n")).Show();
				return false;
			}

			return true;
		}

		public void CmdNext()
		{
			if (CheckInstallSettingsOk())
				VMProducts.SetActivePage(VMProducts.PageInstallActions);
		}
	}
}
