// Stand-in for Ecng.Net.BBCodes (vendor library, not available): a small BBCode parser rendering the declared tags to HTML and to plain text.
using System.Net;
using System.Text.RegularExpressions;

using Ecng.Net.BBCodes.SyntaxTree;

namespace Ecng.Net.BBCodes
{
	public interface IAttributeRenderingContext
	{
		object AttributeValue { get; }
	}

	public class BBAttribute(string id, string name, Func<IAttributeRenderingContext, string> contentTransformer)
	{
		private sealed record Context(object AttributeValue) : IAttributeRenderingContext;

		public BBAttribute(string id, string name)
			: this(id, name, null)
		{
		}

		internal string Id => id;
		internal string Name => name;

		internal string Render(string value)
		{
			if (contentTransformer == null)
				return WebUtility.HtmlEncode(value);

			try
			{
				return contentTransformer(new Context(value));
			}
			catch (Exception)
			{
				// an invalid value in user text (e.g. [size=99]) renders as if the attribute were absent
				return string.Empty;
			}
		}
	}

	public class BBTag(string name, string openTagTemplate, string closeTagTemplate, bool autoRenderContent, bool requireClosingTag, params BBAttribute[] attributes)
	{
		private static readonly Regex _placeholder = new(@"\$\{(\w+)\}");

		public BBTag(string name, string openTagTemplate, string closeTagTemplate, params BBAttribute[] attributes)
			: this(name, openTagTemplate, closeTagTemplate, true, true, attributes)
		{
		}

		internal string Name => name;
		internal bool RequireClosingTag => requireClosingTag;

		internal string Render(Dictionary<string, string> values, string content)
		{
			string Fill(string template) => _placeholder.Replace(template, m =>
			{
				if (m.Groups[1].Value == "content")
					return content;

				var attr = attributes.FirstOrDefault(a => a.Id == m.Groups[1].Value && values.ContainsKey(a.Name));
				return attr?.Render(values[attr.Name]) ?? string.Empty;
			});

			return Fill(openTagTemplate) + (autoRenderContent ? content : null) + Fill(closeTagTemplate);
		}
	}

	internal sealed class TextNode(string text) : SequenceNode
	{
		internal override string ToHtml() => WebUtility.HtmlEncode(text).ReplaceLineEndings("<br />");
		public override string ToText() => text;
	}

	internal sealed class TagNode(BBTag tag, Dictionary<string, string> values) : SequenceNode
	{
		internal BBTag Tag => tag;
		internal override string ToHtml() => tag.Render(values, base.ToHtml());
	}

	public class BBCodeParser(IList<BBTag> tags)
	{
		// [name], [name=value], [name a=x b="y"], [/name]
		private static readonly Regex _tag = new(@"\G\[(/?)([^\s=\]/\[]+)(?:=(""[^""]*""|[^\]\[]*))?((?:\s+\w+=(?:""[^""]*""|[^\s\]\[]*))*)\s*\]");
		private static readonly Regex _attr = new(@"(\w+)=(""[^""]*""|[^\s\]\[]*)");

		public string ToHtml(string bbCode) => ParseSyntaxTree(bbCode).ToHtml();

		public SequenceNode ParseSyntaxTree(string bbCode)
		{
			var stack = new List<SequenceNode> { new() };
			var textStart = 0;

			void FlushText(int end)
			{
				if (end > textStart)
					stack[^1].Nodes.Add(new TextNode(bbCode[textStart..end]));
			}

			for (var i = bbCode.IndexOf('['); i >= 0; i = bbCode.IndexOf('[', i + 1))
			{
				var m = _tag.Match(bbCode, i);
				var tag = m.Success ? tags.FirstOrDefault(t => t.Name.Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) : null;

				if (tag == null)
					continue;

				if (m.Groups[1].Length > 0)
				{
					var idx = stack.FindLastIndex(n => n is TagNode t && t.Tag == tag);

					if (idx < 1)
						continue;

					FlushText(i);
					stack.RemoveRange(idx, stack.Count - idx);
				}
				else
				{
					FlushText(i);

					if (!tag.RequireClosingTag && stack[^1] is TagNode open && open.Tag == tag)
						stack.RemoveAt(stack.Count - 1);

					var values = _attr.Matches(m.Groups[4].Value).ToDictionary(a => a.Groups[1].Value.ToLowerInvariant(), a => a.Groups[2].Value.Trim('"'));

					if (m.Groups[3].Success)
						values[string.Empty] = m.Groups[3].Value.Trim('"');

					var node = new TagNode(tag, values);
					stack[^1].Nodes.Add(node);
					stack.Add(node);
				}

				i += m.Length - 1;
				textStart = i + 1;
			}

			FlushText(bbCode.Length);
			return stack[0];
		}
	}
}

namespace Ecng.Net.BBCodes.SyntaxTree
{
	public class SequenceNode
	{
		internal readonly List<SequenceNode> Nodes = [];

		internal virtual string ToHtml() => string.Concat(Nodes.Select(n => n.ToHtml()));
		public virtual string ToText() => string.Concat(Nodes.Select(n => n.ToText()));
	}
}
