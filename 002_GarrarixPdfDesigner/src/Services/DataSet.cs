using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Reads the records of a JSON or CSV data file.
/// </summary>
/// <remarks>
/// A CSV file is rewritten as the equivalent JSON array so the consumer sees one JSON source in both
/// cases. Empty CSV cells are omitted before a record is bound, so optional model fields remain
/// optional instead of becoming empty strings.
/// </remarks>
public sealed class DataSet
{
   /// <summary>
   /// Instances come only from Parse, so Records and Labels always have the same length and at
   /// least one entry.
   /// </summary>
   private DataSet (string name, IReadOnlyList<JsonElement> records, IReadOnlyList<string> labels, string text)
   {
      this.Name = name;
      this.Records = records;
      this.Labels = labels;
      this.Text = text;
   }

   /// <summary>
   /// Gets the file name as the author sees it.
   /// </summary>
   public string Name { get; }

   /// <summary>
   /// Gets the records in document order; a CSV row arrives here as an object whose members are the
   /// header names.
   /// </summary>
   public IReadOnlyList<JsonElement> Records { get; }

   /// <summary>
   /// Gets a short label per record for the lists of the UI.
   /// </summary>
   public IReadOnlyList<string> Labels { get; }

   /// <summary>
   /// Gets the JSON text of the data: a JSON document left as it is, a CSV file rewritten as an
   /// array of objects.
   /// </summary>
   public string Text { get; }

   /// <summary>
   /// Parses a JSON document or a CSV file into records.
   /// </summary>
   ///
   /// <param name="name">
   /// The file name; the extension decides the parser.
   /// </param>
   ///
   /// <param name="content">
   /// The raw bytes on disk.
   /// </param>
   ///
   /// <returns>
   /// The parsed data set.
   /// </returns>
   ///
   /// <exception cref="FormatException">
   /// The content is not valid JSON, or the file holds no record.
   /// </exception>
   public static DataSet Parse (string name, byte[] content)
   {
      ArgumentNullException.ThrowIfNull (name);
      ArgumentNullException.ThrowIfNull (content);

      var text = TemplatePreview.Decode (content);

      // The extension test ignores case. Every other name, with or without an extension, goes to
      // the JSON parser.
      var records = name.EndsWith (".csv", StringComparison.OrdinalIgnoreCase)
         ? ParseCsv (text)
         : ParseJson (text);

      // This is reached by an empty CSV, a CSV holding only a header or blank lines, and an empty
      // JSON array.
      if (records.Count == 0)
      {
         throw new FormatException (name + " holds no record.");
      }

      var labels = new string[records.Count];

      for (var index = 0; index < records.Count; index++)
      {
         labels[index] = Label (records[index], index);
      }

      // JSON text is kept verbatim, including any comments and trailing commas the parser
      // accepted. Only CSV text is replaced by its JSON form.
      var normalized = name.EndsWith (".csv", StringComparison.OrdinalIgnoreCase)
         ? ToJson (records)
         : text;

      return new (name, records, labels, normalized);
   }

   /// <summary>
   /// Wraps a record so the template addresses it under its model identifier.
   /// </summary>
   ///
   /// <param name="record">
   /// The raw record as <see cref="Parse"/> delivered it.
   /// </param>
   ///
   /// <param name="templateSource">
   /// The template text (<c>extends</c> is followed through <paramref name="companions"/>).
   /// </param>
   ///
   /// <param name="companions">
   /// The open templates by attribute value, if the parent is among them.
   /// </param>
   ///
   /// <returns>
   /// The record unchanged, or an object holding one member named after the template's model
   /// attribute when the record does not provide it itself.
   /// </returns>
   public static JsonElement Bind (JsonElement record, string templateSource, IReadOnlyDictionary<string, string>? companions = null)
   {
      ArgumentNullException.ThrowIfNull (templateSource);

      var model = ModelRoot (templateSource, companions);

      // A record that already holds the model member is returned as it is, so binding twice wraps
      // only once. With model "invoice", {"number":1} becomes {"invoice":{"number":1}}.
      if (model is null || record.ValueKind != JsonValueKind.Object || record.TryGetProperty (model, out _))
      {
         return record;
      }

      var buffer = new ArrayBufferWriter<byte> ();

      using (var writer = new Utf8JsonWriter (buffer))
      {
         writer.WriteStartObject ();
         writer.WritePropertyName (model);
         record.WriteTo (writer);
         writer.WriteEndObject ();
      }

      // Clone detaches the element from the document, which is disposed on return.
      using var document = JsonDocument.Parse (buffer.WrittenMemory);

      return document.RootElement.Clone ();
   }

   /// <summary>
   /// Reads the template's model attribute, following <c>extends</c> through
   /// <paramref name="companions"/>.
   /// </summary>
   ///
   /// <param name="templateSource">
   /// The template text.
   /// </param>
   ///
   /// <param name="companions">
   /// The open templates by attribute value, if the parent is among them.
   /// </param>
   ///
   /// <returns>
   /// The model member name, or null when the template names none anywhere the reader can see.
   /// </returns>
   public static string? ModelRoot (string templateSource, IReadOnlyDictionary<string, string>? companions = null)
   {
      ArgumentNullException.ThrowIfNull (templateSource);

      var source = templateSource;

      // The limit of 8 bounds the extends chain, so a cycle such as A extends B extends A ends
      // with null instead of looping.
      for (var depth = 0; depth < 8; depth++)
      {
         AxtElement? root;

         try
         {
            root = AxtDocument.Parse (source.TrimStart ('\uFEFF')).Root;
         }
         catch (FormatException)
         {
            return null;
         }

         var model = root?.GetAttribute ("model");

         if (model is { Length: > 0 })
         {
            // The first letter is lowered so "Invoice" matches the member "invoice". An empty
            // model attribute falls through to extends.
            return char.ToLowerInvariant (model[0]) + model[1..];
         }

         var parent = root?.GetAttribute ("extends");

         // A parent missing from companions ends the search, even if that parent would name a
         // model.
         if (parent is null || companions is null || !companions.TryGetValue (parent, out var ancestor))
         {
            return null;
         }

         source = ancestor;
      }

      return null;
   }

   private static string ToJson (List<JsonElement> records)
   {
      var buffer = new ArrayBufferWriter<byte> ();

      using (var writer = new Utf8JsonWriter (buffer, DataJson.WriteOptions))
      {
         writer.WriteStartArray ();

         foreach (var record in records)
         {
            record.WriteTo (writer);
         }

         writer.WriteEndArray ();
      }

      return DataJson.Normalize (Encoding.UTF8.GetString (buffer.WrittenSpan));
   }

   private static List<JsonElement> ParseJson (string text)
   {
      try
      {
         using var document = JsonDocument.Parse (
            text,
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

         // Each record is cloned so that it outlives the disposed document. A scalar root such as
         // 42 also becomes a single record.
         var root = document.RootElement;

         //
         // A record file whose root is not an array is one record, not a list of its members.
         //
         return root.ValueKind switch
         {
            JsonValueKind.Array => [.. root.EnumerateArray ().Select (e => e.Clone ())],
            _ => [root.Clone ()]
         };
      }
      catch (JsonException error)
      {
         throw new FormatException ("The file is not valid JSON: " + error.Message, error);
      }
   }

   //
   // RFC 4180 shape: quoted fields, doubled quotes, CRLF or LF line ends. The consumer never sees
   // CSV; it receives the equivalent JSON array.
   //
   private static List<JsonElement> ParseCsv (string text)
   {
      var rows = ReadCsv (text);

      if (rows.Count == 0)
      {
         return [];
      }

      var header = rows[0];
      var records = new List<JsonElement> (rows.Count - 1);

      foreach (var row in rows.Skip (1))
      {
         // A row holding one empty cell is a blank line, such as one between records, and yields
         // no record.
         if (row.Count == 1 && row[0].Length == 0)
         {
            continue;
         }

         var buffer = new ArrayBufferWriter<byte> ();

         using (var writer = new Utf8JsonWriter (buffer))
         {
            writer.WriteStartObject ();

            for (var column = 0; column < header.Count; column++)
            {
               // Short rows are padded with empty cells, which are then omitted. Cells beyond the
               // header are dropped.
               var cell = column < row.Count ? row[column] : string.Empty;

               if (cell.Length == 0)
               {
                  //
                  // A blank cell is optional source data, not an explicit value.
                  //
                  continue;
               }

               // An empty header cell is named by its 1-based position, so the third column
               // becomes "column3".
               writer.WritePropertyName (header[column].Length != 0 ? header[column] : $"column{column + 1}");

               if (IsNumber (cell, out var number))
               {
                  writer.WriteNumberValue (number);
               }
               else
               {
                  writer.WriteStringValue (cell);
               }
            }

            writer.WriteEndObject ();
         }

         using var document = JsonDocument.Parse (buffer.WrittenMemory);

         records.Add (document.RootElement.Clone ());
      }

      return records;
   }

   internal static List<List<string>> ReadCsv (string text)
   {
      ArgumentNullException.ThrowIfNull (text);

      char separator = ',';
      // The separator is chosen from the first line only. A candidate wins only with strictly more
      // occurrences, so "a;b,c" stays comma-separated and "a;b;c" uses semicolons.
      var commas = text.AsSpan (0, text.IndexOf ('\n') is >= 0 and var end ? end : text.Length).Count (',');

      //
      // A semicolon or tab file is read with its own separator instead of being rejected.
      //
      foreach (var candidate in ";\t")
      {
         var count = text.AsSpan (0, text.IndexOf ('\n') is >= 0 and var limit ? limit : text.Length).Count (candidate);

         if (count > commas)
         {
            separator = candidate;
            commas = count;
         }
      }

      var rows = new List<List<string>> ();
      var row = new List<string> ();
      var cell = new StringBuilder ();
      var quoted = false;

      for (var i = 0; i < text.Length; i++)
      {
         var c = text[i];

         if (quoted)
         {
            if (c == '"')
            {
               // Inside quotes, a doubled quote is a literal quote and a single quote ends
               // quoting. Line ends and separators inside quotes stay in the cell.
               if (i + 1 < text.Length && text[i + 1] == '"')
               {
                  cell.Append ('"');
                  i++;
               }
               else
               {
                  quoted = false;
               }
            }
            else
            {
               cell.Append (c);
            }

            continue;
         }

         //
         // A quote only opens a quoted field at its beginning; inside an unquoted field it is data.
         //
         if (c == '"' && cell.Length == 0)
         {
            quoted = true;
            continue;
         }

         if (c == separator)
         {
            row.Add (cell.ToString ());
            cell.Clear ();
            continue;
         }

         if (c == '\n' || c == '\r')
         {
            //
            // A lone CR is a line end as well; skipping it silently would merge the two records.
            //
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
               i++;
            }

            row.Add (cell.ToString ());
            cell.Clear ();

            rows.Add (row);
            row = [];

            continue;
         }

         cell.Append (c);
      }

      // A last line without a line end is still kept. A text that ends with a line end adds no
      // extra empty row.
      if (cell.Length > 0 || row.Count > 0)
      {
         row.Add (cell.ToString ());
         rows.Add (row);
      }

      return rows;
   }

   /// <summary>
   /// "42" and "-1.5" become numbers. "007", "1.50" and "+3" stay strings because they do not write
   /// back identically. Exponents and group separators are never accepted.
   /// </summary>
   private static bool IsNumber (string value, out double number)
   {
      //
      // A value that changes when written back out is text: leading zeros and trailing decimals stay
      // as the author wrote them.
      //
      return double.TryParse (value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number)
         && double.IsFinite (number)
         && number.ToString (CultureInfo.InvariantCulture) == value;
   }

   private static string Label (JsonElement record, int index)
   {
      var ordinal = (index + 1).ToString (CultureInfo.InvariantCulture);

      if (record.ValueKind == JsonValueKind.Object)
      {
         // Keys are tried in this order across all members, so a "title" wins over an earlier
         // "id". Matching ignores case. Objects, arrays and null do not qualify, and the search
         // moves to the next key.
         foreach (var key in new[] { "name", "title", "number", "id", "subject" })
         {
            foreach (var property in record.EnumerateObject ())
            {
               if (string.Equals (property.Name, key, StringComparison.OrdinalIgnoreCase)
                  && property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
               {
                  var value = property.Value.ToString ();

                  // Values over 40 characters are cut to 40 plus an ellipsis. A third record named
                  // "Invoice" is labelled "3: Invoice".
                  return ordinal + ": " + (value.Length > 40 ? string.Concat (value.AsSpan (0, 40), "…") : value);
               }
            }
         }
      }

      // Non-object records and records without a qualifying member get a 1-based "Record n".
      return "Record " + ordinal;
   }
}
