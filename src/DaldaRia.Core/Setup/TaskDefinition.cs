using System.Xml.Linq;

namespace DaldaRia.Core.Setup;

public sealed record TaskDefinition(string Name, string Description, string Schedule, string Arguments,
                                    TimeSpan TimeLimit, bool NeedsPassword, Func<DateTime, XElement[]> Triggers)
{
    /// <summary>
    /// Settable, unlike the other positional members, so a copy made by Clone can change this flag
    /// without touching the original.
    /// </summary>
    public bool NeedsPassword { get; set; } = NeedsPassword;
}

public static class TaskDefinitionCopy
{
    // Un record non può dichiarare un membro Clone: la copia passa da qui.
    public static TaskDefinition Clone(this TaskDefinition task) => task with { };
}
