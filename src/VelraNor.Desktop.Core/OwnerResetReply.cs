namespace VelraNor.Desktop.Core;

/// <summary>One owner the reset can be done for — their username and name only.</summary>
public sealed record OwnerChoice(string Username, string Name)
{
    /// <summary>The name with the sign-in username in brackets after it. The username is set between
    /// left-to-right marks, so a right-to-left name beside it cannot reorder it.</summary>
    public string Label => Name + " (\u200E@" + Username + "\u200E)";
}

/// <summary>The reset mode's result, and the owners it listed.</summary>
public sealed record OwnerResetReply(string Result, IReadOnlyList<OwnerChoice> Owners);
