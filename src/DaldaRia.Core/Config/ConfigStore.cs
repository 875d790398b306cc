using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaRia.Core.Config;

/// <summary>Convertitore decimale permissivo: accetta numeri JSON o stringhe, anche con la virgola come separatore.</summary>
public sealed class FlexibleDecimalConverter : JsonConverter<decimal?>
{
    /// <summary>
    /// A number token is read directly. In a string a comma becomes the decimal point, so "0,05"
    /// gives 0.05. A blank string gives null, and a string that still does not parse throws.
    /// </summary>
    public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return reader.GetDecimal();
            case JsonTokenType.String:
                var s = reader.GetString();
                return string.IsNullOrWhiteSpace(s)
                    ? null
                    : decimal.Parse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture);
            default:
                throw new JsonException($"Valore numerico non valido nel file di configurazione (token JSON {reader.TokenType})");
        }
    }

    public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            // Written as an invariant string such as "0.05", which Read accepts back.
            writer.WriteStringValue(value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

/// <summary>Persistenza del file di configurazione.</summary>
public static class ConfigStore
{
    /// <summary>
    /// Null properties are omitted when writing. Comments and trailing commas are tolerated because
    /// the file may be edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// A missing file gives defaults. Load takes no lock; only Update does.
    /// </summary>
    public static AppConfig Load(string? path = null)
    {
        path ??= AppPaths.ConfigFile;
        if (!File.Exists(path))
            return new AppConfig();
        // Il file resta aperto in condivisione per non bloccare scritture concorrenti.
        string json;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8))
        {
            json = reader.ReadToEnd();
        }
        var config = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new AppConfig();
        // A plain "pin" key is dropped from the extension data so the next Update does not write
        // it back. The PIN is only read from pin_protetto.
        config.Extra?.Remove("pin");
        return config;
    }

    /// <summary>Rilettura + modifica (callback) + riscrittura atomica sotto un file di lock,
    /// in modo da non perdere scritture concorrenti.</summary>
    public static AppConfig Update(Action<AppConfig> change, string? path = null)
    {
        path ??= AppPaths.ConfigFile;
        // The directory must exist before the lock file can be created in it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var lockFile = AcquireLock(path + ".lock"))
        {
            // Re-read under the lock, so changes another process saved since the caller's own load
            // are kept.
            var cfg = Load(path);
            change(cfg);
            // scrittura su tmp + replace: niente file troncato se il processo muore a metà
            var tmp = path + ".tmp";
            File.WriteAllText(tmp,
                JsonSerializer.Serialize(cfg, JsonOptions), new System.Text.UTF8Encoding(false));
            // Replaces the target in one step, so readers see either the old or the new file.
            File.Move(tmp, path, overwrite: true);
            return cfg;
        }
    }

    // Lock esclusivo con tentativi per al massimo 10 secondi: il processo lo tiene il solo tempo
    // di rileggere, modificare e riscrivere il config. FileShare.None impone l'esclusione a livello di file.
    private static FileStream AcquireLock(string lockPath)
    {
        // After 10 seconds the IOException is no longer caught and reaches the caller. The lock
        // file is never deleted; only the open handle matters.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
        }
    }
}
