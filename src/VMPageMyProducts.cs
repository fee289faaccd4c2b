/*
 * Drives the publishing page where an author saves edits to the parent's selected product, picks
 * an SVG icon for it, and grants or revokes user access. Every command works on
 * VMParent.SelectedProduct and returns quietly when none is selected. User lookup runs through
 * SubmitUserSearchAsync, which trims and lower-cases the input, waits one second to debounce
 * typing, and caches results per query in _searches for fifteen minutes. UserSuggestionChosen then
 * fills SelectedNewUser, which CmdAddUser hands to the product.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Collections.ObjectModel;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;

	using DevExpress.Xpf.Dialogs;
	using DevExpress.Xpf.Editors;

	using Ecng.Common;
	using Ecng.Xaml;

	using MoreLinq;

	using StockSharp.Localization;
	using StockSharp.Logging;

	class VMPageMyProducts : VMPagePublishingBase
	{
		/// <summary>
		/// Cache keyed by normalized query. Each entry keeps a request time and a completion
		/// source, which later submits inspect to reuse a result or to skip a query that is still
		/// running.
		/// </summary>
		private readonly Dictionary<string, (DateTime RequestTime, TaskCompletionSource<IEnumerable<VMUser>> Task)> _searches = new Dictionary<string, (DateTime, TaskCompletionSource<IEnumerable<VMUser>>)>();
		/// <summary>
		/// Latest submitted query. A running search compares against it after the delay and after
		/// the reply to tell whether it is still current.
		/// </summary>
		private string _lastSearchString;

		private static readonly TimeSpan _searchDelay = TimeSpan.FromMilliseconds(1000);
		private static readonly TimeSpan _searchMaxAge = TimeSpan.FromMinutes(15);

		private int _numSearches;
		private string _lastDir;

		public IEnumerable<VMUser> UserSearchResults
		{
			get => GetValue<IEnumerable<VMUser>>();
			private set => SetValue(value);
		}

		public VMUser SelectedNewUser
		{
			get => GetValue<VMUser>();
			private set => SetValue(value);
		}

		/// <summary>
		/// Counts only requests actually sent to the server, so overlapping searches keep
		/// IsSearching true until the last one ends.
		/// </summary>
		private int NumSearches
		{
			get => _numSearches;
			set
			{
				_numSearches = value;
				RaisePropertyChanged(nameof(IsSearching));
			}
		}

		public bool IsSearching => NumSearches > 0;
		public bool IsSaving { get => GetValue<bool>(); private set => SetValue(value); }

		public ObservableCollection<VMUser> SelectedExistingUsers { get; } = new ObservableCollection<VMUser>();

		public VMPageMyProducts(VMPagePublishing parent)
			: base(parent)
		{
			Header = LocalizedStrings.MyProducts;
		}

		public bool CanAddUser() => SelectedNewUser != null;

		public void CmdAddUser()
		{
			VMParent.SelectedProduct?.AddUser(SelectedNewUser);
		}

		public bool CanRemoveUsers() => SelectedExistingUsers?.Count > 0;

		public void CmdRemoveUsers()
		{
			// Iterates a snapshot, so changes to SelectedExistingUsers during removal cannot
			// disturb the loop.
			SelectedExistingUsers
				.ToArray()
				.ForEach(u => VMParent.SelectedProduct?.RemoveUser(u));
		}

		public bool CanUndoChanges() => VMParent.SelectedProduct?.CanSave == true;

		public void CmdUndoChanges()
		{
			var product = VMParent.SelectedProduct;
			if (product == null)
				return;

			// A product that was never saved is dropped from the parent entirely, while an
			// existing one only reverts its edits.
			if (product.IsNew)
				VMParent.RemoveUnsavedProduct(product);
			else
				VMParent.SelectedProduct?.CancelChanges();
		}

		public bool CanSaveProduct() => VMParent.SelectedProduct?.CanSave == true;

		public async Task CmdSaveProduct()
		{
			var product = VMParent.SelectedProduct;
			if (product == null)
				return;

			try
			{
				IsSaving = true;
				await product.SaveAsync();
			}
			catch (Exception ex)
			{
				this.AddErrorLog(ex);
				// Falls back to the full exception text when the message is empty.
				new MessageBoxBuilder().Text(ex.Message.IsEmpty(ex.ToString())).Owner(App.MainWindow).Error().Show();
			}
			finally
			{
				IsSaving = false;
			}
		}

		public async Task CmdSelectIconAsync()
		{
			var p = VMParent.SelectedProduct;
			if (p == null)
				return;

			var dlg = new DXOpenFileDialog
			{
				RestoreDirectory = true,
				Filter = "SVG icons|*.svg",
				CheckFileExists = true,
				Multiselect = false
			};

			// Reopens the dialog in the folder of the last chosen icon, but only if that folder
			// still exists.
			if (Directory.Exists(_lastDir))
				dlg.InitialDirectory = _lastDir;

			if (!dlg.ShowModal(App.MainWindow))
				return;

			_lastDir = Path.GetDirectoryName(dlg.FileName);

			// The icon is assigned before it finishes loading. If RefreshTask fails, the icon is
			// cleared again and the error is shown.
			p.Icon = new VMIcon(dlg.FileName, false);
			try
			{
				await p.Icon.RefreshTask;
			}
			catch (Exception ex)
			{
				p.Icon = null;
				new MessageBoxBuilder().Text(ex.Message.IsEmpty(ex.ToString())).Owner(App.MainWindow).Error().Show();
			}
		}

		public void UserSuggestionChosen(AutoSuggestEditSuggestionChosenEventArgs args)
		{
			SelectedNewUser = args.SelectedItem as VMUser;
		}

		public async Task SubmitUserSearchAsync(AutoSuggestEditQuerySubmittedEventArgs args)
		{
			// Clearing the old pick and results first means a short or null query leaves the
			// editor with no suggestions.
			SelectedNewUser = null;
			UserSearchResults = null;

			var txt = NormalizeSearchString(args.Text);

			// Text shorter than three characters after trimming starts no search.
			if (!(txt?.Length > 2))
				return;

			var now = DateTime.UtcNow;

			_lastSearchString = txt;

			// A successful result younger than _searchMaxAge is reused. A query still pending
			// returns without a new request, and its own call fills the results later if it is
			// still current. A failed, canceled or stale entry falls through to a fresh search.
			if (_searches.TryGetValue(txt, out var search))
			{
				if (search.Task.Task.IsCompletedSuccessfully && (now - search.RequestTime) < _searchMaxAge)
				{
					UserSearchResults = search.Task.Task.Result;
					return;
				}
				else if (!search.Task.Task.IsCompleted)
					return;
			}

			// search is a value-tuple copy, so it must be written back into the dictionary for
			// later calls to see the new completion source.
			search.RequestTime = now;
			search.Task = new TaskCompletionSource<IEnumerable<VMUser>>();
			_searches[txt] = search;

			var searchStarted = false;

			try
			{
				// Debounce. If 'abc' is followed by 'abcd' within a second, _lastSearchString
				// becomes 'abcd'. The 'abc' call then cancels its entry here, and only 'abcd'
				// reaches the server.
				await Task.Delay(_searchDelay);

				if (_lastSearchString != txt)
				{
					this.AddDebugLog("user search canceled '{0}'", txt);
					search.Task.TrySetCanceled();
					return;
				}

				this.AddDebugLog("user search '{0}'", txt);

				searchStarted = true;
				NumSearches++;

				var result = (await VMUser.SearchUsersAsync(txt)).ToArray();

				this.AddDebugLog("user search success '{0}' ({1} results returned)", txt, result.Length);

				// Only the local tuple changes here. The cached entry keeps the start time written
				// above, so the fifteen-minute age counts from the request.
				search.RequestTime = DateTime.UtcNow;
				search.Task.TrySetResult(result);

				// Results of a query the user has since replaced are cached but not shown.
				if (_lastSearchString == txt)
				{
					this.AddDebugLog("user search '{0}': setting item source", txt);
					UserSearchResults = result;
				}
			}
			catch (Exception ex)
			{
				// The message box appears only for the current query. Every failure still faults
				// the cache entry, so submitting the same text again retries.
				if (_lastSearchString == txt)
					new MessageBoxBuilder().Text(LocalizedStrings.UserLookupError).Owner(App.MainWindow).Error().Show();

				search.Task.TrySetException(ex);
				this.AddErrorLog("user search error: {0}", ex);
			}
			finally
			{
				// Decrements only when this call incremented, which keeps the counter balanced for
				// canceled and too-short exits.
				if (searchStarted)
					NumSearches--;
			}
		}

		private static string NormalizeSearchString(string str)
		{
			// Normalizing makes variants share one cache key, e.g. ' Bob ' and 'bob'.
			return str?.Trim().ToLower(CultureInfo.InstalledUICulture);
		}
	}
}
