using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace DaldaRia.Core.Caldera;

/// <summary>I documenti XML che si firmano e si caricano su CALDERA: offerta (OFF),
/// modifica (OFF con l'id dell'offerta) e revoca (REV).</summary>
public static class CalderaXml
{
    /// <summary>
    /// Builds an OFF message. Passing offerId makes it a modification of that offer. Quantity and
    /// price use the invariant culture, so 25.5 is always written "25.5" whatever the machine
    /// locale.
    /// </summary>
    public static byte[] Offer(string operatorCode, char type, string product, decimal quantity, decimal price,
        DateTime day, string? offerId = null) =>
        Message("OFF", operatorCode, day, new XElement("Offer",
            new XAttribute("Product", product),
            new XAttribute("Type", type.ToString()),
            new XAttribute("Quantity", quantity.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("Price", price.ToString(CultureInfo.InvariantCulture)),
            offerId is null ? null : new XAttribute("OfferId", offerId)));

    /// <summary>
    /// A revocation is always dated today, whatever day the revoked offer was for.
    /// </summary>
    public static byte[] Revoke(string operatorCode, string offerId) =>
        Message("REV", operatorCode, DateTime.Today, new XElement("Revocation", new XAttribute("OfferId", offerId)));

    private static byte[] Message(string kind, string operatorCode, DateTime day, XElement body)
    {
        // Date is the trading day as dd/MM/yyyy. Created is the local build time with
        // milliseconds, e.g. "07/03/2025 17:29:59.120".
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("CalderaMessage",
                new XAttribute("Type", kind),
                new XAttribute("Operator", operatorCode),
                new XAttribute("Date", day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                new XAttribute("Created", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture)),
                body));
        using var ms = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark. The writer is disposed before ToArray so
        // its buffered bytes reach the stream.
        using (var w = new StreamWriter(ms, new UTF8Encoding(false)))
            doc.Save(w);
        return ms.ToArray();
    }
}
