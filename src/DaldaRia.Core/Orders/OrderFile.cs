using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Orders;

public static class OrderFile
{
    public const string Header = "Societa;Prodotto;Operazione;Quantita;Prezzo";

    public static List<OrderLine> Read(string path) => Parse(File.ReadAllLines(path, System.Text.Encoding.UTF8));

    // Parses an order file body. The first line is the header row. ';' is the
    // delimiter when the header contains it, otherwise ','.
    public static List<OrderLine> Parse(IReadOnlyList<string> lines)
    {
        var result = new List<OrderLine>();
        if (lines.Count == 0) return result;
        // The delimiter is decided from the header alone and applies to every data row.
        var delim = lines[0].Contains(';') ? ';' : ',';
        for (var i = 1; i < lines.Count; i++)
        {
            // 1-based spreadsheet row of this line (header is row 1), used for
            // error messages and stored on the order line.
            var rowNumber = i + 1;
            var line = lines[i].TrimStart('\uFEFF');
            // Blank rows and rows whose first cell is empty (the line starts with the delimiter)
            // are skipped without error.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(delim)) continue;
            var cols = line.Split(delim).Select(c => c.Trim().Trim('"')).ToArray();
            string Col(int n) => n < cols.Length ? cols[n] : "";
            // Rows with both company and product empty are skipped, for example trailing rows of
            // delimiters.
            if (Col(0).Length == 0 && Col(1).Length == 0) continue;
            var t = Col(2).ToUpperInvariant();
            // Only the first letter counts, so "a", "Acq" and "Acquisto" are all buy orders.
            var type = t.StartsWith('A') ? 'A' : t.StartsWith('V') ? 'V' : throw new FormatException("Riga " + rowNumber + ": operazione '" + Col(2) + "' non valida (indicare A/Acquisto o V/Vendita)");
            if (!ItNumber.TryParse(Col(3), out var quantity) || quantity <= 0) throw new FormatException("Riga " + rowNumber + ": quantità '" + Col(3) + "' non valida (indicare un numero maggiore di zero)");
            // Quantities must be whole MW; 2.5 is rejected even though it parses.
            if (quantity != decimal.Truncate(quantity)) throw new FormatException("Riga " + rowNumber + ": quantità '" + Col(3) + "' non intera (la quantità deve essere un numero intero di MW)");
            decimal? price = null;
            // An empty price cell leaves price null, which makes a market order; a present price
            // must be positive.
            if (Col(4).Length > 0)
            {
                if (!ItNumber.TryParse(Col(4), out var p) || p <= 0) throw new FormatException("Riga " + rowNumber + ": prezzo '" + Col(4) + "' non valido (indicare un numero maggiore di zero, oppure lasciarlo vuoto per il prezzo di mercato)");
                price = p;
            }
            result.Add(new OrderLine(Col(0), Col(1), type, quantity, price, rowNumber));
        }
        return result;
    }

    // One order file line for the given operator code: company, product,
    // operation, quantity and price (empty for a market order).
    public static string FormatLine(string operatorCode, OrderLine o)
        => $"{operatorCode};{o.Product};{o.TypeText};{ItNumber.Format(o.Quantity)};{(o.Price is decimal p ? ItNumber.Format(p) : "")}";

    // Rewrites the order file: header line first, then the given lines as they
    // are, written as UTF-8 with a byte order mark.
    public static void Write(string path, IEnumerable<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllLines(path, new[] { Header }.Concat(lines), new System.Text.UTF8Encoding(true));
    }

    // Returns the data lines (excluding the header) verbatim, so callers can
    // round-trip / preserve their exact format when rewriting the file.
    public static List<string> ReadRawLines(string path)
    {
        if (!File.Exists(path)) return new List<string>();
        var all = File.ReadAllLines(path, System.Text.Encoding.UTF8);
        // Blank lines and lines starting with ';' are dropped, whatever delimiter the header uses.
        return all.Skip(1).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith(';')).ToList();
    }

    // Resolves a row's Company against the loaded operators: exact (case-insensitive)
    // match on the company Name or the operator Code, falling back to a case-insensitive
    // Name substring match. Throws with the row number if nothing (or nothing
    // unambiguous) matches.
    public static Operator ResolveCompany(string company, IReadOnlyList<Operator> operators, int row = 0)
    {
        // An exact match wins only if it is unique. Two exact matches fall through to the
        // substring search. An empty company matches every name there, so it resolves only when
        // there is a single operator.
        var exact = operators.Where(o => o.Name.Equals(company, StringComparison.OrdinalIgnoreCase)
                                      || o.Code.Equals(company, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1) return exact[0];
        var fuzzy = operators.Where(o => o.Name.Contains(company, StringComparison.OrdinalIgnoreCase)).ToList();
        if (fuzzy.Count == 1) return fuzzy[0];
        throw new FormatException($"Riga {row}: società '{company}' non trovata o ambigua (operatori disponibili: {string.Join(", ", operators.Select(o => o.Name))})");
    }
}
