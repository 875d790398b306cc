/*
 * Scans the scheduled-orders folder and, for each order file whose name parses to a due time,
 * either leaves it for a later run, launches it, or archives it and sends a mail notice. RunAsync
 * reads the clock once and hands that instant to ProcessFileAsync for every file, so all files in
 * a run are judged against the same moment. A file that is due soon is renamed with an "_INVIO"
 * suffix and that renamed path is passed to the caller's launch delegate. Archiving and notifying
 * share one FileLog, whose current file is attached to each mail.
 */
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.Orders;
namespace DaldaRia.Core.Operations;
public static class ScheduledLauncher {
  /// <summary>
  /// A launched file still present this long after its due time is archived as not completed.
  /// </summary>
  private static readonly TimeSpan CustomTimeGrace = TimeSpan.FromMinutes(10.0);
  public static async Task RunAsync(Func<string, TimeSpan, int> launch, bool dryRun = false, CancellationToken ct = default) {
    if (!Directory.Exists(AppPaths.ScheduledOrders))
      return;
    FileLog log = new FileLog("caldera_programmati");
    // Taken once, before the loop, so a slow file does not shift the timing of later ones.
    DateTime now = DateTime.Now;
    string[] files = Directory.GetFiles(AppPaths.ScheduledOrders, "ordini_*.csv");
    foreach (var file in files) {
      try {
        // A failure on one file is logged and the loop moves on; only cancellation stops the whole
        // run.
        await ProcessFileAsync(file, now, launch, dryRun, log, ct);
      } catch (Exception ex) when (ex is not OperationCanceledException) {
        log.Write("Errore sul file programmato " + Path.GetFileName(file) + ": " + ex.Message);
      }
    }
  }
  private static async Task ProcessFileAsync(string filePath, DateTime runStart, Func<string, TimeSpan, int> launch, bool dryRun, FileLog log, CancellationToken token) {
    (DateTime Due, bool Launched)? parsed = Schedule.ParseCustomFileName(Path.GetFileName(filePath));
    // Files whose name does not parse are left where they are.
    if (!parsed.HasValue)
      return;
    DateTime due = parsed.Value.Due;
    bool launched = parsed.Value.Launched;
    string dueText = due.ToString("HH:mm:ss");
    if (launched) {
      // For example, due 09:00 and checked at 09:05 gives 5 minutes, under the grace, so nothing
      // happens; at 09:10 or later the file is archived.
      if (runStart - due < CustomTimeGrace)
        return;
      string archived = ArchiveOrder(filePath, "non_concluso");
      log.Write("Invio programmato delle " + dueText + " lanciato ma non concluso dopo " + CustomTimeGrace.TotalMinutes.ToString("0") + " minuti: file archiviato in " + archived + ". Controllare il log dell'invio e le offerte su CALDERA.");
      if (Lang.IsEnglish)
        await NotifyAsync(log, dryRun, "[CALDERA] Scheduled send at " + dueText + ": NOT completed", new[] {
          "The scheduled send at " + dueText + " was started, but 10 minutes later its order file was still waiting: the send may not have taken place.",
          "",
          "Check the offers on CALDERA and the attached log before sending again.",
          "File archived in: " + archived
        }, token);
      else
        await NotifyAsync(log, dryRun, "[CALDERA] Invio programmato delle " + dueText + ": NON concluso", new[] {
          "L'invio programmato delle " + dueText + " è stato lanciato, ma dopo 10 minuti il file degli ordini era ancora in attesa: l'invio potrebbe non essere avvenuto.",
          "",
          "Controllare le offerte su CALDERA e il log allegato prima di inviare di nuovo.",
          "File archiviato in: " + archived
        }, token);
      return;
    }

    TimeSpan untilDue = due - runStart;
    // A due time on an earlier day, or less than MinPrep away (negative if already past), counts
    // as expired.
    if (due.Date < runStart.Date || untilDue < Schedule.MinPrep) {
      // Read before archiving, because archiving moves the file away from this path.
      List<string> orderLines = OrderFile.ReadRawLines(filePath);
      string archived = ArchiveOrder(filePath, "scaduto");
      log.Write("Invio programmato delle " + dueText + " del " + due.ToString("dd/MM/yyyy") + " non inviato (orario già passato): file archiviato in " + archived);
      if (Lang.IsEnglish)
        await NotifyAsync(log, dryRun, "[CALDERA] Scheduled send at " + dueText + ": NOT sent (time passed)", [
          "The scheduled send at " + dueText + " on " + due.ToString("dd/MM/yyyy") + " was NOT carried out: the time had already passed (or was too close) when the scheduler checked it.",
          "Orders in the file:",
          "",
          .. orderLines,
          "",
          "File archived in: " + archived
        ], token);
      else
        await NotifyAsync(log, dryRun, "[CALDERA] Invio programmato delle " + dueText + ": NON inviato (orario passato)", [
          "L'invio programmato delle " + dueText + " del " + due.ToString("dd/MM/yyyy") + " NON è stato eseguito: l'orario era già passato (o troppo vicino) al controllo dei programmati.",
          "Ordini contenuti nel file:",
          "",
          .. orderLines,
          "",
          "File archiviato in: " + archived
        ], token);
      return;
    }

    // Too early to launch; a later run checks this file again.
    if (untilDue > Schedule.LaunchLead)
      return;
    string launchedPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_INVIO.csv");
    // If the rename throws, launch is never called and RunAsync logs the error.
    File.Move(filePath, launchedPath);
    int pid = launch(launchedPath, due.TimeOfDay);
    log.Write("Lanciato" + (dryRun ? " (prova)" : "") + " l'invio programmato delle " + dueText + " con il file " + launchedPath + " (PID " + pid + ")");
  }
  private static string ArchiveOrder(string path, string label) {
    // Removing "_INVIO" gives launched and unlaunched files the same base name, followed by the
    // label and the archive time.
    string baseName = Path.GetFileNameWithoutExtension(path).Replace("_INVIO", "");
    string archiveName = baseName + "_" + label + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
    // The result is joined with commas because it can hold more than one destination.
    return string.Join(", ", CompanyFolders.ArchiveOrders(path, archiveName));
  }
  private static async Task NotifyAsync(FileLog log, bool dryRun, string subject, IEnumerable<string> lines, CancellationToken token) {
    // In a dry run only the subject is logged and no mail goes out.
    if (dryRun) {
      log.Write("Prova, mail non inviata: " + subject);
      return;
    }

    // The mail body joins the lines with CRLF, and the text returned by SendAsync is logged.
    string text = await Mailer.SendAsync(ConfigStore.Load().Mail, subject, string.Join("\r\n", lines), [log.CurrentFile], token);
    log.Write("Mail: " + text);
  }
}
