namespace VelraNor.Desktop.Core;

/// <summary>One line of the updates strip and the one button it has to offer, already
/// worded: a strip renders this and never decides a word of it.</summary>
public sealed record UpdateBar(string Label, string? Button, UpdateAction Action)
{
    /// <summary>
    /// An empty label with no button and no action, for when the strip has nothing to offer.
    /// </summary>
    public static readonly UpdateBar Hidden = new("", null, UpdateAction.None);
}
