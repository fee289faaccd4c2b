/*
 * Publishing page that lets the user pick a .csproj file and stores its path on the product
 * selected in the parent publishing view.
 */
namespace StockSharp.Installer.UI
{
	using System.Windows;
	using System.IO;

	using DevExpress.Xpf.Dialogs;

	using Ecng.Xaml;
	using Ecng.Serialization;
	using Ecng.Common;
	using Ecng.Configuration;
	using Ecng.Net;

	using StockSharp.Logging;
	using StockSharp.Configuration;
	using StockSharp.Community;
	using StockSharp.Localization;

	class VMPagePublish : VMPagePublishingBase
	{
		/// <summary>
		/// Folder of the last chosen project, reused as the dialog's starting folder while it still
		/// exists.
		/// </summary>
		private string _lastDir;

		public VMPagePublish(VMPagePublishing parent)
			: base(parent)
		{
			Header = LocalizedStrings.PublishStrategy;
		}

		public void CmdSelectProject()
		{
			var prod = VMParent.SelectedProduct;
			// Without a selected product no dialog opens.
			if (prod == null)
				return;

			var dlg = new DXOpenFileDialog
			{
				RestoreDirectory = true,
				Filter = "Project files|*.csproj",
				CheckFileExists = true,
				Multiselect = false,
			};

			if (Directory.Exists(_lastDir))
				dlg.InitialDirectory = _lastDir;

			// A cancelled dialog leaves both ProjectPath and _lastDir unchanged.
			if (!dlg.ShowModal(App.MainWindow))
				return;

			_lastDir = Path.GetDirectoryName(dlg.FileName);
			prod.ProjectPath = dlg.FileName;
		}
	}
}
