/*
 * Runs the agent's command line against a fresh data root per test and checks the exit code, the
 * printed text and the files left on disk. Input and expected paths are built from AppPaths and
 * CompanyFolders and rebased onto the test's root with In, so the tests follow wherever those
 * classes place their folders. Most tests run a command twice, first as a dry or first run and
 * then as the real or repeated one, and compare the files between the two runs. The licence test
 * stands a local listener in for the server and checks that nothing connected to it.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using DaldaRia.Core;
using DaldaRia.Core.Caldera;
using DaldaRia.Core.Config;
using DaldaRia.Core.Orders;
using DaldaRia.Core.Setup;

namespace DaldaRia.Tests;

/// <summary>CalderaAgent started as a process (dotnet CalderaAgent.dll), each test with a
/// data root of its own.</summary>
public class AgentTests
{
    /// <summary>
    /// A header row and one order line, semicolon-separated with a decimal comma (30,5); several
    /// tests later search archives and copies for exactly that order line.
    /// </summary>
    private const string OrderText = "Societa;Prodotto;Operazione;Quantita;Prezzo\nOP1;MGP-2030-01-03;A;10;30,5\n";

    private static (int Code, string Output) Run(string home, params string[] args) => Harness.Agent(home, args);

    /// <summary>The same AppPaths location under another data root.</summary>
    private static string In(string home, string path) => Path.Combine(home, Path.GetRelativePath(AppPaths.Root, path));

    /// <summary>
    /// Creates the parent folders first, so a file can be dropped into a nested work, archive or
    /// company folder that a fresh root does not have yet; the path is returned so the test can
    /// check it after the run.
    /// </summary>
    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void UnknownCommand_PrintsUsage_Exit2()
    {
        var (code, output) = Run(TestHome.NewFolder(), "sconosciuto");
        Assert.Equal(2, code);
        Assert.Contains("Uso: CalderaAgent <comando>", output);
        // The usage text lists each command with its options; the scheduled-task test below also
        // reads this text to match task arguments against it.
        Assert.Contains("invia [--file F]", output);
    }

    [Fact]
    public void ScheduledTasks_StartTheAgentWithItsCommands()
    {
        // Task Scheduler XML puts every element in this namespace, so Descendants must be given
        // namespaced names or it finds nothing.
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var (_, usage) = Run(TestHome.NewFolder(), "sconosciuto");
        var tasks = ScheduledTasks.Definitions.ToDictionary(t => t.Name,
            t => XDocument.Parse(ScheduledTasks.BuildXml(t, "/opt/daldaria/CalderaAgent.exe", "utente")));
        // Single makes the test fail when a task has the element missing or repeated, not only
        // when its value differs.
        string Value(string task, string element) => tasks[task].Descendants(ns + element).Single().Value;

        // Each task's Arguments element holds one bare command; comparing whole sequences pins
        // both the commands and the number of tasks to four.
        Assert.Equal(new[] { "autorizza", "invia", "programmati", "backup" }, tasks.Keys.Select(k => Value(k, "Arguments")));
        // The two leading spaces and the trailing space match a command as it begins a usage line,
        // so every task must start a command the agent actually lists.
        Assert.All(tasks.Keys, k => Assert.Contains("  " + Value(k, "Arguments") + " ", usage));
        Assert.Equal("PT1M", Value("Ordini programmati", "Interval"));
        // ExecutionTimeLimit is an XML duration; XmlConvert turns it into a TimeSpan so the limit
        // can be compared with 30 minutes.
        Assert.True(XmlConvert.ToTimeSpan(Value("Offerte 17-29-58", "ExecutionTimeLimit")) > TimeSpan.FromMinutes(30));
    }

    [Fact]
    public void Backup_CopiesDataAndCompanyFolders_SecondRunSkipsUnchanged()
    {
        string home = TestHome.NewFolder(), dest = TestHome.NewFolder(), companyDest = TestHome.NewFolder();
        Write(Path.Combine(home, "Ditte.json"), """{"OP1":"Alfa Gas"}""");
        // The $$$ raw string keeps the JSON braces literal while {{{dest}}} is interpolated;
        // backup_societa maps the code OP1 to a destination of its own, and Ditte.json above names
        // OP1 "Alfa Gas".
        Write(Path.Combine(home, "config.json"), $$$"""{"backup_dir":"{{{dest}}}","backup_societa":{"OP1":"{{{companyDest}}}"}}""");
        Write(In(home, Path.Combine(AppPaths.Logs, "generale.log")), "riga generale");
        var work = Write(In(home, Path.Combine(AppPaths.Work, "msg.xml")), "<msg/>");
        Write(In(home, Path.Combine(AppPaths.Archive, "ord.txt")), OrderText);
        Write(In(home, Path.Combine(CompanyFolders.LogDir("Alfa Gas"), "alfa.log")), "riga alfa");

        Assert.Equal(0, Run(home, "backup", "--no-mail").Code);
        // In the destination the logs go under Log, work messages under Messaggi and the archive
        // under Ordini.
        var copy = Path.Combine(dest, "Log", "generale.log");
        Assert.Equal("riga generale", File.ReadAllText(copy));
        Assert.Equal("<msg/>", File.ReadAllText(Path.Combine(dest, "Messaggi", "msg.xml")));
        Assert.Equal(OrderText, File.ReadAllText(Path.Combine(dest, "Ordini", "ord.txt")));
        // A company's files go to its own destination, under Log and then a folder named after the
        // company name, not its code.
        Assert.Equal("riga alfa", File.ReadAllText(Path.Combine(companyDest, "Log", "Alfa Gas", "alfa.log")));

        // Unchanged source (same length and time): the copy is left as it is; a changed one is copied.
        var time = File.GetLastWriteTimeUtc(copy);
        // RIGA GENERALE has the same 13 characters as riga generale, and the old time is restored,
        // so length and time both match and only the content differs; if the second run leaves it,
        // the run decided from length and time without copying.
        File.WriteAllText(copy, "RIGA GENERALE");
        File.SetLastWriteTimeUtc(copy, time);
        // The work file grows from 6 to 16 characters and gets a new time, so the second run must
        // copy it again.
        File.WriteAllText(work, "<msg>nuovo</msg>");
        Assert.Equal(0, Run(home, "backup", "--no-mail").Code);
        Assert.Equal("RIGA GENERALE", File.ReadAllText(copy));
        Assert.Equal("<msg>nuovo</msg>", File.ReadAllText(Path.Combine(dest, "Messaggi", "msg.xml")));
    }

    [Fact]
    public void Importa_TakesSettings_AndWithOrdini_MovesPendingOrders()
    {
        string home = TestHome.NewFolder(), old = TestHome.NewFolder();
        // The old installation keeps its settings in Backup/settings.json; delta_prezzo is text
        // with a decimal comma, which must be read as 0.07.
        Write(Path.Combine(old, "Backup", "settings.json"), """{"operator_code":"OP1","delta_prezzo":"0,07"}""");
        var pending = Write(Path.Combine(old, AppPaths.OrdersDirName, AppPaths.OrdersFileName), "[]");
        var scheduled = Write(Path.Combine(old, AppPaths.OrdersDirName, AppPaths.ScheduledOrdersDirName, "q1.json"), "[1]");

        Assert.Equal(0, Run(home, "importa", "--da", old).Code);
        var cfg = ConfigStore.Load(Path.Combine(home, "config.json"));
        Assert.Equal(("OP1", 0.07m), (cfg.OperatorCode, cfg.PriceDelta));
        // Without --ordini the pending orders stay where they were in the old folder.
        Assert.True(File.Exists(pending));

        Assert.Equal(0, Run(home, "importa", "--da", old, "--ordini").Code);
        // With --ordini both the pending file and the scheduled one leave the old folder, and the
        // two lines below find their content unchanged under the new root.
        Assert.False(File.Exists(pending) || File.Exists(scheduled));
        Assert.Equal("[]", File.ReadAllText(In(home, AppPaths.StandardOrdersFile)));
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(In(home, AppPaths.ScheduledOrders), "q1.json")));
    }

    [Fact]
    public void DividiStorico_SplitsLogsAndArchive_ProvaMovesNothing()
    {
        var home = TestHome.NewFolder();
        Write(Path.Combine(home, "Ditte.json"), """{"OP1":"Alfa Gas","OP2":"Beta Energia"}""");
        // Each log line starts with a company code, and the split must send each line to that
        // company's log folder.
        Write(In(home, Path.Combine(AppPaths.Logs, "caldera_offers_20240102.log")), "OP1 riga alfa\nOP2 riga beta\n");
        var archive = Write(In(home, Path.Combine(AppPaths.Archive, "vecchio.csv")), OrderText);
        var alfaLog = In(home, Path.Combine(CompanyFolders.LogDir("Alfa Gas"), "caldera_offers_20240102.log"));
        // The expected archive copy is named vecchio.txt, although the source is vecchio.csv.
        var alfaArchive = In(home, Path.Combine(CompanyFolders.ArchiveDir("Alfa Gas"), "vecchio.txt"));
        // The offer's file name carries the code OP2, which maps to Beta Energia in Ditte.json.
        var offer = Write(In(home, Path.Combine(AppPaths.Work, "OFF_OP2_240102172958000.xml")), "<offerta/>");

        // A dry run with --prova: no company file may appear and no source may move.
        Assert.Equal(0, Run(home, "dividi-storico", "--prova").Code);
        Assert.False(File.Exists(alfaLog) || File.Exists(alfaArchive));
        Assert.True(File.Exists(archive) && File.Exists(offer));

        Assert.Equal(0, Run(home, "dividi-storico").Code);
        Assert.True(File.Exists(In(home, Path.Combine(CompanyFolders.WorkDir("Beta Energia"), Path.GetFileName(offer)))));
        // Only the OP1 line reaches the Alfa Gas log; the OP2 line goes elsewhere.
        Assert.Equal(["OP1 riga alfa"], File.ReadAllLines(alfaLog));
        Assert.Contains("OP1;MGP-2030-01-03;A;10;30,5", File.ReadAllLines(alfaArchive));
        Assert.False(File.Exists(archive) || File.Exists(offer));
    }

    [Fact]
    public void ProgrammatiProva_LaunchesDueFile_ArchivesLateOne()
    {
        var home = TestHome.NewFolder();
        var dir = In(home, AppPaths.ScheduledOrders);
        // One file is due 60 seconds from now and one is a minute late, so a single run sees one
        // of each.
        DateTime due = DateTime.Now.AddSeconds(60), late = DateTime.Now.AddMinutes(-1);
        var dueFile = Write(Path.Combine(dir, Schedule.CustomFileName(due, due.TimeOfDay)), OrderText);
        var lateFile = Write(Path.Combine(dir, Schedule.CustomFileName(late, late.TimeOfDay)), OrderText);

        Assert.Equal(0, Run(home, "programmati", "--prova").Code);
        Assert.False(File.Exists(dueFile) || File.Exists(lateFile));
        // The due file stays in the folder, renamed with its extension dropped and _INVIO.csv
        // appended.
        Assert.True(File.Exists(Path.ChangeExtension(dueFile, null) + "_INVIO.csv"));
        // This root has no Ditte.json, and the late file is expected in the archive folder named
        // after the code OP1 itself; Single also checks that nothing else is archived there.
        var archived = Assert.Single(Directory.GetFiles(In(home, CompanyFolders.ArchiveDir("OP1"))));
        Assert.StartsWith(Path.GetFileNameWithoutExtension(lateFile), Path.GetFileName(archived));
        Assert.Contains("OP1;MGP-2030-01-03;A;10;30,5", File.ReadAllLines(archived));
    }

    [Fact]
    public void InviaAndAutorizza_RefuseWithoutLicence_UploadNothing()
    {
        var home = TestHome.NewFolder();
        // Port 0 lets the system pick a free port; the listener never accepts, so any connection
        // the agent made would still be pending at the end.
        var caldera = new TcpListener(IPAddress.Loopback, 0);
        caldera.Start();
        try
        {
            var port = ((IPEndPoint)caldera.LocalEndpoint).Port;
            // The config points base_url at the listener and sets an operator but no licence.
            Write(Path.Combine(home, "config.json"), $$"""{"base_url":"http://127.0.0.1:{{port}}/","operator_code":"OP1"}""");
            var orders = Write(In(home, AppPaths.StandardOrdersFile), OrderText);

            var invia = Run(home, "invia", "--no-mail");
            Assert.Equal(1, invia.Code);
            Assert.Contains("ERRORE: Licenza non configurata", invia.Output);
            // A refused upload leaves the orders file in place.
            Assert.True(File.Exists(orders));

            var autorizza = Run(home, "autorizza", "--no-mail");
            Assert.Equal(1, autorizza.Code);
            Assert.Contains("ERRORE: Licenza non configurata", autorizza.Output);

            // No orders: only the 17:30 book, which also stops at the licence; exit 0.
            var empty = Write(Path.Combine(home, "vuoto.csv"), "Societa;Prodotto;Operazione;Quantita;Prezzo\n");
            var none = Run(home, "invia", "--file", empty, "--subito", "--no-mail");
            Assert.Equal(0, none.Code);
            Assert.Contains("Book delle 17:30 non registrato", none.Output);

            // 25:99 is not a valid time of day, so the run must fail with exit 1 before any
            // upload.
            var badTime = Run(home, "invia", "--alle", "25:99");
            Assert.Equal((1, true), (badTime.Code, badTime.Output.Contains("orario non leggibile")));
            Assert.False(caldera.Pending());
        }
        finally { caldera.Stop(); }
    }
}
