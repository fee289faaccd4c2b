/*
 * Base for installer pages: each page is named after its runtime type, and its empty load and save
 * hooks are for subclasses to override.
 */
#region Using Directives


using DevExpress.Mvvm;

using Ecng.Serialization;

#endregion

namespace StockSharp.Installer.UI
{
	public class VMPage : DXViewModelBase, IPersistable
	{
		protected VMPage()
		{
			Name = GetType().Name;
		}

		public string Header { get; set; }

		public virtual void Load(SettingsStorage storage)
		{
		}

		public virtual void Save(SettingsStorage storage)
		{
		}
	}
}
