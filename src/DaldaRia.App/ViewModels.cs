using System.ComponentModel;
using System.Runtime.CompilerServices;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;

namespace DaldaRia.App;

// View models: thin wrappers read by the XAML. No MVVM framework: INotifyPropertyChanged by hand.

/// <summary>Base with the boilerplate <see cref="INotifyPropertyChanged"/> bookkeeping.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false without raising PropertyChanged. IsChecked relies on this
        // to fire CheckedChanged only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The name comes from CallerMemberName, so it is the calling property's name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

/// <summary>One best-bids row of one product (buy and sell side). Read-only grid.
/// The up/down direction of the last change is shown as an arrow next to the price.</summary>
public sealed class BookRowVm
{
    public string PrezzoAcqT => PrezzoAcq + Arrow(AcqDir);
    public string PrezzoVendT => PrezzoVend + Arrow(VendDir);
    /// <summary>
    /// Any value other than "up" or "down" shows no arrow.
    /// </summary>
    private static string Arrow(string d) => d == "up" ? " ▲" : d == "down" ? " ▼" : "";
    public string Prodotto { get; init; } = "";
    public string QtaAcq { get; init; } = "";
    public string PrezzoAcq { get; init; } = "";
    public string QtaVend { get; init; } = "";
    public string PrezzoVend { get; init; } = "";
    /// <summary>"up" / "down" / "" — compare with the previous value of the same cell.</summary>
    public string AcqDir { get; init; } = "";
    public string VendDir { get; init; } = "";
}

/// <summary>A tradeable company with its code, for the company combo. <see cref="Name"/> / <see cref="Code"/>
/// feed the combo template; <see cref="IsChecked"/> starts checked.</summary>
public sealed class CompanyVm : Observable
{
    private bool _checked;
    /// <summary>
    /// The field is set directly, so construction raises neither PropertyChanged nor
    /// CheckedChanged.
    /// </summary>
    public CompanyVm(string name, string code) { _checked = true; Name = name; Code = code; }
    public string Name { get; }
    public string Code { get; }
    public bool IsChecked
    {
        get => _checked;
        set { if (Set(ref _checked, value)) CheckedChanged?.Invoke(); }
    }

    public event Action? CheckedChanged;
}

/// <summary>One editable ORDINI row. Keeps a start-of-edit snapshot so an edit can be cancelled.</summary>
public sealed class OrderRowVm : Observable, IEditableObject
{
    private string _societa;
    private string _prodotto;
    private string _quantita;
    private string _prezzo;
    private string _impegno;
    /// <summary>
    /// The snapshot does not include Impegno, so CancelEdit leaves it as edited.
    /// </summary>
    private (string Societa, string Prodotto, string Operazione, string Quantita, string Prezzo)? _before;

    /// <summary>Buy side word in the interface language.</summary>
    public static string Buy => Lang.T("Acquisto", "Buy");
    /// <summary>Sell side word in the interface language — see <see cref="Buy"/>.</summary>
    public static string Sell => Lang.T("Vendita", "Sell");

    public void BeginEdit()
    {
        // ??= keeps the first snapshot if BeginEdit is called again during the same edit, so
        // cancel returns to the true start state.
        _before ??= (_societa, _prodotto, _operazione, _quantita, _prezzo);
    }
    public void EndEdit() => _before = null;
    public void CancelEdit()
    {
        // Cancel with no edit in progress does nothing.
        if (_before is not { } snapshot) return;
        // Restoring through the setters raises PropertyChanged, so the grid shows the old values.
        Societa = snapshot.Societa;
        Prodotto = snapshot.Prodotto;
        Operazione = snapshot.Operazione;
        Quantita = snapshot.Quantita;
        Prezzo = snapshot.Prezzo;
        _before = null;
    }

    public string Societa { get => _societa; set => Set(ref _societa, value); }
    public string Prodotto { get => _prodotto; set => Set(ref _prodotto, value); }
    /// <summary>Side word: <see cref="Buy"/> or <see cref="Sell"/>.</summary>
    public string Operazione { get => _operazione; set => Set(ref _operazione, value); }
    /// <summary>Sell → 'V' / Buy → 'A'; null for any other side word.</summary>
    public char? Side => _operazione switch { var s when s == Buy => 'A', var s when s == Sell => 'V', _ => null };

    public string Quantita { get => _quantita; set => Set(ref _quantita, value); }
    public string Prezzo { get => _prezzo; set => Set(ref _prezzo, value); }
    public string Impegno { get => _impegno; set => Set(ref _impegno, value); }
    /// <summary>
    /// New rows start on the buy side.
    /// </summary>
    private string _operazione = Buy;
}

/// <summary>One guarantee line with its pre-rendered text fragments.</summary>
public sealed record GuaranteeVm(string Societa, string GaranziaT, string EsposizioneT, string CapienzaT, string ProgrammatiT, string DisponibileT);

/// <summary>One market trade row (trade list grid, its summary and Excel export).</summary>
public sealed record TradeVm(DateTime Time, string Prodotto, decimal Quantita, decimal Prezzo)
{
    public string Ora => Time.ToString("HH:mm:ss");
    public string QuantitaT => ItNumber.Format(Quantita);
    public string PrezzoT => ItNumber.Format(Prezzo);
    /// <summary>Cash value of the trade: price × quantity × 24, shown as a thousands-grouped whole number.</summary>
    public decimal Controvalore => Quantita * Prezzo * 24;
    public string ControvaloreT => Controvalore.ToString("#,##0", ItNumber.It);
}

/// <summary>One scheduled-order grid row: a read-only, flattened view of a queued order.</summary>
public sealed record ScheduledVm(string Orario, string Path, string Societa, string Prodotto, string Operazione, string Quantita, string Prezzo);
