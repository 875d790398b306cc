/*
 * Init-only settings for an offer run. PollSeconds defaults to 5, and every other option defaults
 * to null or false.
 */
namespace DaldaRia.Core.Operations;

public sealed record OfferRunOptions
{
    public TimeSpan? SendAt { get; init; }
    public bool DryRun { get; init; }
    public bool NoMail { get; init; }
    public string? OrdersFile { get; init; }
    public int PollSeconds { get; init; } = 5;
    public string? Description { get; init; }
    public bool ReuseSessions { get; init; }
}
