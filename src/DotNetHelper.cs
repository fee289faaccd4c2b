/*
 * Finds the .NET SDK and packs projects into NuGet packages by running dotnet.exe. The constructor
 * starts the lookup. When called on the GUI thread, the lookup moves to a background task under a
 * type-wide lock, and its result is shown through IsDotNetInstallOk or DotNetLookupError. The path
 * it finds is kept in a static field shared by all instances, so later instances skip the search.
 * PackProjectAsync runs that path, so it depends on a lookup having succeeded.
 */
namespace StockSharp.Installer.UI;

using System.Text.RegularExpressions;

using Ecng.Common;
using Ecng.Localization;
using Ecng.Xaml;

using NuGet.Packaging;
using NuGet.Versioning;

using StockSharp.Localization;
using StockSharp.Logging;

public class DotNetHelper : DXViewModelBase
{
	/// <summary>
	/// Matches one line of --list-sdks output: a version made of digits and dots, whitespace, then
	/// more text. For "6.0.100 [sdk dir]", group 1 captures "6.0.100".
	/// </summary>
	private static readonly Regex _regexSdkVer = new(@"^\s*([\d.]+)\s+[^\s].*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Static and set only at the end of a successful lookup.
	/// </summary>
	private static string _path;

	public string DotNetLookupError
	{
		get => GetValue<string>(nameof(DotNetLookupError));
		private set => SetValue(value, nameof(DotNetLookupError));
	}

	public bool IsDotNetInstallOk
	{
		get => GetValue<bool>(nameof(IsDotNetInstallOk));
		private set => SetValue(value, nameof(IsDotNetInstallOk));
	}

	public DotNetHelper()
	{
		EnsureDotNetInstallation();
	}

	private void EnsureDotNetInstallation()
	{
		// A cached path means an earlier lookup succeeded.
		if (!_path.IsEmpty())
		{
			IsDotNetInstallOk = true;
			return;
		}

		// On the GUI thread the method calls itself again on a pool thread, where CheckAccess is
		// false and the real lookup runs. The lock serializes concurrent lookups, so a later one
		// finds the cached path. Errors are caught only on this background path; callers off the
		// GUI thread get the exception directly.
		if (GuiDispatcher.GlobalDispatcher.Dispatcher.CheckAccess())
		{
			Task.Run(() =>// способ не изтрачивать лишние секунды на lookup, как и до этого
			{
				lock (typeof(DotNetHelper))
				{
					try
					{
						EnsureDotNetInstallation();
						IsDotNetInstallOk = true;
					}
					catch (Exception ex)
					{
						this.AddErrorLog(ex);
						DotNetLookupError = ex.Message;
					}
				}
			});
			return;
		}

		// Only the default Program Files location is checked.
		var dotnetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");

		if (!File.Exists(dotnetPath))
		{
			throw new InvalidOperationException(LocalizedStrings.DotNetCoreSDK31NotInstalled);
		}

		this.AddDebugLog("found dotnet.exe: {0}", dotnetPath);
		var errors = new List<string>();

		var versions = new List<string>();

		var error = IOHelper.Execute(dotnetPath, "--list-sdks", str =>
		{
			var m = _regexSdkVer.Match(str);
			if (m.Success)
			{
				versions.Add(m.Groups[1].Value);
			}
		}, errStr => errors.Add(errStr));

		// Any stderr output fails the lookup, even with exit code 0.
		if (error != 0 || errors.Any())
		{
			throw new InvalidOperationException(
				"Unable to find dotnet.exe. Return code {0}.\n{1}".Translate().Put(error,
				errors.Join(Environment.NewLine)));
		}

		var minVer = new Version("3.1");
		// Versions compare numerically, so "10.0.100" beats "3.1.426". If no line matched, Max
		// over the empty sequence gives null, and the check below rejects it.
		var currentVersion = versions.Select(v => v.To<Version>()).Max();

		this.AddDebugLog(".NET Core SDK version: {0}", currentVersion);

		if (currentVersion == null || currentVersion < minVer)
		{
			throw new InvalidOperationException(LocalizedStrings.DotNetCoreSDK31NotInstalled);
		}

		_path = dotnetPath;
	}

	public async Task<FileInfo> PackProjectAsync(string csprojPath,
		string packageId,
		NuGetVersion version,
		string author,
		string description
		)
	{
		// Re-enters on a pool thread, where CheckAccess is false and the packing runs.
		if (GuiDispatcher.GlobalDispatcher.Dispatcher.CheckAccess())
		{
			return await Task.Run(() => PackProjectAsync(csprojPath, packageId, version, author, description));
		}

		if (packageId.IsEmpty())
		{
			throw new ArgumentException(nameof(packageId));
		}

		if (version == null)
		{
			throw new ArgumentException(nameof(version));
		}

		if (!File.Exists(csprojPath))
		{
			throw new ArgumentException("file not found: " + csprojPath);
		}

		PackageIdValidator.ValidatePackageId(packageId);

		var outputDir = IOHelper.CreateTempDir();
		
		// remove new lines and truncate for proper display in Nuget.Gallery web
		author = author?.Replace('\n', ' ').Replace('\r', ' ').Replace('"', '\'').Truncate(200).TrimEnd('\\').Replace(",", "%2C").Replace(";", "%3B");
		// The text is truncated to 200 characters before the backslash trim, so no trailing
		// backslash can escape the closing quote. Commas and semicolons are percent-encoded so
		// they are not read as separators in /p: values.
		description = description?.Replace('\n', ' ').Replace('\r', ' ').Replace('"', '\'').Truncate(200).TrimEnd('\\').Replace(",", "%2C").Replace(";", "%3B");

		// --no-build means the project must already be built in the Release configuration.
		var cmd = $"pack -o \"{outputDir}\" -c Release --no-build \"{csprojPath}\" " +
			$"/p:Version={version} /p:IsPackable=True /p:PackageId={packageId}" +
			$" /p:Authors=\"{author}\" /p:Description=\"{description}\"";

		this.AddDebugLog("creating package: {0} {1}", _path, cmd);

		var errors = new List<string>();

		// Standard output is ignored; only stderr and the exit code decide success.
		var error = IOHelper.Execute(_path, cmd, str => { }, e => errors.Add(e));
					
		if (error != 0 || errors.Any())
		{
			throw new InvalidOperationException(
				"Unable to create NuGet package. Return code {0}.\n{1}".Translate().Put(error, errors.Join(Environment.NewLine)));
		}

		// The path is built from pack's naming pattern, so "MyPkg" at version 1.2.0 gives
		// "MyPkg.1.2.0.nupkg".
		var nupkgPath = Path.Combine(outputDir, $"{packageId}.{version}.nupkg");
		var fi = new FileInfo(nupkgPath);

		if (!fi.Exists)
		{
			throw new InvalidOperationException(@"Unable to create NuGet package. File not found: " + nupkgPath);
		}

		this.AddDebugLog("created package: {0}", nupkgPath);

		return fi;
	}
}
