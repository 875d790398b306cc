using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Caldera;

namespace DaldaRia.Core.Operations;

/// <summary>Odpytuje CALDERA o wyniki GME dla wysłanych plików, dopóki wszystkie nie mają odpowiedzi albo nie skończą się próby. Wyniki dopasowujemy po InId albo po nazwie pliku.</summary>
public static class GmeResults
{
    /// <summary>items: wysłane pliki (do zaktualizowania InId/Response).</summary>
    public static async Task WaitAsync(CalderaSession session, IReadOnlyList<PendingResult> items, FileLog log, int fastPolls = 10, int fastDelayMs = 600, int maxPolls = 30, CancellationToken ct = default)
    {
        // Stops when every item is done or after maxPolls attempts.
        for (int attempt = 0; attempt < maxPolls && items.Any(p => !p.Done); attempt++)
        {
            // Waits before every poll, including the first. With the defaults that is 10 × 0.6 s,
            // then 3 s per poll, about 66 s at most.
            await Task.Delay(attempt < fastPolls ? fastDelayMs : 3000, ct);
            List<CalderaMessage> messages;
            // A failed fetch uses up an attempt without updating anything.
            try { messages = await CalderaApi.GetMessagesAsync(session, DateTime.Today, ct); }
            catch (CalderaException ex) { log.Write("Wyniki GME: " + ex.Message); continue; }
            foreach (var p in items.Where(p => !p.Done))
            {
                // Only messages with an OutId count as answered. Matching uses InId once it is
                // known, otherwise the file name.
                var item = messages.FirstOrDefault(m => m.OutId.Length > 0 && (p.MessageId.Length > 0 ? m.InId == p.MessageId : m.FileName == p.FileName));
                if (item == null) continue;
                // Storing the InId makes later polls match by id.
                p.MessageId = item.InId;
                p.Response = await CalderaApi.GetResponseAsync(session, item.OutId, ct);
                if (!p.Response.Accepted && p.Response.Reason == "Sesja wygasła")
                {
                    // Clearing AuthSession stops the next authorization check from
                    // short-circuiting on the stored session.
                    ConfigStore.Update(c => c.AuthSession = null);
                    log.Write("Wyniki GME: sesja MGWAxx wygasła — wymagane ponowne logowanie.");
                }
            }
        }
    }
}
