/*
 * Holds the installer's status text and error tooltip for binding, and raises PropertyChanged on
 * each update. Every SetStatus call cancels the pending timer of the previous one, so an older
 * timer cannot clear a newer message. With reset, the message clears itself after 30 seconds.
 */
namespace StockSharp.Installer.UI;

using System.ComponentModel;

using Ecng.Common;
using Ecng.Xaml;

using StockSharp.Logging;

public class ProgressHelper : BaseLogReceiver, IInstallerStatusReport, INotifyPropertyChanged
{
	private CancellationTokenSource _cts = new();
	private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);

	public event Action OnClear;
	public string StatusMessage { get; private set; }
	public string StatusTooltip { get; private set; }

	public void Clear()
	{
		// OnClear runs on the GUI thread, queued rather than run inline.
		GuiDispatcher.GlobalDispatcher.Dispatcher.GuiAsync(() => OnClear?.Invoke());
	}

	public void SetStatus(string status = "", bool reset = true, Exception error = null)
	{
		_cts.Cancel();
		_cts = new();

		_ = SetStatusImplAsync(status, reset, error);
	}

	private async Task SetStatusImplAsync(string status, bool reset, Exception error)
	{
		try
		{
			StatusMessage = status;
			// The tooltip puts the exception type name and its message on separate lines.
			StatusTooltip = error == null ? null : $"{error.GetType().Name}\n{error.Message}";
			RaisePropertyChanged(nameof(StatusMessage));
			RaisePropertyChanged(nameof(StatusTooltip));

			if (reset)
			{
				// A newer SetStatus cancels this delay. The cancellation exception is caught
				// below, so the newer status stays.
				await Task.Delay(_timeout, _cts.Token);
				StatusMessage = string.Empty;
				StatusTooltip = null;
				RaisePropertyChanged(nameof(StatusMessage));
				RaisePropertyChanged(nameof(StatusTooltip));
			}
		}
		catch (Exception)
		{
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	private void RaisePropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
