/*
 * Binds the prerelease-versions checkbox to the ProductProvider service setting in both
 * directions: the provider's SettingsUpdated event syncs the box, and clicking the box writes the
 * setting. Turning the option on needs a Yes in a warning dialog; any other answer unchecks the
 * box and leaves the setting unchanged.
 */
using System.Windows;
using System.Windows.Controls;

using Ecng.Configuration;
using Ecng.Xaml;

using StockSharp.Localization;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Настройки.
/// </summary>
public partial class PageSettings
{
	private readonly ProductProvider _productProvider;

	/// <summary>
	/// Создать <see cref="PageSettings"/>.
	/// </summary>
	public PageSettings()
	{
		_productProvider = ConfigManager.GetService<ProductProvider>();

		InitializeComponent();

		_productProvider.SettingsUpdated += () =>
		{
			// Compared first so the box is set only when the value actually differs.
			if (_cbInstallPrerelease.IsChecked != _productProvider.AllowPrereleaseVersions)
				_cbInstallPrerelease.IsChecked = _productProvider.AllowPrereleaseVersions;
		};

		_cbInstallPrerelease.IsChecked = _productProvider.AllowPrereleaseVersions;
	}

	private void InstallPrerelease_OnClick(object sender, RoutedEventArgs e)
	{
		if (_cbInstallPrerelease.IsChecked != true)
		{
			_productProvider.AllowPrereleaseVersions = false;
			return;
		}

		var result = new MessageBoxBuilder()
			.Caption(LocalizedStrings.Warning)
			.Question()
			.Text(LocalizedStrings.InstallPrereleaseVersionsWarning + "\n\n" + LocalizedStrings.Str2949)
			.YesNo()
			.Owner(this)
			.Icon(MessageBoxImage.Warning)
			.Show();

		if (result != MessageBoxResult.Yes)
		{
			_cbInstallPrerelease.IsChecked = false;
			return;
		}

		_productProvider.AllowPrereleaseVersions = true;
	}
}
