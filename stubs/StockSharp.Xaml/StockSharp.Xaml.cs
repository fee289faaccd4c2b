// Stand-in for StockSharp.Xaml (vendor library, not available): application base, theme, log view and icons in plain WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Ecng.Serialization;
using Ecng.Xaml;

using StockSharp.Logging;
using StockSharp.Xaml.Converters;

namespace StockSharp.Xaml;

public class BaseApplication : Application
{
	public BaseApplication()
	{
		DispatcherUnhandledException += (_, e) =>
		{
			LogManager.Instance?.Application.AddErrorLog(e.Exception);
			new MessageBoxBuilder().Error(e.Exception).Show();
			e.Handled = true;
		};
	}
}

public static class ThemeExtensions
{
	public static void ApplyDefaultTheme()
	{
		// Plain WPF has a single (system) theme: nothing to switch.
	}
}

public class LogControl : UserControl
{
	private readonly TextBox _box = new()
	{
		IsReadOnly = true,
		FontFamily = new("Consolas"),
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
	};

	private bool _autoScroll;

	public LogControl() => Content = _box;

	public bool AutoResize { set => _box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap; }

	public bool AutoScroll { set => _autoScroll = value; }

	internal void Append(string text)
	{
		if (_box.Text.Length > 2_000_000)
			_box.Text = _box.Text[^1_000_000..];

		_box.AppendText(text);

		if (_autoScroll)
			_box.ScrollToEnd();
	}
}

public class GuiLogListener(LogControl control) : ILogListener
{
	public void WriteMessages(IEnumerable<LogMessage> messages)
	{
		var text = string.Concat(messages.Select(m => $"{m.Time:yyyy-MM-dd HH:mm:ss.fff} {m.Level,-7} {m.Source?.Name}: {m.Message}{Environment.NewLine}"));

		if (text.Length > 0)
			control.Dispatcher.GuiAsync(() => control.Append(text));
	}

	public void Load(SettingsStorage storage) { }
	public void Save(SettingsStorage storage) { }
	public void Dispose() { }
}

public class ThemedIconsExtension
{
	public static ImageSource GetImage(string key) => ColoredIconConverter.GetImage(key, Brushes.SteelBlue);
}
