/*
 * Maps the lowercase JSON fields describing an available update onto properties, with empty
 * defaults so missing fields don't leave nulls.
 */
using System.Text.Json.Serialization;

namespace DaldaRia.Core.Updates;

/// Descrizione di un aggiornamento disponibile.
public sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// Size stays 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = [];
}
