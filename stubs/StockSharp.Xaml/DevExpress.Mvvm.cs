// Stand-in for DevExpress.Mvvm (DevExpress MVVM framework, not available): the notification service contract (it takes a WPF image).
using System.Windows.Media;

namespace DevExpress.Mvvm;

public interface INotificationService
{
	INotification CreatePredefinedNotification(string text1, string text2, string text3, ImageSource image = null);
	INotification CreateCustomNotification(object viewModel);
}
