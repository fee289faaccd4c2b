// Stand-in for StockSharp.Localization (vendor library, not available): the English texts the installer shows.
namespace StockSharp.Localization;

/// <summary>
/// Each text is fixed English in this stub, while the StockSharp class returns the text for the
/// active UI language.
/// </summary>
public static class LocalizedStrings
{
	public static string ApplicationStillRunning => @"The installer is still running in the tray.\nIt keeps checking for updates; use the tray icon to open it or exit.";
	public static string Buy => "Buy";
	public static string CacheError => "The package dependencies could not be resolved. The NuGet cache will be bypassed on the next attempt; please try again.";
	public static string ConflictResolverTooltipParams => @"One rule per line: package_id:repository.\nUse * as the package id for all packages.\nRepositories: {0}.";
	public static string Domain => "com";
	public static string DotNetCoreSDK31NotInstalled => ".NET SDK 3.1 or later is not installed.";
	public static string Free => "Free";
	public static string Icon => "Icon";
	public static string InstallErrorDuplicateFolder => "Two products cannot be installed into the same folder.";
	public static string InstallErrorFolderMustBeEmpty => "the installation folder must be empty.";
	public static string InstallErrorSelectInstallFolder => "select an installation folder.";
	public static string InstallPrereleaseVersionsWarning => "Pre-release versions are not fully tested and may be unstable.";
	public static string InstallSelectPathParam => "Select a folder for the {0} plugin (not the application's own folder)";
	public static string InstallerErrorCreateDir => "Unable to create the folder.";
	public static string InstallerUpdatesAvailable => "Updates available";
	public static string InvalidProductAccessParams => "Your account cannot publish products with access \"{0}\".";
	public static string LoggedInAsParams => "Logged in as {0}";
	public static string MyProducts => "My products";
	public static string Name => "Name";
	public static string NewVersionMustBeGreater => "The new version must be greater than the current one.";
	public static string NotSaved => "not saved";
	public static string NugetPackageId => "NuGet package ID";
	public static string OperationCanceled => "Operation canceled.";
	public static string ParameterIsEmptyParams => "{0} is not specified.";
	public static string PleaseRateProductParams => "Please rate {0}";
	public static string PrivateProduct => "Private";
	public static string Products => "Products";
	public static string PublicProduct => "Public";
	public static string PublishStrategy => "Publish";
	public static string Publishing => "Publishing";
	public static string RestrictedProduct => "Restricted";
	public static string SaveNewProductFirst => "Save the new product first.";
	public static string SelectDestination => "Select destination folder";
	public static string Settings => "Settings";
	public static string StatusSaveError => "Unable to save the installer status.";
	public static string StockSharpInstaller => "StockSharp Installer";
	public static string Str1407 => "none";
	public static string Str152 => "Error";
	public static string Str1575 => "Installer update script not found";
	public static string Str1639 => "Not logged in";
	public static string Str1658 => "Not found";
	public static string Str221 => "Documentation URL";
	public static string Str2765Params => "Invalid value of {0}.";
	public static string Str2933 => "Filter";
	public static string Str2949 => "Do you want to continue?";
	public static string Str3237 => "Logs";
	public static string Str3489 => "Licenses";
	public static string Str3725 => "Logged in as";
	public static string ThankYouForFeedback => "Thank you for your feedback!";
	public static string UserLookupError => "User search failed.";
	public static string Warning => "Warning";
}
