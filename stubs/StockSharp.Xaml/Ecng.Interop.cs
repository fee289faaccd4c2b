// Stand-in for Ecng.Interop (vendor library, not available): autorun entry and screen work area.
using System.Windows;

using Microsoft.Win32;

namespace Ecng.Interop;

public static class ManagedWinApiHelper
{
	public static void UpdateAutoRun(string appName, string path, bool enabled)
	{
		using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");

		if (enabled)
			key.SetValue(appName, path);
		else
			key.DeleteValue(appName, false);
	}
}

public static class WinApiWindows
{
	public static void GetScreenParams(nint hwnd, out int left, out int top, out int width, out int height)
	{
		var area = SystemParameters.WorkArea;
		(left, top, width, height) = ((int)area.Left, (int)area.Top, (int)area.Width, (int)area.Height);
	}
}
