// Stand-in for DevExpress.Mvvm.UI (DevExpress MVVM framework, not available): base of the toast activator.
namespace DevExpress.Mvvm.UI;

public abstract class ToastNotificationActivator
{
	public abstract void OnActivate(string arguments, Dictionary<string, string> data);
}
