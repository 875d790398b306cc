namespace DaldaRia.Core.Setup;

/// <summary>La coda degli ordini della versione autonoma: il file di stato del
/// processore sta accanto alle code e non va trasferito come ordine.</summary>
public static class ProcessQueue
{
    /// <summary>
    /// Migration skips any scheduled queue path containing this text anywhere.
    /// </summary>
    public const string RecycleStateFileName = "recycle_state";
}
