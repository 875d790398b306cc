namespace DaldaRia.Core.Caldera;

/// <summary>Una risposta di CALDERA che non si può usare, o un'operazione rifiutata.</summary>
public class CalderaException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>CALDERA ha risposto con uno stato HTTP di errore.</summary>
public sealed class CalderaHttpException(int status, string message) : CalderaException(message)
{
    /// <summary>
    /// The numeric HTTP status from SendAsync, such as 500.
    /// </summary>
    public int Status { get; } = status;
}
