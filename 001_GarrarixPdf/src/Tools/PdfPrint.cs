using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Text;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// The answer to a print job: the fields the printer returns in its response
/// group and whether the operation succeeded.
/// </summary>
/// <remarks>
/// The numeric status is kept beside the name the printer sent, because a
/// pipeline usually wants to decide "retry" or "give up" from the number while
/// a person wants the name.
/// </remarks>
public sealed record PdfPrintResult(
    int StatusCode,
    string Status,
    int? JobId,
    string? JobUri,
    string? Message)
{
	/// <summary>
	/// <c>true</c> for the successful codes, <c>0x0000</c> to <c>0x00FF</c>.
	/// </summary>
	public bool Succeeded => StatusCode < 0x0100;
}

/// <summary>
/// Sends a PDF to an IPP printer and reports what the printer did with it,
/// without any printer driver and without any dependency.
/// </summary>
/// <remarks>
/// An IPP print request is one HTTP <c>POST</c> to the printer's address
/// with content type <c>application/ipp</c> and a binary body: a fixed header
/// (two version bytes, a two-byte operation or status, a four-byte request id),
/// one delimiter, the operation attributes as tagged length-value fields, a
/// second delimiter and then the bytes of the document.
/// </remarks>
public static class PdfPrint
{
	/// <summary>
	/// The largest answer that is read. An IPP response carries a handful of
	/// attributes; this is a guard against a host that answers with a body.
	/// </summary>
	public const int MaxResponseLength = 64 * 1024;

	private const int PrintJob = 0x0002;
	private const int GetJobAttributes = 0x0009;
	private const int GetPrinterAttributesOperation = 0x000B;

	/// <summary>
	/// Send <paramref name="pdf"/> to <paramref name="printer"/> and ask what it
	/// did.
	/// </summary>
	/// <remarks>
	/// <see cref="PdfPrintOptions.CheckDocumentFormat"/> sends a
	/// Get-Printer-Attributes request first and refuses <c>application/pdf</c> if
	/// the printer answered successfully and did not list it: that is the
	/// difference between "the printer printed it" and "the printer swallowed
	/// it", and it costs one round trip.
	/// </remarks>
	[UnsupportedOSPlatform("browser")]
	public static async Task<PdfPrintResult> SendAsync(
		ReadOnlyMemory<byte> pdf,
		Uri printer,
		PdfPrintOptions? options = null,
		HttpClient? client = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(printer);
		options ??= new PdfPrintOptions();

		Uri endpoint = ToHttpUri(printer);
		// The print request is id 1 and the format check id 2, so the two requests of one call
		// carry different ids.
		byte[] head = EncodePrintJob(printer, options, requestId: 1);

		// The request is the encoded attributes with the PDF bytes straight after the end
		// delimiter. The PDF is held twice in memory until the post completes.
		byte[] body = new byte[head.Length + pdf.Length];
		head.CopyTo(body, 0);
		pdf.Span.CopyTo(body.AsSpan(head.Length));

		// Only a client created here is disposed. A caller's client is left open for further use.
		bool owned = client is null;
		client ??= new HttpClient();
		try
		{
			if (options.CheckDocumentFormat)
			{
				byte[] answer = await PostAsync(
					client, endpoint,
					EncodeGetPrinterAttributes(printer, options.UserName, requestId: 2),
					cancellationToken).ConfigureAwait(false);
				PdfPrinterAttributes printerState = DecodePrinterAttributes(answer);
				// A failed or unsuccessful Get-Printer-Attributes does not stop the job. Only a
				// successful answer that leaves PDF out refuses it.
				if (printerState.Succeeded && !printerState.SupportsPdf)
				{
					// An empty list still produces a readable message instead of a blank.
					string formats = printerState.DocumentFormats.Count == 0
						? "none listed"
						: string.Join(", ", printerState.DocumentFormats);
					// Nothing was sent. The status is set locally, and because 0x040A is at least
					// 0x0100, Succeeded is false.
					return new PdfPrintResult(
						0x040A,
						StatusName(0x040A),
						JobId: null, JobUri: null,
						Message: "The printer does not take application/pdf; it takes: "
							+ formats + ". The PDF was not sent.");
				}
			}

			// An HTTP failure throws from PostAsync instead of becoming a result. The returned
			// status is always the printer's IPP status.
			return DecodeResponse(await PostAsync(client, endpoint, body, cancellationToken).ConfigureAwait(false));
		}
		finally
		{
			if (owned)
			{
				client.Dispose();
			}
		}
	}

	// Both directions of an IPP exchange are the same shape of act: post bytes,
	// ensure success, read the answer within the cap. Print, question and poll
	// all use it, so it exists once rather than three times. The content and
	// the response are disposed together: an exception between the two must
	// not leave a socket held until the finaliser finds it.
	private static async Task<byte[]> PostAsync(
		HttpClient client, Uri endpoint, byte[] body, CancellationToken cancellationToken)
	{
		using ByteArrayContent content = new(body);
		content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
		using HttpResponseMessage response = await client.PostAsync(endpoint, content, cancellationToken)
			.ConfigureAwait(false);
		// A status outside 2xx throws HttpRequestException before any of the body is read.
		response.EnsureSuccessStatusCode();
		return await ReadBoundedAsync(response.Content, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Read <paramref name="path"/> and send it. The file is the common case;
	/// a caller with an in-memory PDF uses the other overload and does not have
	/// to write it to disk.
	/// </summary>
	[UnsupportedOSPlatform("browser")]
	public static async Task<PdfPrintResult> SendAsync(
		string path,
		Uri printer,
		PdfPrintOptions? options = null,
		HttpClient? client = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(path);
		byte[] pdf = await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
		// The file name becomes the job name only when no options were given. Options passed in
		// keep their own JobName.
		options ??= new PdfPrintOptions { JobName = System.IO.Path.GetFileName(path) };
		return await SendAsync(pdf, printer, options, client, cancellationToken).ConfigureAwait(false);
	}

	internal static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellationToken)
	{
		// A missing Content-Length makes this pattern false. The answer is then still held to the
		// cap by the read loop below.
		if (content.Headers.ContentLength is > MaxResponseLength)
		{
			throw new InvalidDataException(
				$"The printer's answer is longer than {MaxResponseLength} bytes.");
		}

		Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		await using (stream.ConfigureAwait(false))
		{
			// One byte more than the cap, so reading it full proves the printer had more to say. A
			// buffer of exactly MaxResponseLength could not tell a 65536-byte answer from a longer
			// one.
			byte[] buffer = new byte[MaxResponseLength + 1];
			int length = 0;
			int read;
			// One read may return short of the buffer even at the end of the
			// stream, so the buffer is filled until the stream says it is done.
			while (length < buffer.Length
				&& (read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false)) > 0)
			{
				length += read;
			}

			if (length > MaxResponseLength)
			{
				throw new InvalidDataException(
					$"The printer's answer is longer than {MaxResponseLength} bytes.");
			}
			return buffer.AsSpan(0, length).ToArray();
		}
	}

	/// <summary>
	/// Map an <c>ipp</c>, <c>ipps</c>, <c>http</c> or <c>https</c> URI to the
	/// <c>http</c> or <c>https</c> URI IPP sends its requests to.
	/// </summary>
	/// <remarks>
	/// <c>ipp</c> is <c>http</c> and <c>ipps</c> is <c>https</c>, both with port
	/// 631 unless the URI carries a port. A URI that already uses <c>http</c> or
	/// <c>https</c> is sent as given.
	/// </remarks>
	internal static Uri ToHttpUri(Uri printer)
	{
		if (!printer.IsAbsoluteUri)
		{
			throw new ArgumentException(
				"The printer address must be absolute, such as ipp://printer.local/ipp/print.",
				nameof(printer));
		}

		(string scheme, int port) = printer.Scheme switch
		{
			"ipp" => ("http", printer.IsDefaultPort || printer.Port < 0 ? 631 : printer.Port),
			"ipps" => ("https", printer.IsDefaultPort || printer.Port < 0 ? 631 : printer.Port),
			"http" => ("http", printer.Port),
			"https" => ("https", printer.Port),
			_ => throw new ArgumentException(
				"The printer address must use ipp, ipps, http or https, not "
				+ printer.Scheme + ".", nameof(printer)),
		};

		// UriBuilder keeps the host, path and query and replaces only the scheme and port.
		return new UriBuilder(printer) { Scheme = scheme, Port = port }.Uri;
	}

	/// <summary>
	/// Encode an IPP Print-Job request: header, the operation attributes, the
	/// job attributes the options ask for, and the end-of-attributes delimiter.
	/// </summary>
	internal static byte[] EncodePrintJob(Uri printer, PdfPrintOptions options, int requestId)
	{
		using MemoryStream buffer = new();
		Span<byte> header = stackalloc byte[8];
		header[0] = 0x01; // IPP/1.1
		header[1] = 0x01;
		BinaryPrimitives.WriteInt16BigEndian(header[2..], PrintJob);
		BinaryPrimitives.WriteInt32BigEndian(header[4..], requestId);
		buffer.Write(header);

		// attributes-charset and attributes-natural-language must be the first two operation
		// attributes in IPP, so the order of these writes is fixed.
		buffer.WriteByte(IppTag.OperationAttributes);
		WriteText(buffer, IppTag.Charset, "attributes-charset", "utf-8");
		WriteText(buffer, IppTag.NaturalLanguage, "attributes-natural-language", "en");
		WriteText(buffer, IppTag.Uri, "printer-uri", printer.AbsoluteUri);
		WriteText(buffer, IppTag.Name, "requesting-user-name", options.UserName);
		WriteText(buffer, IppTag.Name, "job-name", options.JobName);
		WriteText(buffer, IppTag.MimeMediaType, "document-format", "application/pdf");

		buffer.WriteByte(IppTag.JobAttributes);
		// copies is always sent, even when it is the printer's default.
		WriteInteger(buffer, "copies", options.Copies);
		// A null Sides, Media or Color sends nothing, and the printer applies its own default.
		if (options.Sides is { } sides)
		{
			WriteText(buffer, IppTag.Keyword, "sides", sides switch
			{
				PdfPrintSides.TwoSidedLongEdge => "two-sided-long-edge",
				PdfPrintSides.TwoSidedShortEdge => "two-sided-short-edge",
				_ => "one-sided",
			});
		}
		// An empty Media string is treated like null.
		if (!string.IsNullOrEmpty(options.Media))
		{
			WriteText(buffer, IppTag.Keyword, "media", options.Media);
		}
		if (options.Color is { } color)
		{
			WriteText(buffer, IppTag.Keyword, "print-color-mode",
				color ? "color" : "monochrome");
		}

		// Only the end delimiter closes the attributes; the document bytes follow it in SendAsync.
		buffer.WriteByte(IppTag.End);
		return buffer.ToArray();
	}

	/// <summary>
	/// Read the status and the job attributes out of a response, ignoring tags
	/// this does not know.
	/// </summary>
	internal static PdfPrintResult DecodeResponse(ReadOnlySpan<byte> response)
	{
		if (response.Length < 8)
		{
			throw new InvalidDataException("The printer's answer is too short to be an IPP response.");
		}
		// Bytes 0-1 are the version and bytes 4-7 the request id. Neither is checked, and only the
		// status at bytes 2-3 is read.
		int status = BinaryPrimitives.ReadUInt16BigEndian(response[2..]);

		int? jobId = null;
		string? jobUri = null;
		string? message = null;

		// Attributes start right after the eight-byte header.
		int position = 8;
		while (position < response.Length)
		{
			byte tag = response[position++];
			if (tag == IppTag.End)
			{
				break;
			}
			// Delimiters carry no content; the content is a tagged field.
			if (tag < 0x10)
			{
				continue;
			}
			// Both fields are read even for an additional-values field. Its empty name matches no
			// case below, so it is skipped.
			ReadOnlySpan<byte> name = ReadField(response, ref position);
			ReadOnlySpan<byte> value = ReadField(response, ref position);

			switch (Encoding.UTF8.GetString(name))
			{
				// A job-id of any other syntax or size leaves JobId null.
				case "job-id" when tag == IppTag.Integer && value.Length == 4:
					jobId = BinaryPrimitives.ReadInt32BigEndian(value);
					break;
				case "job-uri":
					// If an attribute repeats, the last value read wins.
					jobUri = Encoding.UTF8.GetString(value);
					break;
				case "status-message":
					message = Encoding.UTF8.GetString(value);
					break;
			}
		}

		return new PdfPrintResult(status, StatusName(status), jobId, jobUri, message);
	}

	/// <summary>
	/// The conventional name for an IPP status code. HTTP already said whether
	/// the printer was reachable; this is what the printer made of the request.
	/// </summary>
	internal static string StatusName(int status) => status switch
	{
		0x0000 => "successful-ok",
		0x0001 => "successful-ok-ignored-or-substituted-attributes",
		0x0002 => "successful-ok-conflicting-attributes",
		0x0400 => "client-error-bad-request",
		0x0401 => "client-error-forbidden",
		0x0402 => "client-error-not-authenticated",
		0x0403 => "client-error-not-authorized",
		0x0404 => "client-error-not-possible",
		0x0405 => "client-error-timeout",
		0x0406 => "client-error-not-found",
		0x0407 => "client-error-gone",
		0x0408 => "client-error-request-entity-too-large",
		0x040A => "client-error-document-format-not-supported",
		0x040B => "client-error-attributes-or-values-not-supported",
		0x040C => "client-error-uri-scheme-not-supported",
		0x040D => "client-error-charset-not-supported",
		0x0500 => "server-error-internal-error",
		0x0501 => "server-error-operation-not-supported",
		0x0502 => "server-error-service-unavailable",
		0x0503 => "server-error-version-not-supported",
		0x0504 => "server-error-device-error",
		0x0505 => "server-error-temporary-error",
		0x0506 => "server-error-not-accepting-jobs",
		0x0507 => "server-error-busy",
		_ => status < 0x0100 ? "successful" : status < 0x0500 ? "client-error" : "server-error",
	};

	// ---------- answering a question ----------

	// The attributes Get-Printer-Attributes and Get-Job-Attributes ask for.
	private static readonly string[] PrinterAttributeNames =
	[
		"printer-name",
		"printer-make-and-model",
		"printer-state",
		"printer-state-reasons",
		"document-format-supported",
		"sides-supported",
		"media-supported",
	];

	private static readonly string[] JobAttributeNames =
	[
		"job-id",
		"job-state",
		"job-state-reasons",
		"job-state-message",
		"job-impressions-completed",
	];

	/// <summary>
	/// Ask a printer what it is, without sending it anything to print.
	/// </summary>
	/// <remarks>
	/// The answer to <see cref="PdfPrintOptions.CheckDocumentFormat"/> in one
	/// call: a pipeline that wants to know whether the printer accepts a PDF at
	/// all, and how it holds paper, asks this before it builds a job.
	/// </remarks>
	[UnsupportedOSPlatform("browser")]
	public static async Task<PdfPrinterAttributes> GetPrinterAttributesAsync(
		Uri printer,
		HttpClient? client = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(printer);

		Uri endpoint = ToHttpUri(printer);
		// Queries send a fixed user name, because no options are taken here.
		byte[] request = EncodeGetPrinterAttributes(printer, "garrarix-pdf", requestId: 1);

		bool owned = client is null;
		client ??= new HttpClient();
		try
		{
			return DecodePrinterAttributes(
				await PostAsync(client, endpoint, request, cancellationToken).ConfigureAwait(false));
		}
		finally
		{
			if (owned)
			{
				client.Dispose();
			}
		}
	}

	/// <summary>
	/// Ask a printer what became of a job it was given.
	/// </summary>
	/// <remarks>
	/// The answer a print pipeline needs and HTTP cannot give: a network that
	/// delivers the request and a job that jammed afterwards. Poll it, or give
	/// <see cref="WaitForJobAsync"/> an interval and let it do that for you.
	/// </remarks>
	[UnsupportedOSPlatform("browser")]
	public static async Task<PdfPrintJobStatus> GetJobStatusAsync(
		Uri printer,
		int jobId,
		HttpClient? client = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(printer);
		// Ids below 1 are refused before any request is made.
		ArgumentOutOfRangeException.ThrowIfLessThan(jobId, 1);

		Uri endpoint = ToHttpUri(printer);
		byte[] request = EncodeGetJobAttributes(printer, jobId, "garrarix-pdf", requestId: 1);

		bool owned = client is null;
		client ??= new HttpClient();
		try
		{
			return DecodeJobStatus(
				await PostAsync(client, endpoint, request, cancellationToken).ConfigureAwait(false), jobId);
		}
		finally
		{
			if (owned)
			{
				client.Dispose();
			}
		}
	}

	/// <summary>
	/// Poll a job until the printer says it has finished, and return that
	/// answer.
	/// </summary>
	/// <remarks>
	/// <paramref name="interval"/> is the gap between polls and must not be
	/// negative. The method asks first and waits between the answers.
	/// </remarks>
	[UnsupportedOSPlatform("browser")]
	public static async Task<PdfPrintJobStatus> WaitForJobAsync(
		Uri printer,
		int jobId,
		TimeSpan interval,
		HttpClient? client = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(printer);
		ArgumentOutOfRangeException.ThrowIfLessThan(jobId, 1);
		// Rejecting every negative value also rules out -1 ms, which Task.Delay would take as
		// waiting forever.
		ArgumentOutOfRangeException.ThrowIfLessThan(interval, TimeSpan.Zero);

		bool owned = client is null;
		client ??= new HttpClient();
		try
		{
			for (; ; )
			{
				// Passing the client on keeps one connection pool across polls. It also stops
				// GetJobStatusAsync from creating and disposing a client of its own each time.
				PdfPrintJobStatus status = await GetJobStatusAsync(
					printer, jobId, client, cancellationToken).ConfigureAwait(false);
				// A job the printer will not answer for is as finished as one it
				// says has gone: either way there is nothing left to poll, and
				// the status says which.
				if (status.IsFinished || !status.Succeeded)
				{
					return status;
				}
				// The wait comes only after an answer that was not final. An interval of zero
				// polls back to back. Cancellation ends the wait by throwing.
				await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
			}
		}
		finally
		{
			if (owned)
			{
				client.Dispose();
			}
		}
	}

	// ---------- encoding the questions ----------

	internal static byte[] EncodeGetPrinterAttributes(Uri printer, string userName, int requestId)
	{
		using MemoryStream buffer = StartRequest(
			GetPrinterAttributesOperation, printer, userName, requestId);
		WriteRequested(buffer, PrinterAttributeNames);
		buffer.WriteByte(IppTag.End);
		return buffer.ToArray();
	}

	internal static byte[] EncodeGetJobAttributes(Uri printer, int jobId, string userName, int requestId)
	{
		using MemoryStream buffer = StartRequest(
			GetJobAttributes, printer, userName, requestId);
		// job-uri would be the printer's own URI with a suffix; printer-uri and
		// job-id together are what the printer itself names the job by.
		WriteInteger(buffer, "job-id", jobId);
		WriteRequested(buffer, JobAttributeNames);
		buffer.WriteByte(IppTag.End);
		return buffer.ToArray();
	}

	// ---------- decoding the answers ----------

	/// <summary>
	/// Everything a response matching <paramref name="response"/> carried,
	/// grouped by attribute name and in the order the printer sent the values.
	/// </summary>
	internal static (int Status, Dictionary<string, List<string>> Values) DecodeAttributes(
		ReadOnlySpan<byte> response)
	{
		if (response.Length < 8)
		{
			throw new InvalidDataException("The printer's answer is too short to be an IPP response.");
		}
		int status = BinaryPrimitives.ReadUInt16BigEndian(response[2..]);

		var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		// The values are held in lists the first time a name appears, by
		// reference: a name with ten values has nine RFC 2911 additional-values
		// fields after its first one, and appending to one list keeps decoding
		// linear.
		List<string>? current = null;
		int position = 8;
		while (position < response.Length)
		{
			byte tag = response[position++];
			if (tag == IppTag.End)
			{
				break;
			}
			// Group delimiters (0x01 to 0x0F) carry no content. Forgetting the
			// list here would let attributes of the next group join this one.
			if (tag < 0x10)
			{
				// An additional-values field that follows straight after a delimiter has no
				// attribute to join and is dropped.
				current = null;
				continue;
			}

			ReadOnlySpan<byte> name = ReadField(response, ref position);
			ReadOnlySpan<byte> value = ReadField(response, ref position);

			// An empty name is an RFC 2911 additional-values field: one more
			// value of the last named attribute.
			if (name.Length > 0)
			{
				string key = Encoding.UTF8.GetString(name);
				// A name seen again, even in a later group, appends to the list it already has.
				if (!values.TryGetValue(key, out current))
				{
					values[key] = current = [];
				}
			}
			// Tags 0x10 to 0x1F are out-of-band values. They create the name with an empty list
			// but add no value, so First returns null for them.
			if (current is not null && tag >= 0x20)
			{
				// Integers and enums become invariant decimal strings, such as "3", which the
				// state mappings below match on. Every other syntax is kept as its bytes read as
				// UTF-8.
				current.Add(tag is IppTag.Integer or IppTag.Enum && value.Length == 4
					? BinaryPrimitives.ReadInt32BigEndian(value).ToString(
						System.Globalization.CultureInfo.InvariantCulture)
					: Encoding.UTF8.GetString(value));
			}
		}

		return (status, values);
	}

	internal static PdfPrinterAttributes DecodePrinterAttributes(ReadOnlySpan<byte> response)
	{
		var (status, values) = DecodeAttributes(response);
		var result = new PdfPrinterAttributes
		{
			StatusCode = status,
			Status = StatusName(status),
			Name = First(values, "printer-name"),
			MakeAndModel = First(values, "printer-make-and-model"),
			State = First(values, "printer-state") switch
			{
				"3" => "idle",
				"4" => "processing",
				"5" => "stopped",
				null => null,
				var other => other,
			},
			StateReasons = All(values, "printer-state-reasons"),
			DocumentFormats = All(values, "document-format-supported"),
			Sides = All(values, "sides-supported"),
			Media = All(values, "media-supported"),
		};
		return result;
	}

	internal static PdfPrintJobStatus DecodeJobStatus(ReadOnlySpan<byte> response, int jobId)
	{
		var (status, values) = DecodeAttributes(response);
		var result = new PdfPrintJobStatus
		{
			StatusCode = status,
			Status = StatusName(status),
			JobId = int.TryParse(First(values, "job-id"),
				System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out int id) ? id : jobId,
			State = First(values, "job-state") switch
			{
				"3" => "pending",
				"4" => "pending-held",
				"5" => "processing",
				"6" => "processing-stopped",
				"7" => "canceled",
				"8" => "aborted",
				"9" => "completed",
				null => null,
				var other => other,
			},
			StateReasons = All(values, "job-state-reasons"),
			Message = First(values, "job-state-message"),
			ImpressionsCompleted = int.TryParse(First(values, "job-impressions-completed"),
				System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out int impressions)
					? impressions : null,
		};
		return result;
	}

	private static MemoryStream StartRequest(int operation, Uri printer, string userName, int requestId)
	{
		var buffer = new MemoryStream();
		Span<byte> header = stackalloc byte[8];
		header[0] = 0x01;
		header[1] = 0x01;
		BinaryPrimitives.WriteInt16BigEndian(header[2..], (short)operation);
		BinaryPrimitives.WriteInt32BigEndian(header[4..], requestId);
		buffer.Write(header);

		buffer.WriteByte(IppTag.OperationAttributes);
		WriteText(buffer, IppTag.Charset, "attributes-charset", "utf-8");
		WriteText(buffer, IppTag.NaturalLanguage, "attributes-natural-language", "en");
		WriteText(buffer, IppTag.Uri, "printer-uri", printer.AbsoluteUri);
		WriteText(buffer, IppTag.Name, "requesting-user-name", userName);
		return buffer;
	}

	private static void WriteRequested(MemoryStream buffer, string[] names)
	{
		// The first name carries the attribute name and the rest follow with an empty name. The
		// printer reads them as one multi-valued requested-attributes. The array must not be
		// empty.
		WriteText(buffer, IppTag.Keyword, "requested-attributes", names[0]);
		foreach (string name in names.AsSpan(1))
		{
			WriteText(buffer, IppTag.Keyword, string.Empty, name); // additional-values
		}
	}

	private static string? First(Dictionary<string, List<string>> values, string name)
		=> values.TryGetValue(name, out List<string>? list) && list.Count > 0 ? list[0] : null;

	private static List<string> All(Dictionary<string, List<string>> values, string name)
		=> values.TryGetValue(name, out List<string>? list) ? list : [];

	// ---------- the wire ----------

	internal static ReadOnlySpan<byte> ReadField(ReadOnlySpan<byte> data, ref int position)
	{
		// The two-byte length prefix must fit before it is read. A truncated answer throws instead
		// of reading past the end.
		if (position + 2 > data.Length)
		{
			throw new InvalidDataException("The printer's answer ends inside an attribute.");
		}
		ushort length = BinaryPrimitives.ReadUInt16BigEndian(data[position..]);
		position += 2;
		// Both lengths are at most 65535, so this sum cannot overflow.
		if (position + length > data.Length)
		{
			throw new InvalidDataException("The printer's answer ends inside an attribute.");
		}
		ReadOnlySpan<byte> field = data.Slice(position, length);
		position += length;
		return field;
	}

	internal static void WriteText(MemoryStream buffer, byte tag, string name, string value)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		// The value's length is written as two bytes, so at most 65535 UTF-8 bytes fit.
		if (bytes.Length > ushort.MaxValue)
		{
			throw new ArgumentException($"The IPP attribute {name} is too long.", nameof(value));
		}
		WriteName(buffer, tag, name);
		Span<byte> length = stackalloc byte[2];
		BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)bytes.Length);
		buffer.Write(length);
		buffer.Write(bytes);
	}

	internal static void WriteInteger(MemoryStream buffer, string name, int value)
	{
		WriteName(buffer, IppTag.Integer, name);
		Span<byte> bytes = stackalloc byte[2 + 4];
		// An integer value is always four bytes long, big-endian.
		BinaryPrimitives.WriteUInt16BigEndian(bytes, 4);
		BinaryPrimitives.WriteInt32BigEndian(bytes[2..], value);
		buffer.Write(bytes);
	}

	private static void WriteName(MemoryStream buffer, byte tag, string name)
	{
		buffer.WriteByte(tag);
		Span<byte> length = stackalloc byte[2];
		// The name's length is counted in characters. This matches its byte count only because the
		// name is written as ASCII.
		BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)name.Length);
		buffer.Write(length);
		buffer.Write(Encoding.ASCII.GetBytes(name));
	}

	/// <summary>
	/// IPP delimiter and value tags, RFC 2911 section 3.5.
	/// </summary>
	internal static class IppTag
	{
		public const byte OperationAttributes = 0x01;
		public const byte JobAttributes = 0x02;
		public const byte End = 0x03;
		public const byte Integer = 0x21;
		public const byte Enum = 0x23;
		public const byte Text = 0x41;
		public const byte Uri = 0x45;
		public const byte Name = 0x42;
		public const byte Keyword = 0x44;
		public const byte Charset = 0x47;
		public const byte NaturalLanguage = 0x48;
		public const byte MimeMediaType = 0x49;
	}
}
