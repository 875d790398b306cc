/*
 * Immutable records carry response status, authorization rows, per-file upload outcomes and login
 * data with its operator list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DaldaRia.Core.Caldera;

public sealed record CalderaResponse(string Status, string RefId, string Reason, string ReasonText)
{
    /// <summary>
    /// Only a status of exactly "0" counts as accepted; null or any other text does not.
    /// </summary>
    public bool Accepted => Status == "0";
}

public sealed record AuthRow(string User, DateTime SendDate, string System, string Action);

public sealed record UploadResult(string FileName, string MessageId, bool Confirmed, string Esito, bool NotSent);

public sealed record Operator(string Name, string Code);

public sealed record LoginInfo(string User, IReadOnlyList<Operator> Operators, string SelectedOperator);
