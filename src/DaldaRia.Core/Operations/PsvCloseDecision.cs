namespace DaldaRia.Core.Operations;

/// <summary>
/// Результат принятия решения о необходимости закрытия лимита.
/// </summary>
public sealed record PsvCloseDecision(bool Modify, decimal? NewPrice, decimal? Psv, decimal? Limit, decimal? Best, string Reason);
