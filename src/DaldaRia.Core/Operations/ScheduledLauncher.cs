using App.Text;
using DaldaRia.Core.Config;
using DaldaRia.Core.Logging;
using DaldaRia.Core.Notifications;
using DaldaRia.Core.Orders;
namespace DaldaRia.Core.Operations;
public static class ScheduledLauncher {
  private static readonly TimeSpan CustomTimeGrace = TimeSpan.FromMinutes(10.0);
  public static async Task RunAsync(Func<string, TimeSpan, int> launch, bool dryRun = false, CancellationToken ct = default(CancellationToken)) {
    if (!Directory.Exists(AppPaths.ScheduledOrders))
    return;
    FileLog log = new FileLog(StringTable.CachedText163());
    DateTime now = DateTime.Now;
    string[] files = Directory.GetFiles(AppPaths.ScheduledOrders, StringTable.CachedText197());
    foreach (var file in files) {
      try {
        await ProcessFileAsync(file, now, launch, dryRun, log, ct);
      } catch (Exception ex) when (!(ex is OperationCanceledException)) {
        log.Write(StringTable.CachedText1026() + Path.GetFileName(file) + StringTable.CachedText140() + ex.Message);
      }
    }
  }
  private static async Task ProcessFileAsync(string filePath, DateTime runStart, Func<string, TimeSpan, int> launch, bool dryRun, FileLog log, CancellationToken token) {
    (DateTime Due, bool CustomTime)? parsed = Schedule.ParseCustomFileName(Path.GetFileName(filePath));
    if (!parsed.HasValue)
    return;
    DateTime due = parsed.GetValueOrDefault().Due;
    bool customTime = parsed.GetValueOrDefault().CustomTime;
    string dueText = due.ToString(StringTable.CachedText973());
    if (customTime) {
      if (runStart - due < CustomTimeGrace)
      return;
      string archived = ArchiveOrder(filePath, StringTable.CachedText993());
      log.Write(StringTable.CachedText994() + dueText + StringTable.CachedText995() + CustomTimeGrace.TotalMinutes.ToString(StringTable.GetString524()) + StringTable.CachedText996() + archived + StringTable.CachedText997());
      if (Lang.IsEnglish)
      await NotifyAsync(log, dryRun, StringTable.CachedText998() + dueText + StringTable.CachedText999(), new string[4] {
        StringTable.CachedText1000() + dueText + StringTable.CachedText1001(),
        StringTable.CachedText62(),
        StringTable.CachedText1002(),
        StringTable.CachedText1003() + archived
      }, token);
      else
      await NotifyAsync(log, dryRun, StringTable.CachedText1004() + dueText + StringTable.CachedText1005(), new string[4] {
        StringTable.CachedText1006() + dueText + StringTable.CachedText1007(),
        StringTable.CachedText62(),
        StringTable.CachedText1008(),
        StringTable.CachedText1009() + archived
      }, token);
      return;
    }

    TimeSpan untilDue = due - runStart;
    if (due.Date < runStart.Date || untilDue < Schedule.MinPrep) {
      List<string> orderLines = OrderFile.ReadRawLines(filePath);
      string archived = ArchiveOrder(filePath, StringTable.CachedText1010());
      log.Write(StringTable.CachedText994() + dueText + StringTable.CachedText1011() + due.ToString(StringTable.CachedText93()) + StringTable.CachedText1012() + archived);
      if (Lang.IsEnglish)
      await NotifyAsync(log, dryRun, StringTable.CachedText998() + dueText + StringTable.CachedText1013(), [
        StringTable.CachedText1000() + dueText + StringTable.CachedText1014() + due.ToString(StringTable.CachedText93()) + StringTable.CachedText1015(),
        StringTable.CachedText1016(),
        StringTable.CachedText62(),
        .. orderLines,
        StringTable.CachedText62(),
        StringTable.CachedText1003() + archived
      ], token);
      else
      await NotifyAsync(log, dryRun, StringTable.CachedText1004() + dueText + StringTable.CachedText1017(), [
        StringTable.CachedText1006() + dueText + StringTable.CachedText1011() + due.ToString(StringTable.CachedText93()) + StringTable.CachedText1018(),
        StringTable.CachedText1019(),
        StringTable.CachedText62(),
        .. orderLines,
        StringTable.CachedText62(),
        StringTable.CachedText1009() + archived
      ], token);
      return;
    }

    if (untilDue > Schedule.LaunchLead)
    return;
    string launchedPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + StringTable.CachedText1020());
    File.Move(filePath, launchedPath);
    int result = launch(launchedPath, due.TimeOfDay);
    log.Write(StringTable.CachedText1021() + (dryRun ? StringTable.CachedText1022() : StringTable.CachedText62()) + StringTable.CachedText1023() + dueText + StringTable.CachedText1024() + launchedPath + StringTable.CachedText1025() + result + StringTable.CachedText67());
  }
  private static string ArchiveOrder(string path, string label) {
    string baseName = Path.GetFileNameWithoutExtension(path).Replace(StringTable.GetString500(), StringTable.CachedText62());
    string separator = StringTable.CachedText58();
    string folderName = baseName + separator + label + separator + DateTime.Now.ToString(StringTable.GetString437());
    return string.Join(StringTable.CachedText141(), CompanyFolders.ArchiveOrders(path, folderName));
  }
  private static async Task NotifyAsync(FileLog log, bool dryRun, string subject, IEnumerable<string> lines, CancellationToken token) {
    if (dryRun) {
      log.Write(StringTable.CachedText1027() + subject);
      return;
    }

    string text = await Mailer.SendAsync(ConfigStore.Load().Mail, subject, string.Join(StringTable.GetString514(), lines), [log.CurrentFile], token);
    log.Write(StringTable.CachedText790() + text);
  }
}
