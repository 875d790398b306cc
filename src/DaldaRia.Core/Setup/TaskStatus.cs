/*
 * Immutable value record describing one named scheduled task's schedule, state and run times.
 */
namespace DaldaRia.Core.Setup;

public sealed record TaskStatus(
    string Name,
    string Schedule,
    bool Exists,
    bool Enabled,
    DateTime? LastRun,
    int? LastResult,
    DateTime? NextRun);
