/*
 * Loads an icon image in the background, either from a picture id or from a local file. Each
 * constructor starts RefreshAsync, which calls TryRefreshAsync up to five times with random pauses
 * between tries. TryRefreshAsync shares one loading task per URI through a static dictionary, so
 * instances with the same URI wait for the first one. A local file is uploaded and replaced by a
 * new instance for the returned id, whose image, URI and id are copied back. A web URI is
 * downloaded and decoded on the GUI thread.
 */
#region Using Directives

using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DevExpress.Xpf.Core.Native;

using Ecng.Collections;
using Ecng.Common;
using Ecng.Configuration;

using StockSharp.Logging;
using StockSharp.Community;
using StockSharp.Studio.Controls;

#endregion

namespace StockSharp.Installer.UI
{
	class VMIcon : DXViewModelBase
	{
		/// <summary>
		/// Marks errors that another attempt cannot fix; RefreshAsync rethrows it at once instead
		/// of retrying.
		/// </summary>
		private class FatalException : Exception
		{
			public FatalException(string message)
				: base(message)
			{
			}
		}

		private static readonly Uri _defaultIconUri = new Uri("/Properties/stocksharp_installer.ico", UriKind.Relative);
		private static readonly ImageSource _defaultIcon;
		/// <summary>
		/// Holds, for each URI, the task of the first instance that began loading it. A failed load
		/// removes its entry so that later attempts start over.
		/// </summary>
		private static readonly SynchronizedDictionary<Uri, Task<VMIcon>> _icons = new SynchronizedDictionary<Uri, Task<VMIcon>>();
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		/// <summary>
		/// Completes once, when RefreshAsync ends. On failure it is first set to canceled or
		/// faulted, so the final TrySetResult then has no effect.
		/// </summary>
		private readonly TaskCompletionSource<object> _refreshTcs = new TaskCompletionSource<object>();
		private readonly bool _canUseDefault;
		private static readonly Logger _logger = new Logger(nameof(VMIcon));

		public Task RefreshTask => _refreshTcs.Task;

		public bool IsProcessing
		{
			get => GetValue<bool>(nameof(IsProcessing));
			private set => SetValue(value, nameof(IsProcessing));
		}

		public long PictureId
		{
			get => GetValue<long>(nameof(PictureId));
			private set => SetValue(value, nameof(PictureId));
		}

		public Uri FileUri
		{
			get => GetValue<Uri>(nameof(FileUri));
			private set => SetValue(value, nameof(FileUri));
		}
		public ImageSource Icon
		{
			get => GetValue<ImageSource>(nameof(Icon));
			private set => SetValue(value, nameof(Icon));
		}

		static VMIcon()
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.UriSource = _defaultIconUri;
			image.EndInit();

			_defaultIcon = image;

			_logger.Parent = LogManager.Instance.Application;
		}

		public VMIcon(long picId, bool canUseDefault = false)
		{
			_canUseDefault = canUseDefault;

			PictureId = picId;

			// A positive id gives a file address. Otherwise canUseDefault selects a default web
			// image. Otherwise the URI is null, no load starts and Icon stays null.
			FileUri = picId > 0
				? new Uri($"https://stocksharp.com/file/{picId}", UriKind.Absolute)
				: (canUseDefault ? new Uri("https://stocksharp.com/images/svg/stocksharp.svg", UriKind.Absolute) : null);
			Name = $"picture({picId})";

			if (FileUri != null)
				Task.Run(RefreshAsync);
		}

		public VMIcon(string filePath, bool canUseDefault = false)
		{
			_canUseDefault = canUseDefault;

			filePath = InstallerHelper.NormalizePath(filePath);

			// The file must exist when the instance is built; a missing file throws before any
			// load begins.
			if (!File.Exists(filePath))
				throw new InvalidOperationException("file not found");

			FileUri = new Uri(filePath);
			Name = $"picture({Path.GetFileName(filePath)})";

			Task.Run(RefreshAsync);
		}

		protected override void DisposeManaged()
		{
			_cts.Cancel();
			base.DisposeManaged();
		}

		private async Task RefreshAsync()
		{
			try
			{
				IsProcessing = true;

				// Attempts run for i = 0 to 4. A general error waits RandomGen.GetInt(5, 20)
				// seconds before the next try, and the error at i = 4 is rethrown. Cancellation
				// and FatalException end the loop at once.
				for (var i = 0; i < 5; i++)
				{
					try
					{
						var icon = await TryRefreshAsync(this, _cts.Token);

						// Another instance is returned when a different instance already owns this
						// URI, or when a local file was uploaded and a new instance was made for
						// its id. The finally block copies that instance's values even if its load
						// failed.
						if (icon != this)
						{
							try
							{
								await icon.RefreshTask;
								Name = $"picture({icon.PictureId})";
							}
							finally
							{
								Icon = icon.Icon;
								FileUri = icon.FileUri;
								PictureId = icon.PictureId;
							}
						}

						return;
					}
					catch (OperationCanceledException)
					{
						this.AddWarningLog("RefreshIconAsync canceled");
						throw;
					}
					catch (FatalException ex)
					{
						this.AddErrorLog("fatal error: {0}", ex);
						throw;
					}
					catch (Exception ex)
					{
						this.AddErrorLog("RefreshIconAsync error: {0}", ex);

						// last attempt
						if (i >= 4)
							throw;

						await Task.Delay(TimeSpan.FromSeconds(RandomGen.GetInt(5, 20)), _cts.Token);
					}
				}
			}
			catch (OperationCanceledException)
			{
				_refreshTcs.TrySetCanceled();
			}
			catch (Exception ex)
			{
				_refreshTcs.TrySetException(ex);
			}
			finally
			{
				// The default image is used only when loading produced no image and the caller
				// allowed a default.
				if (Icon == null && _canUseDefault)
					Icon = _defaultIcon;

				_refreshTcs.TrySetResult(null);
				IsProcessing = false;
			}
		}

		private static async Task<VMIcon> TryRefreshAsync(VMIcon icon, CancellationToken token)
		{
			var tcs = new TaskCompletionSource<VMIcon>();

			// SafeAdd stores tcs.Task only if the URI is absent, and isNew tells whether this call
			// owns the load.
			var task = _icons.SafeAdd(icon.FileUri, key => tcs.Task, out var isNew);

			if (!isNew)
				return await task.WithCancellation(token);

			if (!Util.IsWebLink(icon.FileUri))
			{
				try
				{
					if (!File.Exists(icon.FileUri.LocalPath))
						throw new FatalException("file not found");

					var profile = ConfigManager.TryGetService<ProfileHelper>();

					var info = new FileInfo(icon.FileUri.LocalPath);
					// The size is checked against the profile's upload limit before the file is
					// read into memory.
					if (info.Length > profile.UploadMaxIconSize)
						throw new FatalException($"file is too big (max size = {profile.UploadMaxIconSize} bytes)");

					var data = File.ReadAllBytes(icon.FileUri.LocalPath);
					var fileName = Path.GetFileName(icon.FileUri.LocalPath);

					// The upload runs off the calling thread. Its last callback polls the token so
					// the upload can stop when cancelled.
					var result = await Task.Run(() => CommunityServicesRegistry.FileClient.Upload(fileName, data, true, (uploaded, total) =>
					{
						_logger.AddDebugLog("upload '{0}': {1}/{2} bytes", fileName, uploaded, total);
					}, () => token.IsCancellationRequested), token);

					_logger.AddDebugLog("'{0}' upload complete. id = {1}", fileName, result.Id);

					// The new instance starts its own web load for the uploaded id, and
					// RefreshAsync waits on its RefreshTask.
					var retVal = new VMIcon(result.Id);
					tcs.TrySetResult(retVal);

					return retVal;
				}
				catch (Exception ex)
				{
					_icons.Remove(icon.FileUri);
					tcs.TrySetException(ex);
					throw;
				}
			}
			else
			{
				try
				{
					_logger.AddDebugLog("creating icon {0}", icon.FileUri);

					var request = WebRequest.Create(icon.FileUri);
					var response = (HttpWebResponse)await request.GetResponseAsync();

					// Any response whose content type does not start with "image/" fails and is
					// retried by RefreshAsync.
					if (!response.ContentType.StartsWith("image/"))
						throw new InvalidOperationException("unexpected content type: " + response.ContentType);

					if (response.ContentType.StartsWith("image/svg"))
					{
						// WPF image sources are created on the GUI thread that displays them.
						var img = await Util.GuiThreadGetAsync(() =>
							WpfSvgRenderer.CreateImageSource(response.GetResponseStream()), token);

						_logger.AddDebugLog("created SVG icon {0}", icon.FileUri);

						// The image is set on the same instance that is returned, so RefreshAsync
						// copies nothing.
						icon.Icon = img;
						tcs.TrySetResult(icon);
						return icon;
					}
					else
					{
						var img = await Util.GuiThreadGetAsync(() =>
						{
							var image = new BitmapImage();
							image.BeginInit();
							image.StreamSource = response.GetResponseStream();
							image.EndInit();
							return image;
						}, token);

						icon.Icon = img;
						tcs.TrySetResult(icon);

						_logger.AddDebugLog("created '{0}' icon {1}", response.ContentType, icon.FileUri);

						return icon;
					}
				}
				catch (Exception ex)
				{
					// The entry is removed so the next attempt, or another instance, starts a
					// fresh load instead of reusing the failed task.
					_icons.Remove(icon.FileUri);
					tcs.TrySetException(ex);
					throw;
				}
			}
		}
	}
}
