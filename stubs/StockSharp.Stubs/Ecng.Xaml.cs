// Stand-in for Ecng.Xaml (vendor library, not available): the non-WPF view model base.
namespace Ecng.Xaml;

public class ViewModelBase
{
}
