/*
 * Wraps one user id and loads that user's profile in the background when the object is
 * constructed. A static map from id to TaskCompletionSource, shared by all instances, lets every
 * request for the same id share one fetch and reuse its result. A semaphore throttle caps profile
 * requests at five at a time. RefreshAsync retries failed lookups after random delays until one
 * succeeds or disposal cancels it. SearchUsersAsync writes search results into the same map before
 * it creates view models, so those view models need no further request.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Collections.Generic;

	using Ecng.Xaml;
	using Ecng.Common;
	using Ecng.Interop;
	using Ecng.Collections;

	using NuGet.Protocol;

	using StockSharp.Messages;
	using StockSharp.Logging;
	using StockSharp.Community;

	internal class VMUser : DXViewModelBase
	{
		/// <summary>
		/// Entries here are replaced but never removed, so a successful profile is reused by later
		/// lookups for the same id.
		/// </summary>
		private static readonly CachedSynchronizedDictionary<long, TaskCompletionSource<UserInfoMessage>> _users = new();
		private static readonly IThrottle _throttle = new SemaphoreSlimThrottle(new SemaphoreSlim(5));
		private readonly long? _id;
		private readonly CancellationTokenSource _cts = new();

		public UserInfoMessage Message { get; private set; }
		public long? Id => _id;
		/// <summary>
		/// Before the profile loads, or when it has no display name, this shows "user_id=N". It is
		/// empty when the id is null.
		/// </summary>
		public string Name => Message is not null && !Message.DisplayName.IsEmpty() ? Message.DisplayName : (_id.HasValue ? $"user_id={_id.Value}" : string.Empty);

		public VMUser(long? id)
		{
			_id = id;

			((ILogSource)this).Name = $"user({id})";

			// Not awaited. When the profile arrives, Name and Message raise property changes.
			RefreshAsync();
		}

		public override string ToString()
		{
			return $"(id={Id}) {Message?.DisplayName}";
		}

		protected override void DisposeManaged()
		{
			_cts.Cancel();

			base.DisposeManaged();
		}

		public bool CheckUserNameMatch(string substring)
		{
			if (Message is not null && !Message.DisplayName.IsEmpty())
				return Message.DisplayName.ContainsIgnoreCase(substring);

			return false;
		}

		private async Task RefreshAsync()
		{
			// A null or zero id means there is no user, so nothing is fetched.
			if (!_id.HasValue || _id == 0)
			{
				Message = null;
				return;
			}

			while (true)
			{
				try
				{
					Message = await FindUserAsync(_id.Value, this, _cts.Token);
					break;
				}
				catch (OperationCanceledException) when (_cts.IsCancellationRequested)
				{
					return;
				}
				catch (Exception ex)
				{
					this.AddErrorLog("FindUser error: {0}", ex);

					// Waits a random 5 to 20 seconds between attempts. This delay is not
					// cancellable, so disposal takes effect on the next attempt.
					await Task.Delay(TimeSpan.FromSeconds(RandomGen.GetInt(5, 20)));
				}
			}

			RaisePropertyChanged(nameof(Name));
			RaisePropertyChanged(nameof(Message));
		}

		public static async Task<IEnumerable<VMUser>> SearchUsersAsync(string searchString)
		{
			// On the UI thread, the method reruns itself on the thread pool so that the blocking
			// Find call does not freeze the UI.
			if (GuiDispatcher.GlobalDispatcher.Dispatcher.CheckAccess())
				return (await Task.Run(async () => await SearchUsersAsync(searchString)));

			var messages = CommunityServicesRegistry.ProfileClient.Find(searchString);

			return _users.SyncGet(dict =>
			{
				var list = new List<VMUser>();

				foreach (var msg in messages)
				{
					if (!msg.Id.HasValue)
						continue;

					// Completes a pending entry with the search result. If the entry is missing or
					// already completed (for example, faulted), a new completed source replaces
					// it.
					if (!dict.TryGetValue(msg.Id.Value, out var tcs) || !tcs.TrySetResult(msg))
					{
						tcs = new();
						tcs.SetResult(msg);
					}

					dict[msg.Id.Value] = tcs;
					// This instance's RefreshAsync then finds a completed task and sends no
					// request.
					list.Add(new VMUser(msg.Id.Value));
				}

				return list;
			});
		}

		private static Task<UserInfoMessage> FindUserAsync(long userId, ILogReceiver log, CancellationToken token)
		{
			return _users.SyncGet(dict =>
			{
				if (dict.TryGetValue(userId, out var tcs))
				{
					// Reuses a task that succeeded or is still running. Faulted or cancelled
					// entries fall through and are fetched again.
					if (tcs.Task.IsCompletedSuccessfully || !tcs.Task.IsCompleted)
						return tcs.Task;
				}

				token.ThrowIfCancellationRequested();

				tcs = new();
				dict[userId] = tcs;

				Task.Run(async () =>
				{
					// A throw here, outside the try, cancels the Task.Run task itself. The
					// continuation below then cancels tcs.
					token.ThrowIfCancellationRequested();

					await _throttle.WaitAsync();

					try
					{
						token.ThrowIfCancellationRequested();
						log.AddDebugLog("requesting userinfo (userId={0})", userId);
						var msg = CommunityServicesRegistry.ProfileClient.GetUserProfile(userId);
						log.AddDebugLog("userId={0}, name='{1}'", userId, msg?.DisplayName);
						tcs.TrySetResult(msg);
					}
					catch (OperationCanceledException)
					{
						tcs.TrySetCanceled();
					}
					catch (Exception ex)
					{
						tcs.TrySetException(ex);
					}
					finally
					{
						// Releases the slot on every path, including failures.
						_throttle.Release();
					}
				}, token).ContinueWith(_ => tcs.TrySetCanceled(), TaskContinuationOptions.OnlyOnCanceled);

				return tcs.Task;
			});
		}
	}
}
