/*
 * Base view model that joins DevExpress MVVM with StockSharp logging. Each instance makes the main
 * view model its log parent and forwards every log source member and event to a private Logger.
 * The dialog, dispatcher and notification services are looked up again on each access, either from
 * this view model or from the main one. Subclasses release their resources by overriding
 * DisposeManaged, which Dispose calls every time it is called.
 */
namespace StockSharp.Installer.UI;

using System;
using System.Windows.Threading;

using Ecng.Configuration;
using Ecng.Xaml;

using DevExpress.Mvvm;

using StockSharp.Logging;
using StockSharp.Installer.UI.Xaml;

public class DXViewModelBase : DevExpress.Mvvm.ViewModelBase, ILogReceiver, IDisposable
{
	/// <summary>
	/// These two are resolved once from ConfigManager, when the instance is created.
	/// </summary>
	protected ProfileHelper Profile { get; } = ConfigManager.GetService<ProfileHelper>();
	protected ProductProvider ProductProvider { get; } = ConfigManager.GetService<ProductProvider>();
	protected ICurrentDialogService CurrentDialogService => this.GetService<ICurrentDialogService>();
	protected IDialogService DialogService => App.VMMain.DialogService;
	protected IDispatcherService DispatcherService => App.VMMain.DispatcherService;
	protected INotificationService NotificationService => this.GetService<INotificationService>();
	protected Dispatcher Dispatcher => GuiDispatcher.GlobalDispatcher.Dispatcher;
	public App App => App.Current;

	private readonly Logger _log = new();

	protected DXViewModelBase()
	{
		// Messages logged here are passed up to the main view model as the log parent.
		Parent = App.VMMain;

		// The inner logger's events are raised again through this object's own events, so
		// subscribers to the view model receive them.
		_log.ParentRemoved += src => ParentRemoved?.Invoke(src);
		_log.Log += msg => Log?.Invoke(msg);
	}

	protected virtual void DisposeManaged()
	{
	}

	public void Dispose()
	{
		DisposeManaged();
		GC.SuppressFinalize(this);
	}

	Guid ILogSource.Id => _log.Id;

	public string Name
	{
		get => _log.Name;
		set => _log.Name = value;
	}

	public ILogSource Parent
	{
		get => _log.Parent;
		set => _log.Parent = value;
	}

	LogLevels ILogSource.LogLevel
	{
		get => _log.LogLevel;
		set => _log.LogLevel = value;
	}

	DateTimeOffset ILogSource.CurrentTime => _log.CurrentTime;
	bool ILogSource.IsRoot => _log.IsRoot;

	public event Action<ILogSource> ParentRemoved;

	public event Action<LogMessage> Log;

	void ILogReceiver.AddLog(LogMessage message)
	{
		_log.AddLog(message);
	}
}
