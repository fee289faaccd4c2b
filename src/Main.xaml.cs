using Ecng.Serialization;
using Ecng.Xaml;
using Ecng.Common;

using NuGet.Packaging;

using StockSharp.Installer.UI.Xaml;
using StockSharp.Logging;
using StockSharp.Configuration;
using Ecng.Configuration;
using Ecng.Net;
using StockSharp.Xaml;
using System.Net.Http;
using StockSharp.Studio.Controls;
using StockSharp.Localization;

namespace StockSharp.Installer.UI;

/// <summary>
/// The main window.
/// </summary>
public partial class Main
{
}
