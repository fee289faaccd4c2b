// Stand-in for DevExpress.Xpf.Dialogs (DevExpress WPF dialogs, not available): WPF's own open-file and folder dialogs.
using System.Windows;
using System.Windows.Interop;

using Microsoft.Win32;

namespace DevExpress.Xpf.Dialogs;

public abstract class DXCommonDialog : CommonDialog
{
	protected abstract CommonDialog Dialog { get; }

	public override void Reset() => Dialog.Reset();

	protected override bool RunDialog(nint hwndOwner) => Dialog.ShowDialog(HwndSource.FromHwnd(hwndOwner)?.RootVisual as Window) == true;
}

public class DXOpenFileDialog : DXCommonDialog
{
	private readonly OpenFileDialog _dialog = new();

	protected override CommonDialog Dialog => _dialog;

	/// <summary>
	/// These options can only be set in this stub, while the DevExpress dialog also lets them be
	/// read.
	/// </summary>
	public bool CheckFileExists { set => _dialog.CheckFileExists = value; }
	public bool Multiselect { set => _dialog.Multiselect = value; }
	public bool RestoreDirectory { set => _dialog.RestoreDirectory = value; }
	public string Filter { set => _dialog.Filter = value; }
	public string InitialDirectory { set => _dialog.InitialDirectory = value; }
	public string FileName => _dialog.FileName;
}

public class DXFolderBrowserDialog : DXCommonDialog
{
	private readonly OpenFolderDialog _dialog = new();

	protected override CommonDialog Dialog => _dialog;

	public string SelectedPath { get => _dialog.FolderName; set => _dialog.FolderName = value; }
}
