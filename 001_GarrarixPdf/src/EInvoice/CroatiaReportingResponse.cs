namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The answer of the Croatian Tax Administration to an e-reporting request (collection of invoices, denial of an invoice and delivery for which no e-invoice
/// was issued): a synchronous one in the body of the SOAP response of the e-reporting service, or an answer given as a separate message.
/// </summary>
/// <remarks>
/// <para>
/// The answer has its own identifier (<see cref="ResponseId"/>) and carries the identifier of the original request (<see cref="RequestId"/>).
/// <see cref="Accepted"/> is the element <c>prihvacenZahtjev</c> of the answer: whether the request was accepted. <see cref="Error"/> holds the error of the
/// request, when the answer reports one.
/// </para>
/// </remarks>
/// <param name="Kind">The root element of the answer: <c>EvidentirajNaplatuOdgovor</c>, <c>EvidentirajOdbijanjeOdgovor</c> or <c>EvidentirajIsporukuZaKojuNijeIzdanERacunOdgovor</c>.</param>
/// <param name="ResponseId">The identifier of the answer (<c>id</c> attribute of the root element).</param>
/// <param name="SentAt">The moment of sending the answer (<c>datumVrijemeSlanja</c>, in Croatia's time).</param>
/// <param name="RequestId">The identifier of the original request (<c>idZahtjeva</c>).</param>
/// <param name="Accepted">Whether the request is accepted.</param>
/// <param name="Error">The error of the request, with the number of the record in the request.</param>
public sealed record CroatiaReportingResponse(string Kind, string? ResponseId, DateTimeOffset? SentAt, string RequestId, bool Accepted, CroatiaReportingError? Error);

/// <summary>
/// An error of a request reported by the Croatian Tax Administration, with the number of the record in the request (<c>redniBrojZapisa</c>).
/// </summary>
public sealed record CroatiaReportingError(string Code, int RecordNumber, string Description);
