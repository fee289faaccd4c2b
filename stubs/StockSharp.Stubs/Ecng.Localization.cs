// Stand-in for Ecng.Localization and StockSharp.Studio.Controls (vendor libraries, not available): the installer imports the last namespace but calls nothing in it.
namespace Ecng.Localization
{
	public static class LocalizationHelper
	{
		public static string Translate(this string text) => text;
	}
}

namespace StockSharp.Studio.Controls
{
	internal static class NamespaceMarker;
}
