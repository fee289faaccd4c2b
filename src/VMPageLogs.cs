/*
 * Logs page view model; sets only its localized header.
 */
using StockSharp.Localization;

namespace StockSharp.Installer.UI
{
	public class VMPageLogs : VMPage
	{
		public VMPageLogs()
		{
			Header = LocalizedStrings.Str3237;
		}
	}
}
