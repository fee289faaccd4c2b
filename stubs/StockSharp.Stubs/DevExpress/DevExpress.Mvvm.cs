// Stand-in for DevExpress.Mvvm (DevExpress MVVM framework, not available): view model base with property store and services.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DevExpress.Mvvm;

public abstract class BindableBase : INotifyPropertyChanged
{
	private readonly Dictionary<string, object> _values = [];

	public event PropertyChangedEventHandler PropertyChanged;

	protected T GetValue<T>([CallerMemberName] string propertyName = null)
	{
		lock (_values)
			return _values.TryGetValue(propertyName, out var v) ? (T)v : default;
	}

	protected bool SetValue<T>(T value, [CallerMemberName] string propertyName = null)
	{
		lock (_values)
		{
			if (_values.TryGetValue(propertyName, out var old) && EqualityComparer<T>.Default.Equals((T)old, value))
				return false;

			_values[propertyName] = value;
		}

		RaisePropertyChanged(propertyName);
		return true;
	}

	protected void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new(propertyName));

	protected void RaisePropertiesChanged(params string[] propertyNames)
	{
		foreach (var name in propertyNames)
			RaisePropertyChanged(name);
	}
}

public abstract class ViewModelBase : BindableBase
{
	public IList<object> Services { get; } = [];

	protected T GetService<T>() where T : class => Services.OfType<T>().FirstOrDefault();
}

/// <summary>
/// These marker interfaces are empty in this stub; the DevExpress ones declare members, such as
/// ShowDialog on IDialogService and BeginInvoke on IDispatcherService.
/// </summary>
public interface IDialogService;
public interface IDispatcherService;
public interface ICurrentDialogService;

public enum NotificationResult { Activated, TimedOut, ApplicationHidden }

public interface INotification
{
	Task<NotificationResult> ShowAsync();
	void Hide();
}

public interface INotifyIconService
{
	void SetStatusIcon(object icon);
}
