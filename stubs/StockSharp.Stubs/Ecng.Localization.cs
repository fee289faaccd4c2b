// Stand-in for Ecng.Localization, Ecng.Net and StockSharp.Studio.Controls (vendor libraries, not available): the installer imports the last two namespaces but calls nothing in them.
namespace Ecng.Localization
{
	public static class LocalizationHelper
	{
		public static string Translate(this string text) => text;
	}
}

namespace Ecng.Net
{
	internal static class NamespaceMarker;
}

namespace StockSharp.Studio.Controls
{
	internal static class NamespaceMarker;
}
