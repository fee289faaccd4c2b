// Stand-in for DevExpress.Mvvm.UI (DevExpress MVVM framework, not available): toast notifications and the DXCommand markup extension.
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

using StockSharp.Logging;

namespace DevExpress.Mvvm.UI;

public class NotificationService : INotificationService
{
	private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

	public DataTemplate CustomNotificationTemplate { get; set; }

	// the program's activator, told when the user clicks a toast
	public Type ApplicationActivator { get; set; }

	private void Activate() => (ApplicationActivator is null ? null : (ToastNotificationActivator)Activator.CreateInstance(ApplicationActivator))?.OnActivate(null, []);

	public INotification CreatePredefinedNotification(string text1, string text2, string text3, ImageSource image = null) => new Toast(_dispatcher, Activate, () =>
	{
		var texts = new StackPanel { MaxWidth = 320 };

		foreach (var text in new[] { text1, text2, text3 }.Where(t => !string.IsNullOrEmpty(t)))
			texts.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = texts.Children.Count == 0 ? FontWeights.Bold : FontWeights.Normal });

		var panel = new DockPanel();

		if (image != null)
			panel.Children.Add(new Image { Source = image, Width = 32, Height = 32, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top });

		panel.Children.Add(texts);
		return panel;
	});

	public INotification CreateCustomNotification(object viewModel) => new Toast(_dispatcher, Activate, () =>
	{
		var content = (FrameworkElement)CustomNotificationTemplate.LoadContent();
		content.DataContext = viewModel;
		return content;
	});

	private sealed class Toast(Dispatcher dispatcher, Action activated, Func<UIElement> createContent) : INotification
	{
		private readonly TaskCompletionSource<NotificationResult> _result = new();
		private Window _window;

		public Task<NotificationResult> ShowAsync()
		{
			dispatcher.BeginInvoke(Show);
			return _result.Task;
		}

		public void Hide() => dispatcher.BeginInvoke(() => Close(NotificationResult.ApplicationHidden));

		private void Show()
		{
			var area = SystemParameters.WorkArea;

			_window = new()
			{
				Content = new Border { Child = createContent(), Padding = new(12), BorderThickness = new(1), BorderBrush = Brushes.Gray },
				WindowStyle = WindowStyle.None,
				ResizeMode = ResizeMode.NoResize,
				SizeToContent = SizeToContent.WidthAndHeight,
				Topmost = true,
				ShowInTaskbar = false,
				ShowActivated = false,
			};

			_window.Loaded += (_, _) => (_window.Left, _window.Top) = (area.Right - _window.ActualWidth - 8, area.Bottom - _window.ActualHeight - 8);
			_window.MouseLeftButtonUp += (_, _) =>
			{
				Close(NotificationResult.Activated);
				activated();
			};

			// The toast always closes after 7 seconds in this stub, while the DevExpress service
			// takes this time from its CustomNotificationDuration property.
			new DispatcherTimer(TimeSpan.FromSeconds(7), DispatcherPriority.Normal, (s, _) =>
			{
				((DispatcherTimer)s).Stop();
				Close(NotificationResult.TimedOut);
			}, dispatcher);

			_window.Show();
		}

		private void Close(NotificationResult result)
		{
			if (_window is null)
				return;

			_window.Close();
			_window = null;
			_result.TrySetResult(result);
		}
	}
}

public class DXCommandExtension : MarkupExtension
{
	public string Execute { get; set; }
	public string CanExecute { get; set; }

	public override object ProvideValue(IServiceProvider serviceProvider)
		=> (serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetObject is DependencyObject element and (FrameworkElement or FrameworkContentElement)
			? new Command(element, Execute, CanExecute)
			: this;

	private sealed class Command : ICommand
	{
		private readonly DependencyObject _element;
		private readonly string _execute, _canExecute;

		public Command(DependencyObject element, string execute, string canExecute)
		{
			(_element, _execute, _canExecute) = (element, execute, canExecute);

			DependencyPropertyChangedEventHandler handler = (_, e) =>
			{
				if (e.OldValue is INotifyPropertyChanged o)
					PropertyChangedEventManager.RemoveHandler(o, OnPropertyChanged, "");

				if (e.NewValue is INotifyPropertyChanged n)
					PropertyChangedEventManager.AddHandler(n, OnPropertyChanged, "");

				CommandManager.InvalidateRequerySuggested();
			};

			if (element is FrameworkElement fe)
				fe.DataContextChanged += handler;
			else
				((FrameworkContentElement)element).DataContextChanged += handler;
		}

		public event EventHandler CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e) => _element.Dispatcher.BeginInvoke(CommandManager.InvalidateRequerySuggested);

		private object DataContext => _element.GetValue(FrameworkElement.DataContextProperty);

		/// <summary>
		/// Each of Execute and CanExecute names one member of the data context. If that member is a
		/// method, it is called, and it gets the command parameter only when it takes exactly one
		/// parameter. Otherwise the value of a property with that name is returned. The DevExpress
		/// DXCommand parses whole expressions instead, such as calls with arguments.
		/// </summary>
		private object Invoke(string name, object parameter)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var target = DataContext;
			var method = target?.GetType().GetMethod(name, flags);

			if (method is null)
				return target?.GetType().GetProperty(name, flags)?.GetValue(target);

			return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, method.GetParameters().Length == 1 ? [parameter] : null, null);
		}

		bool ICommand.CanExecute(object parameter) => _canExecute is null || Invoke(_canExecute, parameter) is true;

		async void ICommand.Execute(object parameter)
		{
			try
			{
				if (Invoke(_execute, parameter) is Task task)
					await task;
			}
			catch (Exception ex)
			{
				((DataContext as ILogReceiver) ?? LogManager.Instance?.Application)?.AddErrorLog(ex);
			}
		}
	}
}
