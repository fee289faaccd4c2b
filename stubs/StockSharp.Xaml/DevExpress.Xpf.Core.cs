// Stand-in for DevExpress.Xpf.Core (DevExpress WPF controls, not available): themed window and tray icon in plain WPF / WinForms.
using System.Windows;
using System.Windows.Markup;

using DevExpress.Mvvm;

using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI")]

namespace DevExpress.Xpf.Core;

/// <summary>
/// This is a plain WPF window, without the DevExpress theme or the custom title bar of the
/// DevExpress class.
/// </summary>
public class ThemedWindow : Window
{
}

public class NotifyIconService : INotifyIconService
{
	private readonly Forms.NotifyIcon _icon = new() { Icon = System.Drawing.SystemIcons.Application, Visible = true, ContextMenuStrip = new() };

	public NotifyIconService()
	{
		_icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) LeftClick?.Invoke(); };
		_icon.MouseDoubleClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) LeftDoubleClick?.Invoke(); };
		Application.Current.Exit += (_, _) => _icon.Dispose();
	}

	public Action LeftClick { get; set; }
	public Action LeftDoubleClick { get; set; }

	public string ToolTip { set => _icon.Text = value?.Length > 127 ? value[..127] : value; }

	public void AddMenuItem(string text, Action action) => _icon.ContextMenuStrip.Items.Add(text, null, (_, _) => action());

	public void SetStatusIcon(object icon) => _icon.Icon = icon switch
	{
		"warning" => System.Drawing.SystemIcons.Warning,
		"error" => System.Drawing.SystemIcons.Error,
		_ => System.Drawing.SystemIcons.Application,
	};
}
