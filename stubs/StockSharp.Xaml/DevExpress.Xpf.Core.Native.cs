// Stand-in for DevExpress.Xpf.Core.Native (DevExpress SVG renderer, not available): SVG icons show as a plain placeholder image.
using System.Windows.Media;

using StockSharp.Xaml.Converters;

namespace DevExpress.Xpf.Core.Native;

public static class WpfSvgRenderer
{
	public static ImageSource CreateImageSource(Stream stream) => ColoredIconConverter.Placeholder(Brushes.Gray, "M0,0H16V16H0Z");
}
