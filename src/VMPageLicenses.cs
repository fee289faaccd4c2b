/*
 * Licenses page view model that only sets a localized header.
 */
namespace StockSharp.Installer.UI
{
	using Ecng.Common;
	using Ecng.Serialization;
	using Ecng.Xaml;

	using StockSharp.Community;
	using StockSharp.Localization;
	using StockSharp.Logging;

	class VMPageLicenses : VMPage
	{
		public VMPageLicenses()
		{
			Header = LocalizedStrings.Str3489;
		}
	}
}
