namespace VelraNor.Desktop.Core;

/// <summary>
/// Extra command-line switches for the browser that shows the app.
///
/// Playback may begin without anybody pressing play, and the page keeps its
/// timers and rendering running while the window is in the background or
/// covered.
/// </summary>
public static class BrowserOptions
{
    /// <summary>
    /// Each fragment but the last ends in a space, so the switches stay space-separated once joined
    /// into one string.
    /// </summary>
    public const string AdditionalArguments =
        "--autoplay-policy=no-user-gesture-required " +
        "--disable-background-timer-throttling " +
        "--disable-renderer-backgrounding " +
        "--disable-backgrounding-occluded-windows";
}
