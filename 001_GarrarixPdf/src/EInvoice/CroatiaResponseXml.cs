using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Interpretation of the answers of the Croatian Tax Administration to an e-reporting request: a synchronous one in the body (<c>Body</c>) of the SOAP
/// response of the e-reporting service, or the answer element itself (see <see cref="CroatiaReportingResponse"/>).
/// </summary>
internal static class CroatiaResponseXml
{
	private static readonly string[] Roots = ["EvidentirajNaplatuOdgovor", "EvidentirajOdbijanjeOdgovor", "EvidentirajIsporukuZaKojuNijeIzdanERacunOdgovor"];
	/// <summary>
	/// This namespace is matched ignoring case; the other accepted namespace is matched exactly.
	/// </summary>
	internal const string ExampleNamespace = "http://www.porezna-uprava.gov.hr/fin/2024/types/eizjestavanje";
	private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

	/// <summary>
	/// Interprets the root element of an answer (the answer itself or a SOAP envelope). Accepts also the namespace <see cref="ExampleNamespace"/>, compared
	/// without regard to case.
	/// </summary>
	/// <exception cref="EInvoiceFormatException">The root element is no answer of the e-reporting, or the answer has no required elements.</exception>
	public static CroatiaReportingResponse Read(XElement root)
	{
		// Only a SOAP 1.1 envelope is unwrapped. Another envelope is treated as the answer itself
		// and fails the root check.
		if (root.Name == XName.Get("Envelope", SoapNamespace))
		{
			var body = root.Element(XName.Get("Body", SoapNamespace));
			// A missing Body and an empty Body give the same error. Anything after the first child
			// of Body is ignored.
			root = body?.Elements().FirstOrDefault() ?? throw new EInvoiceFormatException("The SOAP envelope has no answer in its body.");
		}

		// All child elements are looked up in the root's namespace, so children in any other
		// namespace are not found.
		XNamespace ns = root.Name.NamespaceName;
		var knownNamespace = ns.NamespaceName == "http://www.porezna-uprava.gov.hr/fin/2024/types/eIzvjestavanje"
			|| string.Equals(ns.NamespaceName, ExampleNamespace, StringComparison.OrdinalIgnoreCase);
		if (!knownNamespace || !Roots.Contains(root.Name.LocalName))
			throw new EInvoiceFormatException($"The root element {root.Name} is no answer of the Croatian Tax Administration to an e-reporting request.");

		var response = root.Element(ns + "Odgovor") ?? throw new EInvoiceFormatException($"The Croatian answer {root.Name.LocalName} has no Odgovor element.");
		var requestId = StatusXmlText.Text(response.Element(ns + "idZahtjeva"))
			?? throw new EInvoiceFormatException("The Croatian answer has no request identifier (idZahtjeva).");
		// Only true, false, 1 and 0 are accepted. Any other text throws instead of counting as not
		// accepted.
		var accepted = StatusXmlText.Text(response.Element(ns + "prihvacenZahtjev")) switch
		{
			"true" or "1" => true,
			"false" or "0" => false,
			_ => throw new EInvoiceFormatException("The Croatian answer has no valid acceptance (prihvacenZahtjev): true or false."),
		};

		CroatiaReportingError? error = null;
		var greska = response.Element(ns + "greska");
		// The error is optional, but once present it needs a code. A missing or non-integer record
		// number gives 0, and a missing description gives an empty string.
		if (greska != null)
			error = new CroatiaReportingError(
				StatusXmlText.Text(greska.Element(ns + "sifra")) ?? throw new EInvoiceFormatException("The error of the Croatian answer has no code (sifra)."),
				int.TryParse(StatusXmlText.Text(greska.Element(ns + "redniBrojZapisa")), NumberStyles.Integer, CultureInfo.InvariantCulture, out var recordNumber) ? recordNumber : 0,
				StatusXmlText.Text(greska.Element(ns + "opis")) ?? string.Empty);

		// The id attribute in the answer's namespace comes first, then an unqualified one; with
		// neither, the identifier is null.
		var idAttribute = root.Attribute(ns + "id")?.Value ?? root.Attribute("id")?.Value;
		return new CroatiaReportingResponse(root.Name.LocalName, idAttribute, CroatiaStatusXml.FromCroatianTime(StatusXmlText.Text(root.Element(ns + "datumVrijemeSlanja"))), requestId, accepted, error);
	}
}
