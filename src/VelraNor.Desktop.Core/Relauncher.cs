using System.Text.RegularExpressions;

namespace VelraNor.Desktop.Core;

/// <summary>After an update, a script started for whoever was signed in shows an updating screen, waits
/// until the updating service has let go of its lock, and then starts the shell again in that same
/// session, unless it is already running there.</summary>
public static partial class Relauncher
{
    /// <summary>The lock the updating service holds while it updates.</summary>
    public const string MaintenanceMutex = @"Global\VelraNor.Update";
    /// <summary>How long the script waits for the lock to be taken at all: not seen held by then, the
    /// application is opened again anyway.</summary>
    public static readonly TimeSpan TakenWithin = TimeSpan.FromMinutes(3);
    /// <summary>How long the script waits in all before it opens the application regardless.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(60);

    /// <summary>The PowerShell script that waits out the update and starts the application again.</summary>
    public static string Script(string application)
    {
        // Substituted into a single-quoted string: the path must have exactly this shape, with no control
        // characters or parent steps, and every single quote PowerShell knows is doubled.
        if (!ShellPath().IsMatch(application) || application.Any(char.IsControl) ||
            application.Contains(@"\..\", StringComparison.Ordinal))
            throw new ArgumentException("The shell path must be an absolute path to BeldeTo.exe.",
                nameof(application));
        // PowerShell ends a single-quoted string at the ASCII quote and at each typographic single
        // quote, so each one is doubled ("$0$0" repeats the match). For example,
        // C:\O'Brien\BeldeTo.exe becomes 'C:\O''Brien\BeldeTo.exe'.
        var literal = "'" + Regex.Replace(application, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        // $ErrorActionPreference = 'Stop' turns errors into exceptions, so the script's try/catch
        // blocks see them. Test-Done gives up after GiveUpAfter minutes. Once the lock has been
        // seen held, it finishes as soon as the lock is free. If the lock was never seen held, it
        // finishes after TakenWithin minutes. A lock the script may not open counts as held, and
        // an abandoned one counts as free. Open-App starts the shell only when no process of that
        // name runs in this session. The screen checks every two seconds. It closes when a shell
        // window appears in the session, or 30 seconds after opening. Any error in a tick also
        // closes it, and the loop without the screen then finishes the wait. MaintenanceMutex is
        // placed inside single quotes unescaped, so it must never contain one.
        return $$"""
            $ErrorActionPreference = 'Stop'
            $app = {{literal}}
            $name = '{{MaintenanceMutex}}'
            $session = (Get-Process -Id $PID).SessionId
            # Held: someone owns the lock, or SYSTEM made it without letting us wait on it. A brief wait-and-release by us is harmless:
            # the worker waits up to a minute to take it.
            function Test-Held {
              $mutex = $null
              try { if (-not [Threading.Mutex]::TryOpenExisting($name, [ref]$mutex)) { return $false } } catch [UnauthorizedAccessException] { return $true }
              try {
                $free = $false
                try { $free = $mutex.WaitOne(0) } catch [Threading.AbandonedMutexException] { $free = $true }
                if ($free) { $mutex.ReleaseMutex() }
                return -not $free
              } finally { $mutex.Dispose() }
            }
            $start = [DateTime]::UtcNow
            $script:seen = $false
            $script:opened = $null
            # One look at the lock: true once it is time to open the app again.
            function Test-Done {
              if (-not (([DateTime]::UtcNow - $start).TotalMinutes -lt {{(int)GiveUpAfter.TotalMinutes}})) { return $true }
              $held = $false
              try { $held = Test-Held } catch { }
              if ($held) { $script:seen = $true; return $false }
              if ($script:seen) { return $true }
              return (([DateTime]::UtcNow - $start).TotalMinutes -ge {{(int)TakenWithin.TotalMinutes}})
            }
            function Open-App {
              if (-not @(Get-Process -Name {{ShellNames.Process}} -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session }).Count) {
                Start-Process -FilePath $app -WorkingDirectory (Split-Path -Parent $app)
              }
            }
            # While it waits, a full-screen "Updating" screen says what is happening, until the app's window is back.
            # Where Windows Forms cannot load (the script's tests on Linux), it waits without one.
            $form = $null
            try {
              Add-Type -AssemblyName System.Windows.Forms, System.Drawing
              $form = New-Object System.Windows.Forms.Form
              $form.FormBorderStyle = 'None'; $form.WindowState = 'Maximized'; $form.TopMost = $true; $form.ShowInTaskbar = $true
              $form.Text = '{{ShellText.ProductName}}'; $form.BackColor = [System.Drawing.Color]::FromArgb(17, 24, 39)
              $label = New-Object System.Windows.Forms.Label
              $label.Dock = 'Fill'; $label.TextAlign = 'MiddleCenter'; $label.ForeColor = [System.Drawing.Color]::White
              $label.Font = New-Object System.Drawing.Font('Segoe UI', 20)
              $label.Text = "Updating {{ShellText.ProductName}}`n`nIt opens again by itself in a few minutes.`nDo not turn off the PC."
              $form.Controls.Add($label)
            } catch { $form = $null }
            if ($form) {
              $timer = New-Object System.Windows.Forms.Timer
              $timer.Interval = 2000
              $timer.Add_Tick({
                try {
                  if ($null -eq $script:opened) {
                    if (Test-Done) { Open-App; $script:opened = [DateTime]::UtcNow }
                  } elseif (@(Get-Process -Name {{ShellNames.Process}} -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session -and $_.MainWindowHandle -ne 0 }).Count -or
                            ([DateTime]::UtcNow - $script:opened).TotalSeconds -ge 30) {
                    $timer.Stop(); $form.Close()
                  }
                } catch { $timer.Stop(); $form.Close() }
              })
              $timer.Start()
              [System.Windows.Forms.Application]::Run($form)
              # Someone closed the screen early: keep waiting without it.
              if ($null -eq $script:opened) { while (-not (Test-Done)) { Start-Sleep -Seconds 2 }; Open-App }
            } else {
              while (-not (Test-Done)) { Start-Sleep -Seconds 2 }
              Open-App
            }
            """;
    }
    /// <summary>The script goes encoded, so neither it nor the path needs quoting on the command line.</summary>
    public static IReadOnlyList<string> Arguments(string application) =>
        [
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
            "-EncodedCommand", Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(Script(application)))
        ];

    // Only the application's own executable, by absolute path.
    [GeneratedRegex(@"^[A-Za-z]:\\[^""*?<>|]*\\BeldeTo\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex ShellPath();
}
