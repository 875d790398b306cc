/*
 * Holds one operator's offer for one order line: public fields for price, reference, status, offer
 * id, note and send time, and internal fields that carry the XML file, payload, session, upload
 * task and pending outcome while the offer is sent. Line turns the public fields into a one-line
 * summary in Italian, or in English when asked. StatusEnglish translates the Italian status codes
 * for that English line.
 */
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using System.Threading.Tasks;

namespace DaldaRia.Core.Operations;

public sealed class OfferResult(OrderLine order, Operator op)
{
    public OrderLine Order { get; } = order;
    public Operator Operator { get; } = op;
    public decimal? Price { get; set; }
    public decimal? Reference { get; set; }
    /// <summary>
    /// New offers start as "NON INVIATA". StatusEnglish maps both this and "TRATTENUTA" to "NOT
    /// SENT".
    /// </summary>
    public string Status { get; set; } = "NON INVIATA";
    public string OfferId { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime? SentAt { get; set; }

    internal string? XmlFile { get; set; }
    internal byte[]? Payload { get; set; }
    internal CalderaSession? Session { get; set; }
    internal Task<UploadResult>? UploadTask { get; set; }
    internal PendingResult? PendingOutcome { get; set; }

    public string Line(bool user = false)
    {
        // The English template is used only when user is true and Lang.IsEnglish holds. Every
        // other case gets the Italian text, with the status left untranslated.
        if (!user || !Lang.IsEnglish)
        {
            // Any Type other than 'A' prints as a sale. A missing Price or Reference prints
            // "n.d.", and an empty OfferId or Note adds nothing to the end of the line.
            return string.Format(
                ItNumber.Culture,
                "{0}: {1} {2} {3} MW a {4} (rif. book {5}) -> {6}{7}{8}",
                Operator.Name,
                Order.Type == 'A' ? "ACQUISTO" : "VENDITA",
                Order.Product,
                ItNumber.Format(Order.Quantity),
                Price.HasValue ? ItNumber.Format(Price.Value) : "n.d.",
                Reference.HasValue ? ItNumber.Format(Reference.Value) : "n.d.",
                Status,
                OfferId.Length > 0 ? " - OfferId " + OfferId : "",
                Note.Length > 0 ? " - " + Note : "");
        }

        return string.Format(
            ItNumber.Culture,
            "{0}: {1} {2} {3} MW at {4} (book ref. {5}) -> {6}{7}{8}",
            Operator.Name,
            Order.Type == 'A' ? "BUY" : "SELL",
            Order.Product,
            ItNumber.Format(Order.Quantity),
            Price.HasValue ? ItNumber.Format(Price.Value) : "n.d.",
            Reference.HasValue ? ItNumber.Format(Reference.Value) : "n.d.",
            StatusEnglish(Status),
            OfferId.Length > 0 ? " - OfferId " + OfferId : "",
            Note.Length > 0 ? " - " + Note : "");
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so an unknown or differently cased status is returned
    /// unchanged.
    /// </summary>
    public static string StatusEnglish(string status)
    {
        if (status == "NON INVIATA" || status == "TRATTENUTA")
        {
            return "NOT SENT";
        }

        if (status == "IN INVIO")
        {
            return "SENDING";
        }

        if (status == "ERRORE")
        {
            return "ERROR";
        }

        if (status == "INVIATA")
        {
            return "SENT";
        }

        if (status == "SENZA ESITO")
        {
            return "NO RESULT";
        }

        if (status == "ACCETTATA")
        {
            return "ACCEPTED";
        }

        if (status == "RIFIUTATA")
        {
            return "REJECTED";
        }

        return status;
    }
}
