using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Config;
using DaldaRia.Core.Operations;
using DaldaRia.Core.Orders;
using DaldaRia.Core.SmartCard;

namespace DaldaRia.Agent;

internal static partial class Program
{
    /// <summary>Invia gli ordini del file all'orario indicato (standard 17:29:58 ora GME) o subito,
    /// registra il book delle 17:30 e segue gli abbinamenti per 30 minuti, con la chiusura nel
    /// range PSV per un invio a orario. Senza ordini registra solo il book delle 17:30.</summary>
    private static async Task<int> InviaAsync(Args a)
    {
        var log = Log("caldera_offers");
        var file = a.Value("file") ?? AppPaths.StandardOrdersFile;
        TimeSpan? at = a.Has("subito") ? null
            : a.Has("alle") ? Schedule.ParseTime(a.Required("alle")) ?? throw new ArgumentException("orario non leggibile: --alle " + a.Value("alle"))
            : Schedule.StandardSendTime;
        var dry = a.Has("prova");
        var noMail = a.Has("no-mail");
        log.Write($"=== Invio ordini CALDERA: {file}, {(at is { } t ? $"alle {t:hh\\:mm\\:ss}" : "subito")}{(dry ? ", PROVA senza invio" : "")} ===");
        var orders = a.Has("file") || File.Exists(file) ? OrderFile.Read(file) : [];
        if (orders.Count == 0)
        {
            log.Write("Nessun ordine da inviare: si registra solo il book delle 17:30");
            await RecordBookOnlyAsync(log);
            return 0;
        }

        await CheckLicenseAsync(log);
        var cfg = ConfigStore.Load();
        using var client = await CalderaClient.ConnectAsync(cfg);
        using var signer = new SignerHost();
        var sendAt = at is { } s ? DateTime.Today + s : DateTime.Now;
        // Il book delle 17:30 va letto mentre l'invio attende ancora gli esiti GME: parte prima.
        var book = !dry && sendAt < DateTime.Today + Book1730.Times[0]
            ? Book1730.RecordAsync(client.Main, DateTime.Today, Book1730.Times[0], log.Write)
            : Task.CompletedTask;
        var (ok, results) = await new OfferSender(client, signer, log).RunAsync(orders, new OfferRunOptions
        {
            OrdersFile = file,
            SendAt = at,
            DryRun = dry,
            NoMail = noMail,
            Description = at is { } d
                ? Lang.T($"invio delle {d:hh\\:mm\\:ss} ({Path.GetFileName(file)})", $"send at {d:hh\\:mm\\:ss} ({Path.GetFileName(file)})")
                : Lang.T($"invio immediato ({Path.GetFileName(file)})", $"immediate send ({Path.GetFileName(file)})")
        });
        if (!dry)
            await Task.WhenAll(book, new PsvCloser(client, signer, log).FollowAsync(
                results, at is not null && cfg.EffectivePsvClose, sendAt.AddMinutes(30), noMail));
        return ok ? 0 : 1;
    }
}
