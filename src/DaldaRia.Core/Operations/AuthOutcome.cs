namespace DaldaRia.Core.Operations;

/// <summary>
/// The result of one authorization step.
/// </summary>
public enum AuthOutcome
{
    /// <summary>The app was already registered.</summary>
    AlreadyRegistered,

    /// <summary>The app was already authorized.</summary>
    AlreadyAuthorized,

    /// <summary>The app has been authorized.</summary>
    Authorized,
}
