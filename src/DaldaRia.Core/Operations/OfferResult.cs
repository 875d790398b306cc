using App.Text;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using System.Threading.Tasks;

namespace DaldaRia.Core.Operations;

public sealed class OfferResult(OrderLine order, Operator op)
{
    private string? _statusDetail;
    private byte[]? _payload;
    private CalderaSession? _session;
    private Task<UploadResult>? _uploadTask;
    private PendingResult? _pendingOutcome;

    public OrderLine Order { get; } = order;
    public Operator Operator { get; } = op;
    public decimal? Price { get; set; }
    public decimal? Reference { get; set; }
    public string Status { get; set; } = StringTable.GetString407();
    public string OfferId { get; set; } = StringTable.CachedText62();
    public string Note { get; set; } = StringTable.CachedText62();
    public DateTime? SentAt { get; set; }

    internal string? StatusDetail { get => _statusDetail; set => _statusDetail = value; }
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
                StringTable.GetString408(),
                Operator.Name,
                Order.Type == 'A' ? StringTable.GetString410() : StringTable.GetString409(),
                Order.Product,
                ItNumber.Format(Order.Quantity),
                Price.HasValue ? ItNumber.Format(Price.Value) : StringTable.CachedText367(),
                Reference.HasValue ? ItNumber.Format(Reference.Value) : StringTable.CachedText367(),
                Status,
                OfferId.Length > 0 ? StringTable.GetString411() + OfferId : StringTable.CachedText62(),
                Note.Length > 0 ? StringTable.GetString412() + Note : StringTable.CachedText62());
        }

        return string.Format(
            ItNumber.Culture,
            StringTable.GetString413(),
            Operator.Name,
            Order.Type == 'A' ? StringTable.GetString415() : StringTable.GetString414(),
            Order.Product,
            ItNumber.Format(Order.Quantity),
            Price.HasValue ? ItNumber.Format(Price.Value) : StringTable.CachedText367(),
            Reference.HasValue ? ItNumber.Format(Reference.Value) : StringTable.CachedText367(),
            StatusEnglish(Status),
            OfferId.Length > 0 ? StringTable.GetString411() + OfferId : StringTable.CachedText62(),
            Note.Length > 0 ? StringTable.GetString412() + Note : StringTable.CachedText62());
    }

    public static string StatusEnglish(string status)
    {
        if (status == StringTable.GetString407() || status == StringTable.GetString416())
        {
            return StringTable.GetString423();
        }

        if (status == StringTable.GetString417())
        {
            return StringTable.GetString424();
        }

        if (status == StringTable.GetString419())
        {
            return StringTable.GetString425();
        }

        if (status == StringTable.GetString418())
        {
            return StringTable.GetString426();
        }

        if (status == StringTable.GetString420())
        {
            return StringTable.GetString427();
        }

        if (status == StringTable.GetString421())
        {
            return StringTable.GetString428();
        }

        if (status == StringTable.GetString422())
        {
            return StringTable.GetString429();
        }

        return status;
    }
}
