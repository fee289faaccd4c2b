// Stand-in for StockSharp.Xaml.Converters (vendor library, not available): the vendor's icon set is replaced by simple shapes.
using System.Windows.Media;

namespace StockSharp.Xaml.Converters;

public class ColoredIconConverter
{
	public static ImageSource GetImage(string iconName, SolidColorBrush brush) => Placeholder(brush, iconName switch
	{
		"Download2" => "M6,1H10V8H14L8,15L2,8H6Z",
		"Update" => "M8,1L14,8H10V15H6V8H2Z",
		"Remove2" => "M2,4L4,2L8,6L12,2L14,4L10,8L14,12L12,14L8,10L4,14L2,12L6,8Z",
		_ => "M1,8A7,7 0 1 1 15,8A7,7 0 1 1 1,8Z",
	});

	internal static ImageSource Placeholder(Brush brush, string path)
	{
		var image = new DrawingImage(new GeometryDrawing(brush, null, Geometry.Parse(path)));

		if (image.CanFreeze)
			image.Freeze();

		return image;
	}
}
