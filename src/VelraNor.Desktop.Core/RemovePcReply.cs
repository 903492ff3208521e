namespace VelraNor.Desktop.Core;

/// <summary>One PC as the list showed it: its id, its name, and when it was last seen, if that is known.</summary>
public sealed record PcChoice(string Id, string Name, DateTimeOffset? LastSeen)
{
    /// <summary>
    /// Without a last-seen time the label is the name alone; otherwise the time is local, in the
    /// current culture's short date-time form.
    /// </summary>
    public string Label(ShellText text) => LastSeen is not { } seen ? Name :
        text.Format(ShellString.RemovePcLastSeen, Name, seen.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture));
}

/// <summary>The remove screen's result, and the PCs it listed.</summary>
public sealed record RemovePcReply(string Result, IReadOnlyList<PcChoice> Pcs);
