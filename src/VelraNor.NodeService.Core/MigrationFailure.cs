using System.Text.RegularExpressions;

namespace VelraNor.NodeService.Core;

/// <summary>
/// A migration failure's own verdict: Prisma reports the error code outright and almost always names the migration
/// whose failure blocked the rest - a fact a hardcoded list of known codes cannot supply for migrations that do not
/// exist yet.
/// </summary>
public sealed partial record MigrationFailure(string Code, string? Name)
{
    public static MigrationFailure? Parse(IEnumerable<string> output)
    {
        string? code = null, name = null;
        foreach (var line in output)
        {
            // ??= keeps the first code found; later lines cannot replace it.
            code ??= ErrorCode().Match(line) is { Success: true } codeMatch ? codeMatch.Groups[1].Value : null;
            // On a single line the started-failed form is tried before the named-line form. Across
            // lines, the earliest match of either kind wins.
            name ??= StartedFailed().Match(line) is { Success: true } startedMatch ? startedMatch.Groups[1].Value : null;
            name ??= NamedLine().Match(line) is { Success: true } namedMatch ? namedMatch.Groups[1].Value : null;
        }

        // Only P3009 and P3018 are failed-migration verdicts; any other code is not this kind of failure.
        return code is "P3009" or "P3018" ? new MigrationFailure(code, name) : null;
    }

    /// <summary>
    /// Any P30xx code matches here; Parse keeps only P3009 and P3018.
    /// </summary>
    [GeneratedRegex(@"\bError: (P30\d\d)\b")]
    private static partial Regex ErrorCode();

    // The migration name is a bounded character class, so a hostile line cannot smuggle anything else in as a name.
    [GeneratedRegex("""The `([0-9A-Za-z_]{1,200})` migration started at .* failed""")]
    private static partial Regex StartedFailed();

    /// <summary>
    /// The name must fill the whole line, with surrounding whitespace allowed.
    /// </summary>
    [GeneratedRegex("""^\s*Migration name: ([0-9A-Za-z_]{1,200})\s*$""")]
    private static partial Regex NamedLine();
}
