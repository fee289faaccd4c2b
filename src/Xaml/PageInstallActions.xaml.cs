/*
 * Shows installation log text: the constructor registers the page as a listener on a shared log
 * manager whose source is the ProgressHelper service, and it hooks that service's clear event.
 * Incoming message batches are appended to the text box on the UI thread through GuiAsync, and a
 * clear event empties the box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ecng.Configuration;
using Ecng.Serialization;
using StockSharp.Logging;
using MoreLinq;

using static Ecng.Xaml.XamlHelper;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Логи.
/// </summary>
public partial class PageInstallActions : ILogListener
{
	/// <summary>
	/// Static, so every page instance registers itself with this same manager.
	/// </summary>
	private static readonly LogManager _manager = new(false);

	/// <summary>
	/// Создать <see cref="PageInstallActions"/>.
	/// </summary>
	public PageInstallActions()
	{
		var progress = ConfigManager.GetService<ProgressHelper>();

		_manager.Listeners.Add(this);
		_manager.Sources.Add(progress);

		progress.OnClear += Log_OnClear;

		InitializeComponent();
	}

	private void Log_OnClear()
	{
		Dispatcher.GuiAsync(() => _installLog.Clear());
	}

	void ILogListener.WriteMessages(IEnumerable<LogMessage> messages)
	{
		Dispatcher.GuiAsync(() =>
		{
			messages.ForEach(m =>
			{
				// Levels other than Error and Warning give a null prefix, which concatenates as an
				// empty string.
				var prefix = m.Level == LogLevels.Error ? "ERROR " : m.Level == LogLevels.Warning ? "WARNING " : null;
				_installLog.AppendText(prefix + m.Message + "\n");
			});

			_installLog.ScrollToEnd();
		});
	}

	void IPersistable.Load(SettingsStorage storage)
	{
	}

	void IPersistable.Save(SettingsStorage storage)
	{
	}

	void IDisposable.Dispose()
	{
	}
}
