using System.Text;
using System.Text.Json;

namespace Garrarix.Pdf.Tools;

/// <summary>Diffs two inspect reports structurally (object keys and array positions), so the diff names what changed. <see cref="PositionFields"/> describe where an element sits, not what it is — identity is matched on everything else, so inserting a block shifts its followers' positions without showing as changed. A missing pairing falls back to textual comparison.</summary>
internal static class PdfReportDiff
{
	/// <summary>JSON fields that identify an element by its position rather than by its content.</summary>
	private static readonly HashSet<string> PositionFields =
		new(StringComparer.Ordinal) { "number", "label", "pageNumber", "index" };

	/// <summary>Edit limit passed to <see cref="MyersDiff"/> for each array.</summary>
	private const int MaxEdits = 2048;

	/// <summary>Returns one entry per changed location, in document order.</summary>
	public static IReadOnlyList<PdfReportChange> Compare(string oldJson, string newJson)
	{
		using JsonDocument oldDocument = JsonDocument.Parse(oldJson);
		using JsonDocument newDocument = JsonDocument.Parse(newJson);
		List<PdfReportChange> changes = new();
		// With an empty root path, top-level paths are bare names such as "pages", which the path
		// checks in KeyFields and Element rely on.
		Diff(oldDocument.RootElement, newDocument.RootElement, string.Empty, changes);
		return changes;
	}

	/// <param name="ignorePosition">the element's renumbering has already been named at its parent (an array matched by identity), so the key is not reported again.</param>
	private static void Diff(JsonElement old, JsonElement now, string path, List<PdfReportChange> changes, bool ignorePosition = false)
	{
		if (old.ValueKind == JsonValueKind.Object && now.ValueKind == JsonValueKind.Object)
		{
			Dictionary<string, JsonElement> properties = now.EnumerateObject()
				.ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
			HashSet<string> seen = new(StringComparer.Ordinal);
			foreach (JsonProperty property in old.EnumerateObject())
			{
				seen.Add(property.Name);
				if (ignorePosition && PositionFields.Contains(property.Name))
				{
					continue;
				}
				string child = Join(path, property.Name);
				if (properties.TryGetValue(property.Name, out JsonElement other))
				{
					Diff(property.Value, other, child, changes);
				}
				else
				{
					changes.Add(new PdfReportChange(child, property.Value.GetRawText(), null));
				}
			}

			foreach (JsonProperty property in now.EnumerateObject())
			{
				if (!seen.Contains(property.Name))
				{
					changes.Add(new PdfReportChange(Join(path, property.Name), null, property.Value.GetRawText()));
				}
			}
		}
		else if (old.ValueKind == JsonValueKind.Array && now.ValueKind == JsonValueKind.Array
			&& (IsStructured(old) || IsStructured(now)))
		{
			// Only arrays of objects or arrays are diffed element by element; arrays of scalars compare as a whole.
			DiffArray(new List<JsonElement>(old.EnumerateArray()), new List<JsonElement>(now.EnumerateArray()), path, changes);
		}
		else
		{
			string oldText = old.GetRawText();
			string newText = now.GetRawText();
			// Raw source text is compared, so 1.0 and 1 count as a change.
			if (oldText != newText)
			{
				changes.Add(new PdfReportChange(path, oldText, newText));
			}
		}
	}

	/// <summary>Whether an array's elements are objects or arrays — only those stand for entities that can be paired by identity.</summary>
	private static bool IsStructured(JsonElement array)
	{
		// Only the first element is checked, so an array whose first element is a scalar is
		// compared as text.
		return array.GetArrayLength() > 0
			&& array[0].ValueKind is JsonValueKind.Object or JsonValueKind.Array;
	}

	private static void DiffArray(List<JsonElement> old, List<JsonElement> now, string path, List<PdfReportChange> changes)
	{
		// This is the last path segment, e.g. "images" for "pages[number=3].images", so a key rule
		// can match nested arrays as well as top-level ones.
		string name = path[(path.LastIndexOf('.') + 1)..];
		string[]? keys = KeyFields(path, name);
		if (keys is not null)
		{
			DiffByKey(old, now, path, keys, changes);
			return;
		}

		Dictionary<string, int> tokens = new(StringComparer.Ordinal);
		int[] oldTokens = old.Select(e => Token(e, tokens)).ToArray();
		int[] newTokens = now.Select(e => Token(e, tokens)).ToArray();
		bool images = name == "images";
		// Unchanged pages between edits are compared one by one only where the numbering has not shifted.
		bool pages = path == "pages";
		int handled = 0;
		foreach (DiffHunk hunk in MyersDiff.Diff(oldTokens, newTokens, MaxEdits))
		{
			if (pages)
			{
				// Runs between hunks hold elements with equal tokens, and tokens leave out
				// position fields, so a page whose only edit is its number or label looks
				// unchanged to the diff. That run is compared here, but only when NewStart -
				// OldStart is zero: after one inserted page every later page differs in number and
				// reporting that would flood the output.
				CompareLabels(old, now, path, name, handled, hunk.OldStart, hunk.NewStart - hunk.OldStart, changes);
				// The next unchanged run starts after this hunk's deleted elements; for example,
				// OldStart 4 with DeleteCount 2 gives 6.
				handled = hunk.OldStart + hunk.DeleteCount;
			}

			List<(int Old, int New)> pairs = images ? PairImages(old, now, hunk) : PairInOrder(hunk);
			HashSet<int> pairedOld = new(), pairedNew = new();
			foreach ((int deleted, int inserted) in pairs)
			{
				pairedOld.Add(deleted);
				pairedNew.Add(inserted);
				// Position fields are skipped for images, which are paired by name and not by
				// position, and for any pair whose indices differ, since that renumbering is
				// expected.
				Diff(old[deleted], now[inserted], Element(path, name, now[inserted], inserted),
					changes, images || deleted != inserted);
			}

			for (int i = hunk.OldStart; i < hunk.OldStart + hunk.DeleteCount; i++)
			{
				if (!pairedOld.Contains(i))
				{
					changes.Add(new PdfReportChange(Element(path, name, old[i], i), old[i].GetRawText(), null));
				}
			}

			for (int i = hunk.NewStart; i < hunk.NewStart + hunk.InsertCount; i++)
			{
				if (!pairedNew.Contains(i))
				{
					changes.Add(new PdfReportChange(Element(path, name, now[i], i), null, now[i].GetRawText()));
				}
			}
		}

		if (pages)
		{
			// Covers the run after the last hunk, where the shift is the total count difference.
			CompareLabels(old, now, path, name, handled, old.Count, now.Count - old.Count, changes);
		}
	}

	/// <summary>Compares the pages in a range one by one while the numbering has not shifted — and nothing when it has.</summary>
	private static void CompareLabels(List<JsonElement> old, List<JsonElement> now, string path, string name,
		int start, int end, int shift, List<PdfReportChange> changes)
	{
		if (shift != 0)
		{
			return;
		}

		for (int i = start; i < end; i++)
		{
			Diff(old[i], now[i], Element(path, name, now[i], i), changes);
		}
	}

	/// <summary>Pairs a hunk's deleted and inserted elements by position.</summary>
	private static List<(int Old, int New)> PairInOrder(DiffHunk hunk)
	{
		List<(int, int)> pairs = new();
		// Any surplus deletes or inserts beyond the shorter side stay unpaired and are reported
		// whole as removed or added.
		int count = Math.Min(hunk.DeleteCount, hunk.InsertCount);
		for (int i = 0; i < count; i++)
		{
			pairs.Add((hunk.OldStart + i, hunk.NewStart + i));
		}

		return pairs;
	}

	/// <summary>
	/// Images pair by page and resource name rather than position (falling back to the resource name alone), in two
	/// passes with that priority — so a duplicate image removed on one page does not steal the pairing when the
	/// edited image elsewhere has the same name and a shifted page number.
	/// </summary>
	private static List<(int Old, int New)> PairImages(List<JsonElement> old, List<JsonElement> now, DiffHunk hunk)
	{
		List<(int Old, int New)> pairs = new();
		List<int> oldItems = Enumerable.Range(hunk.OldStart, hunk.DeleteCount).ToList();
		List<int> newItems = Enumerable.Range(hunk.NewStart, hunk.InsertCount).ToList();
		string[][] passes = [["pageNumber", "name"], ["name"]];
		foreach (string[] fields in passes)
		{
			Dictionary<string, Queue<int>> waiting = new(StringComparer.Ordinal);
			foreach (int i in newItems)
			{
				string key = Key(now[i], fields);
				if (!waiting.TryGetValue(key, out Queue<int>? queue))
				{
					waiting[key] = queue = new Queue<int>();
				}

				queue.Enqueue(i);
			}

			HashSet<int> taken = new();
			oldItems.RemoveAll(i =>
			{
				// The queues are first in, first out, so duplicates with one key pair in order of
				// appearance. The first pass uses page and name and the second uses name alone, so
				// an exact match always claims its partner before a name-only match can.
				if (waiting.TryGetValue(Key(old[i], fields), out Queue<int>? queue) && queue.TryDequeue(out int other))
				{
					pairs.Add((i, other));
					taken.Add(other);
					return true;
				}

				return false;
			});
			// New items paired in this pass must not be offered again to the name-only pass.
			newItems.RemoveAll(taken.Contains);
		}

		return pairs;
	}

	/// <summary>Matches objects by key value, so an inserted entry does not mark every entry after it as changed.</summary>
	private static void DiffByKey(List<JsonElement> old, List<JsonElement> now, string path, string[] keys, List<PdfReportChange> changes)
	{
		string name = path[(path.LastIndexOf('.') + 1)..];
		Dictionary<string, Queue<(JsonElement Element, int Index)>> bins = new(StringComparer.Ordinal);
		List<Queue<(JsonElement Element, int Index)>> order = new();
		for (int i = 0; i < now.Count; i++)
		{
			string key = Key(now[i], keys);
			if (!bins.TryGetValue(key, out Queue<(JsonElement Element, int Index)>? bin))
			{
				bins[key] = bin = new Queue<(JsonElement, int)>();
				order.Add(bin);
			}

			bin.Enqueue((now[i], i));
		}

		for (int i = 0; i < old.Count; i++)
		{
			// Items missing a key field get "?" for it, which raw JSON text never equals, so all
			// such items share one bin and pair in order.
			if (bins.TryGetValue(Key(old[i], keys), out Queue<(JsonElement Element, int Index)>? bin) && bin.Count > 0)
			{
				(JsonElement element, int index) = bin.Dequeue();
				Diff(old[i], element, Element(path, name, element, index), changes);
			}
			else
			{
				changes.Add(new PdfReportChange(Element(path, name, old[i], i), old[i].GetRawText(), null));
			}
		}

		// Unmatched new entries are listed grouped by key, in order of each key's first
		// appearance, which is not strictly index order.
		foreach (Queue<(JsonElement Element, int Index)> bin in order)
		{
			foreach ((JsonElement element, int index) in bin)
			{
				changes.Add(new PdfReportChange(Element(path, name, element, index), null, element.GetRawText()));
			}
		}
	}

	/// <summary>The identifying fields for an array of objects, when its elements are known to identify themselves.</summary>
	private static string[]? KeyFields(string path, string name)
	{
		return name switch
		{
			"fonts" when path == "fonts" => ["name", "type", "isEmbedded"],
			"separations" => ["name"],
			"languages" when path == "text.languages" => ["language"],
			"sections" when path == "text.sections" => ["title"],
			_ => null,
		};
	}

	private static string Key(JsonElement element, string[] fields)
	{
		StringBuilder key = new();
		foreach (string field in fields)
		{
			key.Append(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(field, out JsonElement value)
				? value.GetRawText()
				: "?").Append('\u001F');
		}

		return key.ToString();
	}

	/// <summary>Objects compare by content without their position fields.</summary>
	private static int Token(JsonElement element, Dictionary<string, int> tokens)
	{
		string key;
		if (element.ValueKind == JsonValueKind.Object)
		{
			// Position fields are left out (`Diff` leaves them out, for the same reason): a left-behind field token would
			// keep an edit's delete and insert apart (and a numbering shift shorter than the edit would vanish).
			StringBuilder builder = new();
			foreach (JsonProperty property in element.EnumerateObject())
			{
				if (!PositionFields.Contains(property.Name))
				{
					// Property order is part of the token, so the same fields written in a
					// different order do not match.
					builder.Append(property.Name).Append(':').Append(property.Value.GetRawText()).Append('\u001F');
				}
			}

			key = builder.ToString();
		}
		else
		{
			key = element.GetRawText();
		}

		if (!tokens.TryGetValue(key, out int token))
		{
			// Numbers are assigned in first-seen order and shared by both lists, so equal content
			// gets equal numbers.
			tokens[key] = token = tokens.Count;
		}

		return token;
	}

	/// <summary>How an item is named: the key fields that describe it, else its position, else its array index.</summary>
	private static string Element(string path, string name, JsonElement element, int index)
	{
		string? label = null;
		if (element.ValueKind == JsonValueKind.Object)
		{
			label = name switch
			{
				"pages" when path == "pages" => Field(element, "number", "number"),
				"pages" => Field(element, "pageNumber", "pageNumber"),
				"fonts" => Fields(element, ("name", "name"), ("type", "type")),
				"images" => element.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String
					? Fields(element, ("page", "pageNumber"), ("name", "name"))
					: Fields(element, ("page", "pageNumber"), ("index", "index")),
				"separations" => Field(element, "name", "name"),
				"languages" when path == "text.languages" => Field(element, "language", "language"),
				"sections" when path == "text.sections" => Field(element, "title", "title"),
				_ => null,
			};
		}

		return path + "[" + (label ?? index.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "]";
	}

	private static string? Field(JsonElement element, string label, string field)
	{
		return Fields(element, (label, field));
	}

	private static string? Fields(JsonElement element, params (string Label, string Field)[] fields)
	{
		List<string> parts = new();
		foreach ((string label, string field) in fields)
		{
			if (!element.TryGetProperty(field, out JsonElement value))
			{
				// A single missing field drops the whole label, and the element falls back to its
				// index.
				return null;
			}

			// String values are shown without quotes and all other values as raw JSON.
			parts.Add(label + "=" + (value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()));
		}

		return string.Join(',', parts);
	}

	private static string Join(string path, string name)
	{
		return path.Length == 0 ? name : path + "." + name;
	}
}
