/*
 * Static helpers to create directories, check the GUI thread, test web links, and run a function
 * on the GUI thread while awaiting its result.
 */
namespace StockSharp.Installer.UI;

using System.Threading;
using System.Windows.Threading;

using Ecng.Xaml;
using Ecng.Common;

using StockSharp.Logging;

public static class Util
{
	/// <summary>
	/// Logs a warning and returns false instead of throwing, so log must be non-null when creation
	/// fails.
	/// </summary>
	public static bool EnsureDir(string path, ILogReceiver log)
	{
		try
		{
			Directory.CreateDirectory(path);
			return true;
		}
		catch (Exception ex)
		{
			log.AddWarningLog($"unable to create dir '{path}': {ex}");
		}

		return false;
	}

	public static void EnsureUiThread()
	{
		if (!GuiDispatcher.GlobalDispatcher.Dispatcher.CheckAccess())
			throw new InvalidOperationException("non gui thread");
	}

	public static bool IsValidWebLink(this string link)
	{
		return Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.IsWebLink();
	}

	public static bool IsWebLink(this Uri uri)
	{
		return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp;
	}

	public static async Task<TResult> GuiThreadGetAsync<TResult>(Func<TResult> func, CancellationToken? token = null)
	{
		var dispatcher = GuiDispatcher.GlobalDispatcher.Dispatcher;
		// Already on the GUI thread, func runs inline and the token is not checked.
		if (dispatcher.CheckAccess())
		{
			return func();
		}

		var tcs = new TaskCompletionSource<TResult>();

		token ??= CancellationToken.None;

		dispatcher.GuiAsync(() =>
		{
			try
			{
				// The token is checked only before func starts, so cancelling later does not stop
				// a running func.
				token.Value.ThrowIfCancellationRequested();
				tcs.SetResult(func());
			}
			catch (OperationCanceledException)
			{
				tcs.SetCanceled();
			}
			catch (Exception ex)
			{
				tcs.SetException(ex);
			}
		});

		return await tcs.Task.WithCancellation(token.Value);
	}
}
