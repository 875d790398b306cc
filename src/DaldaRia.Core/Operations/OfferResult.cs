using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using System.Threading.Tasks;

namespace DaldaRia.Core.Operations;

public sealed class OfferResult(OrderLine order, Operator op)
{
    private string? _xmlFile;
    private byte[]? _payload;
    private CalderaSession? _session;
    private Task<UploadResult>? _uploadTask;
    private PendingResult? _pendingOutcome;

    public OrderLine Order { get; } = order;
    public Operator Operator { get; } = op;
    public decimal? Price { get; set; }
    public decimal? Reference { get; set; }
    public string Status { get; set; } = "NON INVIATA";
    public string OfferId { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime? SentAt { get; set; }

    internal string? XmlFile { get => _xmlFile; set => _xmlFile = value; }
    internal byte[]? Payload { get => _payload; set => _payload = value; }
    internal CalderaSession? Session { get => _session; set => _session = value; }
    internal Task<UploadResult>? UploadTask { get => _uploadTask; set => _uploadTask = value; }
    internal PendingResult? PendingOutcome { get => _pendingOutcome; set => _pendingOutcome = value; }

    public string Line(bool user = false)
    {
        if (user == false || Lang.IsEnglish == false)
        {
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
