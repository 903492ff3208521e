using System;

namespace VelraNor.Updates.Core;

/// <summary>A fail-closed update rejection.</summary>
public sealed class UpdateRejectedException(string reason) : Exception(reason)
{
    /// <summary>User-safe machine-readable reason.</summary>
    public string Reason { get; } = reason;
}
