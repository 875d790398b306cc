using System.Text;

namespace DaldaRia.Core.Logging;

/// <summary>Registro di un'attività: un file al giorno per nome in AppPaths.Logs
/// (nome_yyyyMMdd.log). Le righe di una società vanno anche nella sua cartella
/// (CompanyFolders.LogDir); le righe generali in quelle di tutte le società impostate.</summary>
public sealed class FileLog(string name)
{
    private static readonly object Sync = new();
    private List<string> _companies = [];

    public event Action<string>? LineWritten;

    public string CurrentFile => Path.Combine(AppPaths.Logs, FileName);

    /// <summary>
    /// The name is rebuilt on every write, so a process running past midnight moves to the new
    /// day's file.
    /// </summary>
    private string FileName => $"{name}_{DateTime.Now:yyyyMMdd}.log";

    public void SetCompanies(string company) => SetCompanies([company]);

    /// <summary>
    /// Blanks are dropped and duplicates removed ignoring case, so no company folder gets a line
    /// twice.
    /// </summary>
    public void SetCompanies(IEnumerable<string> companies) =>
        _companies = companies.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public void Write(string line) => Append(line, _companies);

    public void WriteFor(string company, string line) => Append(line, [company]);

    private void Append(string line, IEnumerable<string> companies)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}";
        // The lock is static, shared by all FileLog instances in the process. It does not order
        // writes from other processes.
        lock (Sync)
        {
            Directory.CreateDirectory(AppPaths.Logs);
            File.AppendAllText(CurrentFile, text, Encoding.UTF8);
            foreach (var company in companies)
            {
                var dir = CompanyFolders.LogDir(company);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, FileName), text, Encoding.UTF8);
            }
        }
        // Raised outside the lock, after the line is on disk. An exception from a handler reaches
        // the caller of Write.
        LineWritten?.Invoke(line);
    }
}
