using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ClosedXML.Excel;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Orders;
using ScottPlot;
using Line = DaldaRia.Core.Orders.OrderLine;

namespace DaldaRia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null is shown as "-" in tables, while F gives an empty string.
    /// </summary>
    static string N(decimal? v) => v.HasValue ? ItNumber.Format(v.Value) : "-";

    void OnTimerTick(object? sender, EventArgs e) => OnTimer();

    async void OnConnect(object sender, RoutedEventArgs e) => await ConnectAsync();

    async void OnStartupUpdateCheck(object sender, RoutedEventArgs e)
    {
        // ritardo per non rallentare l'apertura della finestra
        await Task.Delay(TimeSpan.FromSeconds(4));
        await Updater.CheckAndOfferAsync(this, false, Updater.BlockReason, Log);
    }

    /// <summary>Direzione del movimento rispetto al prezzo precedente: su/giù, altrimenti resta quella precedente.</summary>
    static string DirAgainst(decimal? v, decimal? old, string prevDir) =>
        v is not null && old is not null
            ? v > old ? "up" : v < old ? "down" : prevDir
            : "";

    static string F(decimal? d) => d.HasValue ? ItNumber.Format(d.Value) : "";

    /// <summary>Prezzo in stile GME (1.499, senza decimali).</summary>
    static string P1(decimal? d) => d.HasValue ? d.Value.ToString("#,##0", It) : "-";

    /// <summary>Converte una riga della tabella ordini in <see cref="Line"/>: prezzo vuoto significa prezzo di riferimento.</summary>
    static Line? ToLine(OrderRowVm r)
    {
        // Without company, product or side the row cannot become a line.
        if (string.IsNullOrEmpty(r.Societa) || string.IsNullOrEmpty(r.Prodotto) || r.Side is null)
            return null;
        decimal? price = null;
        // A blank price means the reference price. Text that fails to parse rejects the row
        // instead.
        if (!string.IsNullOrWhiteSpace(r.Prezzo))
        {
            if (!ItNumber.TryParse(r.Prezzo, out var p))
                return null;
            price = p;
        }
        // Any side other than 'A' becomes 'V'. The quantity is always 1.
        return new Line(r.Societa!, r.Prodotto!, r.Side == 'A' ? 'A' : 'V', 1m, price, 0);
    }

    private sealed record ValidatedOrders(List<string> Lines, List<string> Csv, List<(string Operator, string Name, decimal? Exposure)> Items);
}
