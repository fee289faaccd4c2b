/*
 * Theme key extension that, when ThemeName is unset, reads it from the folder right after /Themes/
 * in the XAML base URI. For example, ".../Themes/Dark/Buttons.xaml" sets ThemeName to "Dark",
 * while a "default" folder makes the key theme-independent.
 */
namespace StockSharp.Installer.UI;

using System;
using System.Windows;
using System.Windows.Markup;

using DevExpress.Xpf.Utils.Themes;

using Ecng.Common;

public class InstallerThemeKeyExtension : ThemeKeyExtensionBase<InstallerResourceKey>
{
	public InstallerThemeKeyExtension()
	{
		TypeInTargetAssembly = GetType();
	}

	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		var uri = (serviceProvider?.GetService(typeof(IUriContext)) as IUriContext)?.BaseUri;
		var path = uri?.OriginalString;

		if (!string.IsNullOrEmpty(ThemeName) || path == null)
			return base.ProvideValue(serviceProvider);

		const string themes = @"/Themes/";
		var index = path.IndexOfIgnoreCase(themes);
		if (index < 0)
			return base.ProvideValue(serviceProvider);

		path = path[(index + themes.Length)..];

		var parts = path.Split('/');

		// A file directly under /Themes/ yields one part and changes nothing.
		if (parts.Length > 1)
		{
			if (parts[0].CompareIgnoreCase("default"))
				IsThemeIndependent = true;
			else
				ThemeName = parts[0];
		}

		return base.ProvideValue(serviceProvider);
	}
}
