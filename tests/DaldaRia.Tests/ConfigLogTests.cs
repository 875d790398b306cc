/*
 * Tests config.json loading and updating, the daily log file with its per-company copies, and the
 * licence check's refusal when no company or key is configured. The config and log tests each use
 * a fresh temporary folder or a unique log name. The licence test overwrites the shared
 * AppPaths.ConfigFile and puts it back in its finally block.
 */
using System.Text.Json;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Licensing;
using DaldaRia.Core.Logging;

namespace DaldaRia.Tests;

/// <summary>Tests that read or write TestHome.Root (config.json, Logs) share this collection,
/// so they never run at the same time.</summary>
[CollectionDefinition("TestHome")]
public class TestHomeCollection;

/// <summary>
/// Membership in this collection matters because the licence test rewrites TestHome.Root's
/// config.json while it runs.
/// </summary>
[Collection("TestHome")]
public class ConfigLogTests
{
    // ---- ConfigStore + FlexibleDecimalConverter ----

    [Theory]
    [InlineData("0.07", 0.07)]
    [InlineData("\"0,07\"", 0.07)]
    [InlineData("\" 0.07 \"", 0.07)]
    [InlineData("\"\"", null)]
    [InlineData("null", null)]
    public void Load_reads_decimals_as_numbers_or_text_with_either_separator(string json, double? expected)
    {
        var path = Path.Combine(TestHome.NewFolder(), "config.json");
        // The JSON wraps the value in a line comment and a trailing comma, so Load must accept
        // both. The value is spliced in raw, so "\"0,07\"" becomes a JSON string with a comma
        // separator, and "\"\"" an empty string that must load as null.
        File.WriteAllText(path, "{ // commento\n \"delta_prezzo\": " + json + ",\n}");
        // InlineData cannot hold decimals, so the expected value arrives as double? and is cast to
        // decimal? here.
        Assert.Equal((decimal?)expected, ConfigStore.Load(path).PriceDelta);
    }

    [Fact]
    public void Load_rejects_a_decimal_that_is_neither_number_nor_text()
    {
        var path = Path.Combine(TestHome.NewFolder(), "config.json");
        // A JSON boolean where a decimal is expected must make Load throw, not fall back to a
        // default.
        File.WriteAllText(path, "{\"range_psv\": true}");
        Assert.Throws<JsonException>(() => ConfigStore.Load(path));
    }

    [Fact]
    public void Update_rewrites_the_change_keeping_other_and_unknown_keys()
    {
        // The "sub" folder does not exist yet, so the first Load below reads no file.
        var path = Path.Combine(TestHome.NewFolder(), "sub", "config.json");
        Assert.Equal(AppConfig.DefaultPsvRange, ConfigStore.Load(path).EffectivePsvRange); // no file: defaults
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{\"delta_prezzo\": \"0,07\", \"chiave_futura\": {\"a\": 1}}");

        // Update applies the change to the loaded config, saves it to path and returns the saved
        // config.
        var returned = ConfigStore.Update(c => c.PsvRange = 0.04m, path);

        Assert.Equal(0.04m, returned.PsvRange);
        var text = File.ReadAllText(path);
        Assert.Contains("\"0.04\"", text);                 // written as invariant text
        Assert.DoesNotContain("license_key_protetta", text); // nulls left out
        var back = ConfigStore.Load(path);
        // delta_prezzo, written in the file as "0,07" text, must survive the rewrite.
        Assert.Equal((0.04m, (decimal?)0.07m), (back.EffectivePsvRange, back.PriceDelta));
        // A key that AppConfig does not know is carried through Extra and written back.
        Assert.True(back.Extra!.ContainsKey("chiave_futura"));
    }

    // ---- FileLog ----

    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    [Fact]
    public void FileLog_writes_a_daily_file_and_each_companys_copy()
    {
        // Eight hex characters from a new Guid give each run its own log name inside the shared
        // AppPaths.Logs folder.
        var id = Guid.NewGuid().ToString("N")[..8];
        var log = new FileLog("test" + id);
        var seen = new List<string>();
        log.LineWritten += seen.Add;
        // Companies are set before writing because Write copies each line into every listed
        // company's log folder.
        log.SetCompanies(["Acme" + id, "Beta" + id]);

        log.Write("generale");
        // WriteFor goes to the main file and only to the named company, even though Gamma is not
        // in the list.
        log.WriteFor("Gamma" + id, "solo gamma");

        var file = $"test{id}_{DateTime.Now:yyyyMMdd}.log";
        Assert.Equal(Path.Combine(AppPaths.Logs, file), log.CurrentFile);
        Assert.Equal(["generale", "solo gamma"], seen);
        // Two lines in the main file: one from Write and one from WriteFor.
        Assert.Equal(2, File.ReadAllLines(log.CurrentFile).Length);
        string Company(string c) => Read(Path.Combine(CompanyFolders.LogDir(c + id), file));
        Assert.Contains("generale", Company("Acme"));
        Assert.Contains("generale", Company("Beta"));
        Assert.DoesNotContain("solo gamma", Company("Acme"));
        Assert.Contains("solo gamma", Company("Gamma"));
        Assert.DoesNotContain("generale", Company("Gamma"));
    }

    [Fact]
    public void FileLog_companies_drop_blanks_and_case_repeats()
    {
        var id = Guid.NewGuid().ToString("N")[..8];
        var log = new FileLog("test" + id);
        // The same name in another case is dropped and the blank name is ignored, so only one
        // company folder gets a copy.
        log.SetCompanies(["Acme" + id, "ACME" + id, " "]);
        log.Write("una volta");

        var file = $"test{id}_{DateTime.Now:yyyyMMdd}.log";
        Assert.Single(File.ReadAllLines(Path.Combine(CompanyFolders.LogDir("Acme" + id), file)));
        Assert.False(File.Exists(Path.Combine(CompanyFolders.LogDir(" "), file)));
        // On Windows paths differing only in case name the same folder, so this check runs only
        // elsewhere.
        if (!OperatingSystem.IsWindows()) Assert.False(Directory.Exists(CompanyFolders.LogDir("ACME" + id)));
    }

    // ---- LicenseService ----

    [Theory]
    [InlineData(null)]   // nothing configured
    [InlineData("  ")]
    [InlineData("ACME")] // company but no key
    public async Task License_refuses_without_company_and_key(string? company)
    {
        // The shared config is saved first so the finally block can restore it, or delete it if
        // there was none.
        var before = File.Exists(AppPaths.ConfigFile) ? File.ReadAllText(AppPaths.ConfigFile) : null;
        File.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(new Dictionary<string, string?>
            { ["license_cod_societa"] = company }));
        try
        {
            var r = await new LicenseService().CheckFromConfigAsync();
            Assert.False(r.Valid);
            // The expected text goes through Lang.T, so it matches whichever language is active.
            Assert.Equal(Lang.T("Licenza non configurata", "Licence not configured"), r.Message); // the server was not asked
            // The reported company is trimmed, and null becomes "": null and "  " both give "".
            Assert.Equal(company?.Trim() ?? "", r.Company);
        }
        finally
        {
            if (before is null) File.Delete(AppPaths.ConfigFile);
            else File.WriteAllText(AppPaths.ConfigFile, before);
        }
    }
}
