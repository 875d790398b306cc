/*
 * Immutable positional records that only carry values, with the value-based equality that record
 * declarations provide.
 */
using System;

namespace DaldaRia.Core.Caldera;

/// <summary>
/// Guarantee, Capacity and Exposure are nullable, so a summary can exist with any of them absent.
/// </summary>
public sealed record GuaranteeSummary(
    string OperatorCode,
    string OperatorName,
    decimal? Guarantee,
    decimal? Capacity,
    decimal? Exposure);

public sealed record ProductInfo(
    string Name,
    DateTime? TradingStart,
    DateTime? TradingEnd,
    string DeliveryStart,
    string DeliveryEnd,
    int Days,
    decimal? ControlPrice);

public sealed record MatchRow(
    string Product,
    decimal Quantity,
    decimal Price,
    DateTime Time);

/// <summary>
/// Every field, including price and quantity, is held as a string rather than a number.
/// </summary>
public sealed record GasDayInfo(
    string Day,
    string AveragePrice,
    string Quantity,
    string MinSrg,
    string MaxSrg);

public sealed record CalderaMessage(
    string InId,
    string OutId,
    string Subject,
    string FileName,
    string Time);
