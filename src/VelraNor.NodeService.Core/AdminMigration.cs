using System.Text.RegularExpressions;

namespace VelraNor.NodeService.Core;

public static partial class AdminMigration
{
    // Only the narrow status query and the resolution of one named migration are accepted; migrate deploy, dev,
    // reset or any other Prisma argument is refused.
    public static IReadOnlyList<string>? Parse(IReadOnlyList<string> arguments) =>
        arguments is [ "migrate-status" ]
            ? [ "migrate", "status" ]
            : arguments is [ "migrate-resolve", var mode, var name ]
                && (mode is "--rolled-back" or "--applied") && MigrationName().IsMatch(name)
                ? [ "migrate", "resolve", arguments[1], name ]
                : null;

    /// <summary>
    /// Anchored bounds: a digit prefix, an underscore, then letters, digits and underscores only,
    /// so the name can never start with a dash and read as another option.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,20}_[A-Za-z0-9_]{1,200}$")]
    private static partial Regex MigrationName();
}
