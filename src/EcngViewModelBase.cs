namespace StockSharp.Installer.UI
{
	using Ecng.Xaml;

	/// <summary>
	/// <see cref="Ecng.Xaml.ViewModelBase"/> descendant.
	/// </summary>
	public class EcngViewModelBase : ViewModelBase
	{
	}
}
