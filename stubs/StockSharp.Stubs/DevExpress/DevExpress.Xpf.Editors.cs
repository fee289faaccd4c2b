// Stand-in for DevExpress.Xpf.Editors (DevExpress WPF editors, not available): the AutoSuggestEdit event args.
namespace DevExpress.Xpf.Editors;

public class AutoSuggestEditQuerySubmittedEventArgs(string text) : EventArgs
{
	public string Text { get; } = text;
}

public class AutoSuggestEditSuggestionChosenEventArgs(object selectedItem) : EventArgs
{
	public object SelectedItem { get; } = selectedItem;
}
