// Stand-in for Ecng.Xaml (vendor library, not available): UI dispatcher, XAML helpers and message boxes.
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

using StockSharp.Logging;

namespace Ecng.Xaml;

public class GuiDispatcher
{
	private static GuiDispatcher _global;
	private readonly List<Action> _actions = [];

	private GuiDispatcher(Dispatcher dispatcher)
	{
		Dispatcher = dispatcher;
		_ = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (_, _) =>
		{
			foreach (var action in _actions.ToArray())
			{
				try { action(); }
				catch (Exception ex) { LogManager.Instance?.Application.AddErrorLog(ex); }
			}
		}, dispatcher);
	}

	public static GuiDispatcher GlobalDispatcher => _global ??= new(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);

	public Dispatcher Dispatcher { get; }

	public void AddPeriodicalAction(Action action) => Dispatcher.GuiSync(() => _actions.Add(action));
}

public static class XamlHelper
{
	public static void GuiAsync(this Dispatcher dispatcher, Action action)
	{
		if (dispatcher.CheckAccess())
			action();
		else
			dispatcher.BeginInvoke(action);
	}

	public static void GuiSync(this Dispatcher dispatcher, Action action)
	{
		if (dispatcher.CheckAccess())
			action();
		else
			dispatcher.Invoke(action);
	}

	public static bool ShowModal(this Window window, Window owner)
	{
		if (owner?.IsVisible == true && owner != window)
			window.Owner = owner;

		window.WindowStartupLocation = window.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
		return window.ShowDialog() == true;
	}

	public static bool ShowModal(this Microsoft.Win32.CommonDialog dialog, Window owner)
		=> dialog.ShowDialog(owner?.IsVisible == true ? owner : null) == true;

	public static void SetMultiBinding(this DependencyObject obj, DependencyProperty prop, IMultiValueConverter converter, params Binding[] bindings)
	{
		var multi = new MultiBinding { Converter = converter };

		foreach (var binding in bindings)
			multi.Bindings.Add(binding);

		BindingOperations.SetBinding(obj, prop, multi);
	}
}

public class MessageBoxBuilder
{
	private string _caption = "", _text = "";
	private MessageBoxButton _buttons = MessageBoxButton.OK;
	private MessageBoxImage _icon = MessageBoxImage.Information;
	private Window _owner;

	public MessageBoxBuilder Caption(string caption) { _caption = caption; return this; }
	public MessageBoxBuilder Text(string text) { _text = text; return this; }
	public MessageBoxBuilder Icon(MessageBoxImage image) { _icon = image; return this; }
	public MessageBoxBuilder Error() => Icon(MessageBoxImage.Error);
	public MessageBoxBuilder Question() => Icon(MessageBoxImage.Question);
	public MessageBoxBuilder YesNo() { _buttons = MessageBoxButton.YesNo; return this; }
	public MessageBoxBuilder Owner(DependencyObject owner) { _owner = owner as Window ?? Window.GetWindow(owner); return this; }

	public MessageBoxBuilder Error(Exception error)
	{
		if (_caption.Length == 0)
			_caption = error.GetType().Name;

		return Error().Text(error.Message);
	}

	public MessageBoxResult Show()
	{
		if (_owner is null)
			return MessageBox.Show(_text, _caption, _buttons, _icon);

		if (!_owner.Dispatcher.CheckAccess())
			return _owner.Dispatcher.Invoke(Show);

		return _owner.IsVisible ? MessageBox.Show(_owner, _text, _caption, _buttons, _icon) : MessageBox.Show(_text, _caption, _buttons, _icon);
	}
}
