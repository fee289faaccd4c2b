/*
 * Keeps a browser control showing the product description HTML. When the data context changes, the
 * handler moves its PropertyChanged subscription to the new VMPageProductDetails and renders its
 * description at once; later DescriptionHtml changes render it again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Детали продукта.
/// </summary>
public partial class PageProductDetails
{
	/// <summary>
	/// Создать <see cref="PageProductDetails"/>.
	/// </summary>
	public PageProductDetails()
	{
		InitializeComponent();
	}

	private VMPageProductDetails _vm;

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Unsubscribing the old view model stops its later changes from updating this page.
		if (_vm != null)
			_vm.PropertyChanged -= Vm_OnPropertyChanged;

		_vm = e.NewValue as VMPageProductDetails;

		if (_vm != null)
			_vm.PropertyChanged += Vm_OnPropertyChanged;

		Vm_OnPropertyChanged(null, new(nameof(VMPageProductDetails.DescriptionHtml)));
	}

	private void Vm_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Null or empty HTML leaves the browser showing whatever it showed before.
		if (e.PropertyName == nameof(VMPageProductDetails.DescriptionHtml) && !string.IsNullOrEmpty(_vm?.DescriptionHtml))
			_browser.NavigateToString(_vm.DescriptionHtml);
	}

	private void Feedback_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (e.AddedItems.Count > 0)
			_vm?.HandleFeedbackClick((FeedbackInfo)e.AddedItems[0]);
	}
}
