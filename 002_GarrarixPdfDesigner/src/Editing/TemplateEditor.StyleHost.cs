using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor
{
	private sealed partial class StyleWriter
	{
		/// <summary>
		/// The host a new <c>class</c> is added to. An existing host keeps it; a document that has no
		/// style region gains an empty <c>style</c> element, positioned after any leading
		/// <c>styles</c>, <c>style</c>, <c>link</c> or <c>meta</c>.
		/// </summary>
		private Host Target()
		{
			if (hosts.Count > 0)
			{
				return hosts[^1];
			}

			var empty = AxtElement.Parse("<style></style>", Limits);
			// The anchor is the last head-type element, and it is used only if everything before
			// it is head-type too. For children meta, link, div, style, the anchor is style, but
			// div comes before it, so the new element goes before meta.
			var anchor = root.Elements().LastOrDefault(e => e.LocalName is "styles" or "style" or "link" or "meta");
			if (anchor is not null && root.Elements().TakeWhile(e => e != anchor).All(e => e.LocalName is "styles" or "style" or "link" or "meta"))
			{
				anchor.AddAfterSelf(empty);
			}
			else
			{
				var top = root.Elements().FirstOrDefault();
				if (top is not null) top.AddBeforeSelf(empty);
				else root.AppendChild(empty);
			}
			var host = new Host(empty, null, false, string.Empty);
			// Registering the new host means the next call reuses it instead of adding a second
			// style element.
			hosts.Add(host);
			return host;
		}
	}
	/// <summary>
	/// One region that holds CSS: the <c>style</c> element's text, or a CDATA node used as the whole
	/// stylesheet. The parsed sheet is cached and reparsed only when the text
	/// changes, so a document that inspects its class on every selection change does not reparse its styles.
	/// </summary>
	private sealed class Host
	{
		private AxtElement element;
		private AxtNode cdata;
		private bool isCData;
		private CssSheet sheet;
		public Host(AxtElement element, AxtNode cdata, bool isCData, string text) { this.element = element; this.cdata = cdata; this.isCData = isCData; Text = text; }
		public string Text { get; private set; }
		public bool Changed { get; private set; }
		public CssSheet Sheet => sheet ??= CssSheet.Parse(Text);
		/// <summary>Replaces the text and marks the host changed; the next read reparses what was set.</summary>
		public void Set(string value)
		{
			// Equal text returns early, so the host is not marked changed and the cached sheet is
			// kept.
			if (value == Text) return;
			Text = value;
			sheet = null;
			Changed = true;
		}
		/// <summary>
		/// Escapes what a CSS writer produced for this host's text region. A rule's selector and the
		/// values held in an <c>axt:*</c> declaration are document text, so a CDATA region breaks up
		/// <c>]]&gt;</c> with a space, the one sequence the writer does not and the one token CDATA
		/// cannot hold; a <c>style</c> element's text escapes <c>&amp;</c> and <c>&lt;</c>. <c>&gt;</c>
		/// stays literal in either. Without this, a selector written back into CDATA splits the region.
		/// </summary>
		public string Escape(string value) => isCData ? value.Replace("]]>", "]] >", StringComparison.Ordinal) : value.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal);
		/// <summary>
		/// The blocks a host's text is written in: each declaration on its own line, kept
		/// in whatever single style the document already uses, and the trailing line a document's own
		/// rule ends with.
		/// </summary>
		public CssLayout Layout(TemplateEditor editor)
		{
			var pad = IndentOf(element);
			// A tab-indented element always steps by one tab. Otherwise the step is taken from the
			// document.
			var step = pad.Length > 0 && pad[0] == '\t' ? "\t" : IndentStep(element);
			return new CssLayout(editor.NewlineOf(), pad + step, pad);
		}
		/// <summary>
		/// Writes <see cref="Text"/> back to the document, as CDATA where the region is CDATA and as
		/// element text otherwise. The text is parsed again before it is set:
		/// writing an escaped entity as element text would store the escape as written instead of the
		/// character it stands for, so a stylesheet that holds an entity must be set through parsed
		/// content. Empty element text is removed rather than left as an empty <c>style</c> element.
		/// </summary>
		public void Write()
		{
			AxtNode generated;
			if (isCData) generated = new AxtCData(Text);
			else
			{
				// Empty text leaves the element in place.
				if (Text.Length == 0) { cdata?.Remove(true); return; }
				var parsed = AxtElement.Parse("<style>" + Text + "</style>", Limits);
				generated = ((AxtContainer)parsed).Nodes[0];
				// The node is detached from its temporary parent before it is inserted into the
				// document.
				generated.Remove(true);
			}
			// Inserting before the old node and then removing it keeps the region's position among
			// its siblings.
			if (cdata is not null) { cdata.AddBeforeSelf(generated); cdata.Remove(true); }
			else element.AppendChild(generated);
		}
	}
}
