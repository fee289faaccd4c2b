// Stand-in for DevExpress.Xpf.Core (DevExpress WPF themes, not available): the theme-changed event (plain WPF has one theme).
namespace DevExpress.Xpf.Core;

public class ThemeChangedRoutedEventArgs(string themeName) : EventArgs
{
	public string ThemeName { get; } = themeName;
}

public delegate void ThemeChangedRoutedEventHandler(object sender, ThemeChangedRoutedEventArgs e);

public static class ThemeManager
{
	// One theme only, so the theme never changes and no handler needs to be kept.
	public static event ThemeChangedRoutedEventHandler ApplicationThemeChanged { add { } remove { } }
}
