using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Operations;

/// <summary>Wysłany plik czekający na wynik z GME (odpowiedź OUT w CalderaResponse).</summary>
public sealed class PendingResult
{
    public string MessageId { get; set; } // InId — uzupełniany po dopasowaniu wyniku
    public string FileName { get; }       // identyfikuje wpis przed nadaniem InId
    public CalderaResponse? Response { get; set; }
    /// <summary>
    /// Completion is derived: assigning any non-null Response marks this entry done.
    /// </summary>
    public bool Done => Response != null;

    public PendingResult(string messageId, string fileName) { MessageId = messageId; FileName = fileName; }
}
