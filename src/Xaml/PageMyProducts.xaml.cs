/*
 * Code-behind that forwards user-search and access-list events to a VMPageMyProducts data context;
 * every handler does nothing when the data context is not that type.
 */
using System.Windows.Controls;
using System.Windows.Input;

using DevExpress.Xpf.Editors;

namespace StockSharp.Installer.UI.Xaml;

/// <summary>
/// Мои продукты.
/// </summary>
public partial class PageMyProducts
{
	/// <summary>
	/// Создать <see cref="PageMyProducts"/>.
	/// </summary>
	public PageMyProducts()
	{
		InitializeComponent();
	}

	private VMPageMyProducts Vm => DataContext as VMPageMyProducts;

	private void UserSearch_OnKeyDown(object sender, KeyEventArgs e)
	{
		// Only Enter submits; the returned task is discarded, so the handler does not wait for the
		// search to finish.
		if (e.Key == Key.Enter)
			_ = Vm?.SubmitUserSearchAsync(new AutoSuggestEditQuerySubmittedEventArgs(_userSearch.Text));
	}

	private void UserResults_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		=> Vm?.UserSuggestionChosen(new AutoSuggestEditSuggestionChosenEventArgs(((ListBox)sender).SelectedItem));

	private void Access_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (Vm is not { } vm)
			return;

		// The list is cleared and refilled so the view model mirrors the list box's full current
		// selection.
		vm.SelectedExistingUsers.Clear();

		foreach (VMUser u in ((ListBox)sender).SelectedItems)
			vm.SelectedExistingUsers.Add(u);
	}
}
