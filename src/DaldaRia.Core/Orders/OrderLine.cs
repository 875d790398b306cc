using System.Runtime.CompilerServices;

namespace DaldaRia.Core.Orders;

// One user order line. A=Acquisto (buy), V=Vendita (sell); empty price → market order
// priced from the book. Row is the 1-based source line (0 = none).
public sealed record OrderLine(string Company, string Product, char Type, decimal Quantity, decimal? Price, int Row = 0)
{
    /// <summary>
    /// Redeclared with a setter so Company can be reassigned after construction; the other members
    /// stay init-only.
    /// </summary>
    public string Company { get; set; } = Company;
    public bool IsMarket => Price is null;
    public string TypeText => Type is 'A' ? "Acquisto" : "Vendita";
}

public static class OrderLineCopy
{
    // Un record non può dichiarare un membro Clone: la copia passa da qui.
    public static OrderLine Clone(this OrderLine line) => line with { };
}
