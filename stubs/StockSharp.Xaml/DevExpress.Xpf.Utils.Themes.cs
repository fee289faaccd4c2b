// Stand-in for DevExpress.Xpf.Utils.Themes (DevExpress WPF themes, not available): a theme resource key usable as x:Key and in resource references.
using System.Windows;

namespace DevExpress.Xpf.Utils.Themes;

public abstract class ThemeKeyExtensionBase<T> : ComponentResourceKey
{
	public T ResourceKey { get => (T)ResourceId; set => ResourceId = value; }
	public string ThemeName { get; set; }
	public bool IsThemeIndependent { get; set; }
}
