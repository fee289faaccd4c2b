/*
 * Shows one product's details: its description converted from BBCode to HTML, plus the feedback
 * other users left. It also lets the user rate the product or jump to the list filtered by its
 * author. OnPageSelected bumps _version, clears the feedback and starts UpdateDetailsAsync without
 * awaiting it. After its await, the load compares the version, so a reply for an earlier selection
 * is dropped. FeedbackInfo holds one rendered feedback entry for the view.
 */
namespace StockSharp.Installer.UI
{
	using System;
	using System.Collections.ObjectModel;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows.Media;

	using Ecng.Collections;
	using Ecng.Configuration;
	using Ecng.Common;
	using Ecng.Net.BBCodes;
	using Ecng.Net.BBCodes.SyntaxTree;
	using Ecng.Xaml;

	using StockSharp.Community;
	using StockSharp.Logging;
	using StockSharp.Localization;
	using StockSharp.Xaml;

	class VMPageProductDetails : VMPageProductsBase
	{
		private readonly ObservableCollection<FeedbackInfo> _feedbacks = new ObservableCollection<FeedbackInfo>();
		private readonly BBCodeParser _parser;
		/// <summary>
		/// Generation counter incremented on each page selection. A load whose captured value no
		/// longer matches discards its results.
		/// </summary>
		private int _version;

		public bool UpdatingDetails { get => GetValue<bool>(); private set => SetValue(value); }
		public bool UpdateError { get => GetValue<bool>(); private set => SetValue(value); }
		public string DescriptionHtml { get => GetValue<string>(); private set => SetValue(value); }

		/// <summary>
		/// Not notified on its own; code that changes _feedbacks raises it afterwards.
		/// </summary>
		public bool AnyFeedbacks => _feedbacks.Count > 0;

		public FeedbackInfo MaximizedFeedbackItem { get => GetValue<FeedbackInfo>(); private set => SetValue(value); }

		public IEnumerable<FeedbackInfo> Feedbacks => _feedbacks;

		public VMProduct Product { get => GetValue<VMProduct>(); set => SetValue(value); }

		public VMPageProductDetails(VMPageProducts vmProducts)
			: base(vmProducts)
		{
			// Lookup table for the size tag. The attribute is an index into this array, so
			// [size=2] renders as 30%. A value that is not an integer or lies outside 0..8 renders
			// as 100%.
			var sizes = new[] { 10, 20, 30, 40, 50, 60, 70, 110, 120 };

			// Tag set used both to turn the description into HTML and, via the syntax tree, to
			// reduce feedback text to plain text.
			_parser = new BBCodeParser(new[]
			{
				new BBTag("b"    , "<b>"                                           , "</b>"                              ),
				new BBTag("i"    , "<span style=\"font-style:italic;\">"           , "</span>"                           ),
				new BBTag("u"    , "<span style=\"text-decoration:underline;\">"   , "</span>"                           ),
				new BBTag("center", "<div style=\"align:center;\">"                , "</div>"                            ),
				new BBTag("size" , "<span style=\"font-size:${fontSize}%;\">"      , "</span>"                           , new BBAttribute("fontSize", string.Empty, c => int.TryParse((string)c.AttributeValue, out var size) && size >= 0 && size < sizes.Length ? sizes[size].To<string>() : "100")),
				new BBTag("code" , "<pre class=\"prettyprint\">"                   , "</pre>"                            ),
				new BBTag("img"  , "<img src=\"${content}\" />"                    , string.Empty, false, true           ),
				new BBTag("quote", "<blockquote>"                                  , "</blockquote>"                     ),
				new BBTag("list" , "<ul>"                                          , "</ul>"                             ),
				new BBTag("*"    , "<li>"                                          , "</li>"               , true, false ),
				new BBTag("url"  , "<a href=\"${href}\">"                          , "</a>"                              ,
					new BBAttribute("href", string.Empty),
					new BBAttribute("href", "href")),
			});
		}

		public void CmdBack()
		{
			VMProducts.SetActivePage(VMProducts.PageList);
		}

		public void HandleFeedbackClick(FeedbackInfo info)
		{
			MaximizedFeedbackItem = info;
		}

		private async Task UpdateDetailsAsync(bool force)
		{
			// Captured before any await so that a newer selection can be detected afterwards.
			var cnt = _version;
			var p = Product;
			UpdatingDetails = true;
			UpdateError = false;

			try
			{
				// The description is rendered from data already held, before details are fetched,
				// so it appears while the fetch runs.
				DescriptionHtml = $"<html>{_parser.ToHtml(p.Product.Info?.Description ?? string.Empty)}</html>";
				// force comes from the caller: page selection passes false, and CmdRate passes
				// true after sending feedback.
				await p.Product.EnsureProductDetailsAsync(force);

				// A superseded load returns without touching _feedbacks. The finally block still
				// clears UpdatingDetails.
				if (cnt != _version)
					return;

				_feedbacks.Clear();
				// Newest feedback first. Each text loses its BBCode markup, and each time is shown
				// as local time in the UI culture.
				_feedbacks.AddRange(p.Product.FeedbackMessages
					.OrderByDescending(fm => fm.CreationDate)
					.Select(fm => new FeedbackInfo(this)
					{
						Author = new VMUser(fm.Author),
						Text = _parser.ParseSyntaxTree(fm.Text ?? string.Empty).ToText(),
						Rating = fm.Rating,
						Time = fm.CreationDate.LocalDateTime.ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentUICulture),
					})
				);

				RaisePropertyChanged(nameof(AnyFeedbacks));
			}
			catch (Exception ex)
			{
				// Failures are logged and surfaced through UpdateError, not a message box.
				this.AddErrorLog("UpdateDetails error ({0}): {1}", p.Name, ex);
				UpdateError = true;
			}
			finally
			{
				UpdatingDetails = false;
			}
		}

		public override void OnPageSelected()
		{
			base.OnPageSelected();

			// Invalidates any load still in flight before starting a new, unawaited one.
			_version++;
			_feedbacks.Clear();
			RaisePropertyChanged(nameof(AnyFeedbacks));

			_ = UpdateDetailsAsync(false);
		}

		public void CmdRate()
		{
			// Needs both product info and CanRate; otherwise the command does nothing.
			var p = Product.Product.Info;
			if (p == null)
				return;

			if (!Product.CanRate)
				return;

			var wnd = new RatingWindow
			{
				Prompt = LocalizedStrings.PleaseRateProductParams.Put(Product.Name),
			};

			if (!wnd.ShowModal(App.MainWindow))
				return;

			// The feedback is sent, then details are reloaded with force so the new entry can
			// appear.
			ConfigManager.GetService<IProductClient>()
				.SendFeedback(p, wnd.RatingValue, wnd.Comment);

			_ = UpdateDetailsAsync(true);

			new MessageBoxBuilder().Text(LocalizedStrings.ThankYouForFeedback).Owner(App.MainWindow).Show();
		}

		public void HandleAuthorClick()
		{
			// Prefers the author's display name and falls back to the id in invariant culture.
			// With neither available, nothing happens.
			var author = Product.Author?.Message?.DisplayName;
			if (author.IsEmpty())
				author = Product.Author?.Id?.ToString(CultureInfo.InvariantCulture);

			if (author.IsEmpty())
				return;

			// Switches to the list page with its search set to an "author:" query for this author.
			VMProducts.PageList.SearchString = $"author:{author}";
			VMProducts.SetActivePage(VMProducts.PageList);
		}

		private static string ToHexString(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
	}

	/// <summary>
	/// One feedback row for the view, holding a back reference to the details page that created it.
	/// </summary>
	class FeedbackInfo : DXViewModelBase
	{
		public VMPageProductDetails VMParent { get; }

		public FeedbackInfo(VMPageProductDetails parent)
		{
			VMParent = parent;
		}

		public VMUser Author { get => GetValue<VMUser>(); set => SetValue(value); }
		public string Text { get => GetValue<string>(); set => SetValue(value); }
		public double Rating { get => GetValue<double>(); set => SetValue(value); }
		public string Time { get => GetValue<string>(); set => SetValue(value); }
	}
}
