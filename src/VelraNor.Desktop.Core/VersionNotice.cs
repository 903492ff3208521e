namespace VelraNor.Desktop.Core;

/// <summary>
/// Decides, once, when a shell is telling the operator about an update that
/// has just arrived.
///
/// One notice per update, not one per launch. The version last shown is kept
/// in the shell's working folder; when it differs from the running one, this
/// shows the running version and remembers it. A first launch has nothing to
/// compare with, so it remembers and says nothing.
/// </summary>
public static class VersionNotice
{
	/// <summary>The version to announce, or <c>null</c> when there is nothing
	/// to say.
	/// Says nothing — and remembers nothing — when the running version is not
	/// a stamped version: a build that has never been stamped has no
	/// version to announce, and a later stamped build must not be announced
	/// as an update over it.
	/// </summary>
	public static string? Take(string directory, string running)
	{
		if (!UpdateStatus.Version4().IsMatch(running))
		{
			return null;
		}

		var path = Path.Combine(directory, "last-version.txt");
		string? shown = null;
		try
		{
			// Trim drops surrounding whitespace, such as a trailing newline, before comparing.
			shown = File.ReadAllText(path).Trim();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// No file yet, or none this account may read: a first launch.
		}

		if (shown == running)
		{
			return null;
		}

		try
		{
			File.WriteAllText(path, running);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Unwritable: say nothing rather than say it again next launch.
			return null;
		}

		// Written before this check, so a first launch or an unstamped previous value is still
		// remembered, yet never announced.
		if (shown == null || !UpdateStatus.Version4().IsMatch(shown))
		{
			return null;
		}

		return Version.Parse(running) > Version.Parse(shown) ? running : null;
	}
}
