/*
 * Describes the settings file as a JSON object in which each property maps to a fixed snake_case
 * key, and nullable properties stay null when their key is missing. The Effective* properties are
 * marked JsonIgnore, so they are never written; they turn missing or out-of-range values into
 * built-in defaults. Mail settings are a nested object with their own defaults, and any
 * unrecognised key is collected in Extra.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldaRia.Core.Config;

public sealed class AppConfig
{
    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = "https://caldera.mercatoelettrico.org";

    [JsonPropertyName("auth_cert_thumbprint")]
    public string? AuthCertThumbprint { get; set; }

    [JsonPropertyName("sign_cert_thumbprint")]
    public string? SignCertThumbprint { get; set; }

    [JsonPropertyName("operator_code")]
    public string? OperatorCode { get; set; }

    [JsonPropertyName("license_cod_societa")]
    public string? LicenseCompanyCode { get; set; }

    [JsonPropertyName("license_key_protetta")]
    public string? LicenseKeyProtected { get; set; }

    [JsonPropertyName("license_cache")]
    public string? LicenseCache { get; set; }

    /// <summary>
    /// Base64 text produced by the DPAPI protection in Secrets; Secrets.RequirePin decrypts it and
    /// throws when it is missing.
    /// </summary>
    [JsonPropertyName("pin_protetto")]
    public string? PinProtected { get; set; }

    [JsonPropertyName("auth_sessione")]
    public string? AuthSession { get; set; }

    /// <summary>
    /// FlexibleDecimalConverter reads a JSON number or a string such as "0,05" (the comma becomes a
    /// dot) and treats a blank string as null. It writes the value back as an invariant-culture
    /// string.
    /// </summary>
    [JsonPropertyName("delta_prezzo")]
    [JsonConverter(typeof(FlexibleDecimalConverter))]
    public decimal? PriceDelta { get; set; }

    [JsonPropertyName("iva_garanzia")]
    [JsonConverter(typeof(FlexibleDecimalConverter))]
    public decimal? GuaranteeVat { get; set; }

    [JsonPropertyName("chiusura_psv")]
    public bool? PsvClose { get; set; }

    [JsonPropertyName("range_psv")]
    [JsonConverter(typeof(FlexibleDecimalConverter))]
    public decimal? PsvRange { get; set; }

    [JsonPropertyName("attesa_chiusura_s")]
    public int? PsvCloseWaitSeconds { get; set; }

    [JsonPropertyName("mail_abbinamenti")]
    public bool? MatchMails { get; set; }

    [JsonPropertyName("lingua")]
    public string? Language { get; set; }

    [JsonPropertyName("mail")]
    public MailSettings Mail { get; set; } = new();

    [JsonPropertyName("backup_dir")]
    public string? BackupDir { get; set; }

    [JsonPropertyName("backup_societa")]
    public Dictionary<string, string>? CompanyBackupDirs { get; set; }

    /// <summary>
    /// Keys with no matching property land here, so serializing this object again writes them back
    /// instead of dropping them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public decimal EffectivePriceDelta => PriceDelta ?? DefaultPriceDelta;

    [JsonIgnore]
    public bool EffectivePsvClose => PsvClose ?? true;

    [JsonIgnore]
    public decimal EffectivePsvRange => PsvRange ?? DefaultPsvRange;

    /// <summary>
    /// Only 1 to 120 seconds is accepted: 30 stays 30, while 0, -5, 300 or a missing value all give
    /// 10.
    /// </summary>
    [JsonIgnore]
    public int EffectivePsvCloseWait =>
        PsvCloseWaitSeconds is > 0 and <= 120 ? PsvCloseWaitSeconds.Value : 10;

    [JsonIgnore]
    public bool EffectiveMatchMails => MatchMails ?? true;

    public const decimal DefaultPriceDelta = 0.05m;
    public const decimal DefaultPsvRange = 0.03m;
}

public sealed class MailSettings
{
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "none";

    [JsonPropertyName("mittente")]
    public string? From { get; set; }

    [JsonPropertyName("destinatari")]
    public string? To { get; set; }

    [JsonPropertyName("smtp_host")]
    public string? SmtpHost { get; set; }

    [JsonPropertyName("smtp_porta")]
    public int SmtpPort { get; set; } = 587;

    [JsonPropertyName("smtp_sicurezza")]
    public string SmtpSecurity { get; set; } = "starttls";

    [JsonPropertyName("smtp_utente")]
    public string? SmtpUser { get; set; }

    [JsonPropertyName("smtp_password_protetta")]
    public string? SmtpPasswordProtected { get; set; }

    [JsonPropertyName("graph_tenant_id")]
    public string? GraphTenantId { get; set; }

    [JsonPropertyName("graph_client_id")]
    public string? GraphClientId { get; set; }

    [JsonPropertyName("graph_secret_protetto")]
    public string? GraphSecretProtected { get; set; }
}
