using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Review;

/// <summary>
/// Reads the <c>&lt;appearance&gt;</c> element of an XFDF annotation.
/// </summary>
/// <remarks>XFDF has no representation of appearance streams, so the sidecar carries the whole <c>AP</c> dictionary
/// as a small structured XML document. It is read as data, and the element is bounded before anything is
/// parsed.</remarks>
internal static class XfdfAppearance
{
  /// <summary>Upper bound on the decoded XML.</summary>
  internal const int MaxXmlBytes = 8 * 1024 * 1024;
  /// <summary>Upper bound on the number of elements, so a hostile element cannot allocate without limit.</summary>
  internal const int MaxElements = 20_000;
  /// <summary>Upper bound on the nesting of dictionaries and arrays.</summary>
  internal const int MaxDepth = 32;
  /// <summary>Upper bound on the decoded stream and string data.</summary>
  internal const int MaxDataBytes = 4 * 1024 * 1024;

  private static readonly PdfName N = PdfName.Of("N");
  private static readonly PdfName BBox = PdfName.Of("BBox");
  private static readonly PdfName Length = PdfName.Of("Length");
  private static readonly PdfName DecodeParms = PdfName.Of("DecodeParms");

  /// <summary>
  /// Reads the element. <paramref name="add"/> registers a value, so a stream under <c>AP</c> becomes an indirect
  /// object of the reviewed document.
  /// </summary>
  public static PdfDictionary? Read(string base64, System.Func<PdfObject, PdfReference> add, out string? problem)
  {
    var appearance = Read(base64, out problem);
    // Promotion runs only after Read has accepted the whole element, so a rejected appearance
    // registers nothing.
    return appearance is null ? null : (PdfDictionary)Promote(appearance, add);
  }

  private static PdfObject Promote(PdfObject value, System.Func<PdfObject, PdfReference> add)
  {
    switch (value)
    {
      // A stream's own entries are promoted before the stream is registered, so a stream nested in
      // its resources is already a reference when its parent is added. Only streams become
      // indirect; dictionaries and arrays stay direct and are updated in place.
      case PdfStream stream:
        PromoteEntries(stream.Dictionary, add);
        return add(stream);
      case PdfDictionary dictionary:
        PromoteEntries(dictionary, add);
        return dictionary;
      case PdfArray array:
        for (var index = 0; index < array.Count; index++) array[index] = Promote(array[index], add);
        return array;
      default:
        return value;
    }
  }

  private static void PromoteEntries(PdfDictionary dictionary, System.Func<PdfObject, PdfReference> add)
  {
    // The keys are copied because assigning entries while enumerating the live key collection
    // would invalidate the enumerator.
    foreach (var key in dictionary.Keys.ToList()) dictionary[key] = Promote(dictionary[key], add);
  }

  /// <summary>
  /// Reads the element: a dictionary whose <c>N</c> entry is a form with a <c>BBox</c>, or a dictionary of such
  /// forms.
  /// </summary>
  public static PdfDictionary? Read(string base64, out string? problem)
  {
    problem = null;
    var compact = new string(base64.Where(character => !char.IsWhiteSpace(character)).ToArray());
    // The decoded size is estimated before decoding, so an oversized element is refused without
    // allocating it. Every 4 Base64 characters give at most 3 bytes, so 11,184,812 characters
    // estimate 8,388,609 bytes and are refused. Whitespace is removed first so line breaks do not
    // inflate the count.
    if ((compact.Length / 4) * 3 > MaxXmlBytes)
    {
      problem = $"the appearance is larger than {MaxXmlBytes} bytes.";
      return null;
    }
    byte[] bytes;
    try { bytes = Convert.FromBase64String(compact); }
    catch (FormatException) { problem = "the appearance is not valid Base64."; return null; }

    try
    {
      // With DTDs prohibited a DOCTYPE makes the reader throw, and without a resolver nothing
      // outside the bytes is fetched.
      var settings = new System.Xml.XmlReaderSettings
      {
        DtdProcessing = System.Xml.DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true,
        IgnoreProcessingInstructions = true,
      };
      using var reader = System.Xml.XmlReader.Create(new System.IO.MemoryStream(bytes), settings);
      // The reader is moved past any declaration to the root element, which ReadValue requires.
      reader.MoveToContent();
      var state = new State();
      if (ReadValue(reader, state) is not PdfDictionary appearance
          || appearance.Get(N) is not { } normal || !IsNormal(normal))
      {
        problem = "the appearance has no normal appearance (/N) that is a form with a /BBox.";
        return null;
      }
      return appearance;
    }
    catch (Exception ex) when (MalformedXml.Is(ex))
    {
      problem = "the appearance cannot be read: " + ex.Message;
      return null;
    }
  }

  /// <summary>
  /// A name element holds the name as it is in the file. A character outside Latin-1 is reported rather than
  /// mangled into another name.
  /// </summary>
  private static PdfName Name(string text)
  {
    // A name outside Latin-1 throws an XmlException, which Read reports as a problem.
    foreach (var character in text)
      if (character > 0xFF)
        throw new System.Xml.XmlException($"The name '{text}' has characters outside Latin-1.");
    return PdfName.Of(text);
  }

  private static bool IsNormal(PdfObject normal) =>
    normal switch
    {
      PdfStream stream => IsForm(stream),
      PdfDictionary states => states.Count > 0
        && states.All(entry => entry.Value is PdfStream stream && IsForm(stream)),
      _ => false,
    };

  private static bool IsForm(PdfStream stream) =>
    stream.Dictionary.Get(BBox) is PdfArray { Count: 4 } bounds
    && bounds.All(item => item is PdfInteger or PdfReal);

  /// <summary>Reads the element the reader stands on as a <see cref="PdfObject"/>.</summary>
  private static PdfObject ReadValue(System.Xml.XmlReader reader, State state)
  {
    if (reader.NodeType != System.Xml.XmlNodeType.Element)
      throw new System.Xml.XmlException($"Expected an element, found {reader.NodeType}.");
    if (++state.Elements > MaxElements)
      throw new System.Xml.XmlException($"The appearance has more than {MaxElements} elements.");
    // The root element has depth 0, so elements at depths 0 to 31 are accepted.
    if (reader.Depth >= MaxDepth)
      throw new System.Xml.XmlException($"The appearance nests elements deeper than {MaxDepth} levels.");

    var element = reader.LocalName;
    // VAL is read before the switch because Skip moves the reader off the element, after which its
    // attributes are gone.
    var value = reader.GetAttribute("VAL");
    switch (element)
    {
      case "DICT":
        return ReadDictionary(reader, state, stream: false);
      case "STREAM":
        return ReadDictionary(reader, state, stream: true);
      case "ARRAY":
        var array = new PdfArray();
        ForEachChild(reader, () => array.Add(ReadValue(reader, state)));
        return array;
      case "NAME":
        Skip(reader);
        if (value is not { Length: > 0 }) throw new System.Xml.XmlException("A NAME has no VAL.");
        return Name(value);
      case "INT":
        Skip(reader);
        // A value outside the range of long fails to parse and is refused like any other bad INT.
        if (!long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number))
          throw new System.Xml.XmlException($"\"{value}\" is not an INT.");
        return new PdfInteger(number);
      case "FIXED":
        Skip(reader);
        // NaN and infinities parse but are refused, so they never reach the document.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var real) || !double.IsFinite(real))
          throw new System.Xml.XmlException($"\"{value}\" is not a FIXED number.");
        return new PdfReal(real);
      case "BOOL":
        Skip(reader);
        // A BOOL's VAL is matched without regard to case; a missing VAL is refused.
        return value?.ToUpperInvariant() switch
        {
          "TRUE" => PdfBoolean.True,
          "FALSE" => PdfBoolean.False,
          _ => throw new System.Xml.XmlException($"\"{value}\" is not a BOOL."),
        };
      case "NULL":
        Skip(reader);
        return PdfNull.Instance;
      case "STRING":
        return ReadString(reader, value, state);
      default:
        throw new System.Xml.XmlException($"<{element}> is not an element of an appearance.");
    }
  }

  private static PdfObject ReadDictionary(System.Xml.XmlReader reader, State state, bool stream)
  {
    var dictionary = new PdfDictionary();
    byte[]? data = null;
    // A stream's data is raw unless its MODE says otherwise, and only a filtered stream keeps its own Filter: a raw
    // stream must not carry the Filter and DecodeParms it was written with.
    var raw = true;
    ForEachChild(reader, () =>
    {
      if (stream && reader.LocalName == "DATA")
      {
        // A second DATA is refused rather than replacing the first.
        if (data != null) throw new System.Xml.XmlException("A STREAM has more than one DATA.");
        // Any MODE other than FILTERED, including none, means raw data.
        raw = !string.Equals(reader.GetAttribute("MODE"), "FILTERED", StringComparison.OrdinalIgnoreCase);
        data = ReadData(reader, state);
      }
      else if (reader.GetAttribute("KEY") is not { Length: > 0 } key)
        throw new System.Xml.XmlException($"<{reader.LocalName}> inside a {(stream ? "STREAM" : "DICT")} has no KEY.");
      else
        dictionary[Name(key)] = ReadValue(reader, state);
    });
    if (!stream) return dictionary;

    // Length is always dropped: the data read here decides the stream's size, whatever the XML
    // claimed.
    dictionary.Remove(Length);
    if (raw) { dictionary.Remove(PdfName.Filter); dictionary.Remove(DecodeParms); }
    // A STREAM without DATA gets empty data.
    return new PdfStream(dictionary, data ?? []);
  }

  private static byte[] ReadData(System.Xml.XmlReader reader, State state)
  {
    var encoding = (reader.GetAttribute("ENCODING") ?? "HEX").ToUpperInvariant();
    var content = Content(reader);
    // ASCII data keeps its whitespace because every character is a byte; the other encodings
    // ignore it.
    var body = encoding == "ASCII" ? content : new string(content.Where(character => !char.IsWhiteSpace(character)).ToArray());
    byte[] bytes;
    try
    {
      bytes = encoding switch
      {
        "HEX" => Convert.FromHexString(body.Length % 2 == 0 ? body : body + "0"),
        "BASE64" => Convert.FromBase64String(body),
        "ASCII" => System.Text.Encoding.Latin1.GetBytes(body),
        _ => throw new System.Xml.XmlException($"The DATA encoding \"{encoding}\" is not supported."),
      };
    }
    catch (FormatException) { throw new System.Xml.XmlException($"The DATA is not valid {encoding}."); }

    // The total covers every DATA and STRING of the element together, not each one; the counter is
    // a long so the sum cannot overflow.
    state.DataBytes += bytes.Length;
    if (state.DataBytes > MaxDataBytes)
      throw new System.Xml.XmlException($"The appearance has more than {MaxDataBytes} bytes of stream data.");
    return bytes;
  }

  private static PdfString ReadString(System.Xml.XmlReader reader, string? value, State state)
  {
    var encoding = reader.GetAttribute("ENCODING")?.ToUpperInvariant();
    string text;
    // A VAL attribute wins over the element's text, which is then skipped.
    if (value != null) { text = value; Skip(reader); }
    else text = Content(reader);
    // A string counts towards the data limit like a stream's data.
    state.DataBytes += text.Length;
    if (state.DataBytes > MaxDataBytes)
      throw new System.Xml.XmlException($"The appearance has more than {MaxDataBytes} bytes of stream data.");
    if (encoding == "HEX")
    {
      try
      {
        var hex = new string(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
        return new PdfString(Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0"), true);
      }
      catch (FormatException) { throw new System.Xml.XmlException("A STRING is not valid hexadecimal."); }
    }
    return new PdfString(text);
  }

  /// <summary>An element's text content. The reader is past the element afterwards.</summary>
  private static string Content(System.Xml.XmlReader reader)
  {
    if (reader.IsEmptyElement) { reader.Read(); return string.Empty; }
    // This throws an XmlException if the element has child elements, and leaves the reader after
    // the end tag.
    return reader.ReadElementContentAsString();
  }

  /// <summary>Visits the element children of the current element, and leaves the reader after its end tag.</summary>
  private static void ForEachChild(System.Xml.XmlReader reader, Action read)
  {
    if (reader.IsEmptyElement) { reader.Read(); return; }
    reader.Read();
    while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
    {
      // Each read() must move the reader past the child it stands on; otherwise this loop would
      // not advance.
      if (reader.NodeType == System.Xml.XmlNodeType.Element) read();
      else if (!reader.Read())
        throw new System.Xml.XmlException("The appearance ends inside an element.");
    }
    reader.Read();
  }

  private static void Skip(System.Xml.XmlReader reader)
  {
    if (reader.NodeType == System.Xml.XmlNodeType.Element) reader.Skip();
  }

  /// <summary>
  /// The counts cover the whole element across all recursion, not each container.
  /// </summary>
  private sealed class State
  {
    public int Elements { get; set; }
    public long DataBytes { get; set; }
  }

  /// <summary>
  /// Writes an appearance dictionary as the <c>&lt;appearance&gt;</c> element. Streams are written as the bytes
  /// their dictionary decodes to, except a JPEG image, which keeps its <c>DCTDecode</c> filter, so every stream is
  /// one the reader reads back.
  /// </summary>
  public static string? Write(PdfDictionary appearance, out string? problem)
  {
    System.ArgumentNullException.ThrowIfNull(appearance);
    problem = null;
    using var output = new System.IO.MemoryStream();
    try
    {
      var settings = new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), OmitXmlDeclaration = true };
      // The using block disposes the writer before output.Length is read, which flushes its
      // buffered text; reading the length inside the block would see a cut-short document.
      using (var xml = System.Xml.XmlWriter.Create(output, settings))
        WriteValue(xml, "AP", appearance, new WriteState(), depth: 0);
    }
    catch (System.IO.InvalidDataException ex) { problem = ex.Message; return null; }
    if (output.Length > MaxXmlBytes) { problem = $"the appearance is larger than {MaxXmlBytes} bytes."; return null; }
    // GetBuffer avoids a copy; its array can be longer than the data, hence the explicit length.
    var encoded = Convert.ToBase64String(output.GetBuffer(), 0, (int)output.Length);
    // The result is read back, so an appearance that cannot be reloaded is not written.
    return Read(encoded, out problem) is null ? null : encoded;
  }

  private sealed class WriteState
  {
    public int Elements { get; set; }
    public long DataBytes { get; set; }
    public HashSet<PdfObjectId> Path { get; } = [];
  }

  private static void WriteValue(System.Xml.XmlWriter xml, string? key, PdfObject value, WriteState state, int depth)
  {
    // A reference neither counts as an element nor adds depth, so references that resolve to each
    // other would loop without limit; the path set is what stops them.
    if (value is PdfReference reference)
    {
      // A reference is written as the value it resolves to; one that refers back to an object on the path is a cycle.
      if (!state.Path.Add(reference.Id)) throw new System.IO.InvalidDataException("the appearance refers to itself.");
      WriteValue(xml, key, reference.Resolve(), state, depth);
      // The id leaves the path on the way back, so an object reached twice through siblings is
      // written twice rather than refused as a cycle.
      state.Path.Remove(reference.Id);
      return;
    }
    if (++state.Elements > MaxElements)
      throw new System.IO.InvalidDataException($"the appearance has more than {MaxElements} objects.");
    if (depth >= MaxDepth)
      throw new System.IO.InvalidDataException($"the appearance nests objects deeper than {MaxDepth} levels.");

    switch (value)
    {
      case PdfStream stream:
        WriteStream(xml, key, stream, state, depth);
        break;
      case PdfDictionary dictionary:
        Start(xml, "DICT", key);
        foreach (var (name, entry) in dictionary) WriteValue(xml, name.ToString(), entry, state, depth + 1);
        xml.WriteEndElement();
        break;
      case PdfArray array:
        Start(xml, "ARRAY", key);
        foreach (var item in array) WriteValue(xml, null, item, state, depth + 1);
        xml.WriteEndElement();
        break;
      case PdfName name: Scalar(xml, "NAME", key, XmlName(name.ToString())); break;
      case PdfInteger integer: Scalar(xml, "INT", key, integer.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
      // "R" writes a double that parses back to the same value. NaN and infinities are written but
      // refused by the final read, so Write then returns null.
      case PdfReal real: Scalar(xml, "FIXED", key, real.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); break;
      case PdfBoolean boolean: Scalar(xml, "BOOL", key, boolean.Value ? "TRUE" : "FALSE"); break;
      case PdfString text:
        var wide = text.Bytes;
        // A string is written as hexadecimal, two characters a byte, and even when empty.
        state.DataBytes += wide.Length * 2L;
        CheckData(state);
        Start(xml, "STRING", key);
        xml.WriteAttributeString("ENCODING", "HEX");
        xml.WriteString(Convert.ToHexString(wide));
        xml.WriteEndElement();
        break;
      default:
        // Any other object is written as NULL with no VAL.
        Scalar(xml, "NULL", key, null);
        break;
    }
  }

  private static void WriteStream(System.Xml.XmlWriter xml, string? key, PdfStream stream, WriteState state, int depth)
  {
    byte[] data;
    List<string> filters;
    bool filtered;
    try
    {
      data = ReadAtMost(stream, MaxDataBytes - state.DataBytes);
    }
    catch (Exception ex) when (ex is Parsing.PdfParseException or System.IO.IOException
      or System.NotSupportedException or Security.PdfEncryptionException or System.InvalidOperationException)
    {
      // Decoding errors become InvalidDataException, the only exception Write turns into a problem
      // message.
      throw new System.IO.InvalidDataException("a stream of the appearance cannot be decoded: " + ex.Message, ex);
    }
    filters = Filters(stream.Dictionary);
    // An image is already encoded, and writing its decoded samples would make a large picture huge. JPEG is carried
    // as it is, with its Filter; anything else is written decoded.
    filtered = filters.Count > 0 && filters[^1] is "DCTDecode" or "DCT";

    state.DataBytes += data.Length;
    CheckData(state);
    Start(xml, "STREAM", key);
    // Length, Filter and DecodeParms are left out here; the Filter is written again only for a
    // JPEG.
    foreach (var (name, entry) in stream.Dictionary)
      if (!name.Equals(Length) && !name.Equals(PdfName.Filter) && !name.Equals(DecodeParms))
        WriteValue(xml, name.ToString(), entry, state, depth + 1);
    if (filtered)
    {
      Scalar(xml, "NAME", PdfName.Filter.ToString(), "DCTDecode");
      // Parameters are kept only when DecodeParms matches the filters: a single dictionary with
      // one filter, or an array as long as the filter list, whose last item is taken.
      if (LastParameters(stream.Dictionary, filters.Count) is { } parameters)
        WriteValue(xml, DecodeParms.ToString(), parameters, state, depth + 1);
    }
    xml.WriteStartElement("DATA");
    // MODE tells the reader whether to keep the Filter; on RAW it drops Filter and DecodeParms.
    xml.WriteAttributeString("MODE", filtered ? "FILTERED" : "RAW");
    xml.WriteAttributeString("ENCODING", "BASE64");
    xml.WriteString(Convert.ToBase64String(data));
    xml.WriteEndElement();
    xml.WriteEndElement();
  }

  /// <summary>
  /// Reads a stream's bytes, but stops once the rest of the element could not fit: the limit exists to bound
  /// decompression, and a document whose streams inflate to gigabytes must not be decoded in full to say so.
  /// </summary>
  /// <remarks>More than the remainder is returned — one byte more is enough — so the total check still sees that the
  /// element is over.</remarks>
  private static byte[] ReadAtMost(PdfStream stream, long limit)
  {
    using var source = stream.OpenDecoded();
    using var output = new MemoryStream();
    // 81,920 bytes stays under the 85,000-byte large-object threshold.
    var buffer = new byte[81920];
    // One byte past the limit is requested so the caller's total check fails when the stream is
    // longer: with 100 bytes left, at most 101 are read. A negative remainder still reads one
    // byte.
    var remaining = Math.Max(0L, limit) + 1;
    while (remaining > 0)
    {
      var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
      if (read <= 0) break;
      output.Write(buffer, 0, read);
      remaining -= read;
    }
    return output.ToArray();
  }

  private static List<string> Filters(PdfDictionary dictionary)
  {
    // A single name, or an array whose items are resolved and whose items that are not names are
    // dropped; any other value gives no filters.
    return dictionary.Get(PdfName.Filter) switch
    {
      PdfName single => [single.ToString()],
      PdfArray array => array.Select(item => item.Resolve()).OfType<PdfName>().Select(name => name.ToString()).ToList(),
      _ => [],
    };
  }

  /// <summary>The parameters of the last filter, so a filter that means nothing without them keeps them.</summary>
  private static PdfDictionary? LastParameters(PdfDictionary dictionary, int filters)
  {
    return dictionary.Get(DecodeParms) switch
    {
      PdfDictionary single => filters == 1 ? single : null,
      PdfArray { Count: var count } array when count == filters => array.Get(filters - 1) as PdfDictionary,
      _ => null,
    };
  }

  private static void CheckData(WriteState state)
  {
    if (state.DataBytes > MaxDataBytes)
      throw new System.IO.InvalidDataException($"the appearance has more than {MaxDataBytes} bytes of stream data.");
  }

  private static void Start(System.Xml.XmlWriter xml, string element, string? key)
  {
    xml.WriteStartElement(element);
    if (key != null) xml.WriteAttributeString("KEY", XmlName(key));
  }

  /// <summary>
  /// XML prohibits the control characters and unpaired surrogates, so a name that cannot be written as it stands is
  /// refused rather than emitted wrongly.
  /// </summary>
  private static string XmlName(string name)
  {
    for (var index = 0; index < name.Length; index++)
    {
      var character = name[index];
      // IsXmlSurrogatePair takes the low character first: a high surrogate followed by its low
      // surrogate is accepted as a pair and both are skipped.
      if (index + 1 < name.Length && System.Xml.XmlConvert.IsXmlSurrogatePair(name[index + 1], character)) index++;
      else if (!System.Xml.XmlConvert.IsXmlChar(character))
        throw new System.IO.InvalidDataException($"the appearance has a name with the character U+{(int)character:X4}, which XML cannot hold.");
    }
    return name;
  }

  private static void Scalar(System.Xml.XmlWriter xml, string element, string? key, string? value)
  {
    Start(xml, element, key);
    if (value != null) xml.WriteAttributeString("VAL", value);
    xml.WriteEndElement();
  }
}
