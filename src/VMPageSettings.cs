/*
 * Holds the installer's user settings and a NuGet conflict resolver driven by one of them. The
 * resolver is registered as the IPackageConflictResolver service at construction. It listens to
 * the settings' property changes and reparses the rule text whenever that text changes, writing a
 * tooltip and an error flag back onto the settings. Instances are created only through the static
 * Load, which reads an XML file under the app data path in invariant culture; Save writes the same
 * file. Two interval properties pass straight through to the product provider, and a per-package
 * map records the version the user was last notified about.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	using DevExpress.Mvvm;

	using Ecng.Common;
	using Ecng.Configuration;
	using Ecng.Serialization;

	using NuGet.Packaging.Core;
	using NuGet.Versioning;

	using StockSharp.Localization;
	using StockSharp.Logging;

	public class VMPageSettings : VMPage
	{
		/// <summary>
		/// Rules are lines of the form packageId:repoKey, where "*" as the package id sets the
		/// fallback repository for every other package.
		/// </summary>
		class ConflictResolver : IPackageConflictResolver
		{
			private readonly VMPageSettings _parent;

			public ConflictResolver(VMPageSettings parent)
			{
				_parent = parent;
				parent.PropertyChanged += Parent_OnPropertyChanged;
				UpdateResolverConfig();
			}

			/// <summary>
			/// Package ids are stored lower-cased, and the wildcard rule is stored with a null id.
			/// </summary>
			private readonly List<(string packageId, string defaultRepoKey)> _rules = new List<(string packageId, string defaultRepoKey)>();

			private void Parent_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName != nameof(ConflictResolverConfig))
					return;

				UpdateResolverConfig();
			}

			void UpdateResolverConfig()
			{
				var config = _parent.ConflictResolverConfig?.Trim();

				// refresh tooltips on property change
				_parent.IsConflictResolverError = false;
				_parent.ConflictResolverTooltip = GetDefaultTooltip();
				// The tooltip and error flag are reset first so that clearing the config also
				// clears errors shown earlier.
				_rules.Clear();

				if (config.IsEmptyOrWhiteSpace())
					return;

				// Splits on '\n' only; a trailing '\r' from Windows line endings ends up in the
				// repo key token and is removed by its Trim. For example, the default
				// "*:stocksharp" becomes the single rule (null, "stocksharp") when that key is in
				// NugetHelper.RepoKeys.
				var lines = config.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				var errors = new List<string>();
				var keys = NugetHelper.RepoKeys.ToArray();
				foreach (var line in lines)
				{
					if (line.Trim().IsEmptyOrWhiteSpace())
						continue;

					// A line with no colon or with several colons is an error, as is an empty side
					// or a repo key not listed in NugetHelper.RepoKeys.
					var tokens = line.Split(':');
					if (tokens.Length != 2)
					{
						errors.Add($"invalid rule: '{line}'");
						continue;
					}

					var packageId = tokens[0].Trim();
					var repoKey = tokens[1].Trim();

					if (packageId.IsEmptyOrWhiteSpace() || repoKey.IsEmptyOrWhiteSpace())
					{
						errors.Add($"invalid rule: '{line}'");
						continue;
					}

					if (!keys.Contains(repoKey))
					{
						errors.Add($"invalid source '{repoKey}'");
						continue;
					}

					_rules.Add((packageId == "*" ? null : packageId.ToLowerInvariant(), repoKey));
				}

				// refresh tooltips on property change
				_parent.IsConflictResolverError = errors.Count > 0;
				// Errors are listed above the default help text, separated by a blank line.
				_parent.ConflictResolverTooltip = $"{errors.Join("\n")}{(errors.Count > 0 ? "\n\n" : null)}{GetDefaultTooltip()}";

				// One bad line discards every rule, so a partly valid config acts like an empty
				// one and the resolver returns null for all packages.
				if (errors.Count > 0)
					_rules.Clear();
			}

			private static string GetDefaultTooltip()
				=> LocalizedStrings.ConflictResolverTooltipParams.Put(NugetHelper.RepoKeys.Join(",")).Replace("\\n", "\n");

			/// <summary>
			/// An exact package rule takes precedence, then the wildcard rule, and null means no
			/// preference. Matching ignores case because both sides are lower-cased; if a package
			/// appears in several rules, the first one listed is used.
			/// </summary>
			public string ResolveNugetRepository(string packageId, IEnumerable<string> availableInRepoKeys)
			{
				if (!_rules.Any())
					return null;

				var rule = _rules.FirstOrDefault(r => r.packageId == packageId.ToLowerInvariant());
				// FirstOrDefault on a tuple list yields (null, null) when nothing matches, so both
				// fields are tested to tell a hit from no hit.
				if (rule.packageId != null || rule.defaultRepoKey != null)
					return rule.defaultRepoKey;
				
				rule = _rules.FirstOrDefault(r => r.packageId == null);
				if (rule.packageId != null || rule.defaultRepoKey != null)
					return rule.defaultRepoKey;

				return null;
			}
		}

		/// <summary>
		/// Keyed by package id ignoring case; holds the last identity the user was notified about
		/// for each package.
		/// </summary>
		readonly Dictionary<string, PackageIdentity> _verNotificationStatus = new Dictionary<string, PackageIdentity>(StringComparer.OrdinalIgnoreCase);

		private VMPageSettings()
		{
			_provider = ConfigManager.GetService<ProductProvider>();
			
			Header = LocalizedStrings.Settings;

			AutoRun			= true;
			UpdateNotifications = true;

			_resolver = new ConflictResolver(this);
			// The resolver already exists, so this assignment raises PropertyChanged and triggers
			// its parse; by default every package resolves to the "stocksharp" key.
			ConflictResolverConfig = "*:stocksharp";
			ConfigManager.RegisterService<IPackageConflictResolver>(_resolver);

			PropertyChanged += (_, args) =>
			{
				if (args.PropertyName == nameof(AllowNugetCache))
					InstallerRepoProvider.AllowNugetCache = AllowNugetCache;
			};

			// The intervals live on the provider, so bindings are refreshed when the provider
			// reports that its settings changed.
			_provider.SettingsUpdated += () => RaisePropertiesChanged(nameof(AutoUpdatesCheckInterval), nameof(ErrorSleepInterval));
		}

		public void SetVersionNotificationStatus(PackageIdentity pid)
		{
			// A null version clears the record for that package, so whatever version comes next
			// will notify again.
			if (pid.Version == null)
			{
				_verNotificationStatus.Remove(pid.Id);
				return;
			}

			// For example, with Foo 1.0 stored, passing Foo 1.1 stores it and raises the change,
			// while passing Foo 1.1 again does nothing; with UpdateNotifications off, nothing is
			// stored.
			if (!NeedToNotify(pid))
				return;

			_verNotificationStatus[pid.Id] = pid;

			RaisePropertyChanged("VerNotificationStatus");
		}

		public bool NeedToNotify(PackageIdentity identity)
		{
			if (!UpdateNotifications)
				return false;

			if (!_verNotificationStatus.TryGetValue(identity.Id, out var existing))
				return true;
			
			return identity.Version != existing.Version;
		}

		public bool AutoRun
		{
			get => GetValue<bool>();
			set => SetValue(value);
		}

		public bool UpdateNotifications
		{
			get => GetValue<bool>();
			set => SetValue(value);
		}

		public bool AllowNugetCache
		{
			get => GetValue<bool>();
			set => SetValue(value);
		}

		public string ConflictResolverConfig
		{
			get => GetValue<string>();
			set => SetValue(value);
		}

		public string ConflictResolverTooltip
		{
			get => GetValue<string>();
			private set => SetValue(value);
		}

		public bool IsConflictResolverError
		{
			get => GetValue<bool>();
			private set => SetValue(value);
		}

		public TimeSpan AutoUpdatesCheckInterval
		{
			get => _provider.CheckUpdatesInterval;
			set => _provider.CheckUpdatesInterval = value;
		}

		public TimeSpan ErrorSleepInterval
		{
			get => _provider.ErrorSleepInterval;
			set => _provider.ErrorSleepInterval = value;
		}

		public override void Load(SettingsStorage storage)
		{
			base.Load(storage);

			AutoRun					= storage.GetValue(nameof(AutoRun), true);
			UpdateNotifications		= storage.GetValue(nameof(UpdateNotifications), true);
			AllowNugetCache			= storage.GetValue(nameof(AllowNugetCache), false);
			// Falls back to the current value, which is the constructor default when the key is
			// absent.
			ConflictResolverConfig	= storage.GetValue(nameof(ConflictResolverConfig), ConflictResolverConfig);
		}

		public override void Save(SettingsStorage storage)
		{
			base.Save(storage);

			storage.SetValue(nameof(AutoRun), AutoRun);
			storage.SetValue(nameof(UpdateNotifications), UpdateNotifications);
			storage.SetValue(nameof(AllowNugetCache), AllowNugetCache);
			storage.SetValue(nameof(ConflictResolverConfig), ConflictResolverConfig);
		}

		private static readonly string ConfigPath = Path.Combine(Configuration.Paths.AppDataPath, "page_settings.xml");
		private readonly ProductProvider _provider;
		private readonly ConflictResolver _resolver;

		public static VMPageSettings Load()
		{
			var settings = new VMPageSettings();

			if (!File.Exists(ConfigPath))
				return settings;

			// Uses invariant culture so values are read back the same way Save writes them,
			// whatever the user's locale.
			Converter.DoInCulture(CultureInfo.InvariantCulture, () => settings.ForceLoad(new XmlSerializer<SettingsStorage>().Deserialize(ConfigPath)));
			// The property-change handler fires only when the value actually changes, so loading
			// false over the default false would not reach the repo provider; this line sets the
			// flag either way.
			InstallerRepoProvider.AllowNugetCache = settings.AllowNugetCache;

			return settings;
		}

		public void Save()
		{
			var ss = PersistableHelper.Save(this);

			Converter.DoInCulture(CultureInfo.InvariantCulture, () =>
				new XmlSerializer<SettingsStorage>().Serialize(ss, ConfigPath));
		}
	}
}
