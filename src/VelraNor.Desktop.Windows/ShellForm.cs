/*
 * Hosts a WebView2 browser locked to one server origin, with a hidden status strip that appears
 * for load failures, server health, key-change warnings and update prompts. The constructor wires
 * controls, timers and form events; Shown starts the update timer and calls Initialize, which
 * builds the browser, attaches every guard handler, starts the health timer and navigates. The
 * boolean flags and the policy reference are shared by all handlers: flags block re-entry and late
 * work after closing, and awaited work compares its saved policy snapshot with ReferenceEquals
 * before acting. RefreshUpdate runs on its own timer and drives the update strip, forced checks,
 * quiet installs and install prompts.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using VelraNor.NodeService.Core;
using VelraNor.Desktop.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelraNor.Desktop.Windows;

internal sealed partial class ShellForm : Form {
    private readonly string directory;
    private readonly ShellText text = ShellText.For(System.Globalization.CultureInfo.CurrentUICulture);
    private readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly ToolStripButton retry = new() { Available = false };
    private readonly ToolStripButton whatToDo = new() { Available = false };
    private readonly ToolStripStatusLabel updateLabel = new() { Available = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly ToolStripButton updateAction = new() { Available = false };
    private readonly string installedVersion = ShellUpdates.InstalledVersion();
    private readonly string? channel = ShellUpdates.Channel();
    /// <summary>
    /// Awaited work in ServeDocument, ProbeHealth and DownloadStarting saves this reference first
    /// and drops its result if the field no longer holds that same instance.
    /// </summary>
    private OriginPolicy policy;
    private readonly string keyPin;
    private readonly Func<string?> readPcCredential;
    private readonly Func<bool> shopKnown;
    /// <summary>
    /// Not readonly because Initialize builds a replacement control after the browser process has
    /// failed.
    /// </summary>
    private WebView2 web = new() { Dock = DockStyle.Fill, AllowExternalDrop = false };
    private string? notice;
    /// <summary>
    /// Set to 15 seconds after Shown; RefreshUpdate shows the notice only until then, and only when
    /// no other update text is showing.
    /// </summary>
    private DateTimeOffset noticeUntil;
    private UpdateStatus? updateStatus;
    private UpdateAction updateStep = UpdateAction.None;
    private DateTimeOffset? snoozedUntil;
    private DateTimeOffset? manualSince;
    /// <summary>
    /// Local calendar date of the last quiet install attempt, so RefreshUpdate tries a quiet
    /// install at most once per day.
    /// </summary>
    private DateTime? nightAttempt;
    /// <summary>
    /// Non-null while a forced check is running; it blocks every other update action and makes
    /// RefreshUpdate work out a ForcedStep.
    /// </summary>
    private DateTimeOffset? forcedSince;
    /// <summary>
    /// When true, a forced check that reaches Install asks the user first instead of installing at
    /// once.
    /// </summary>
    private bool forcedAsks;
    private bool updateBusy;
    /// <summary>
    /// True while an update message box is open, so timer ticks don't stack a second prompt on top
    /// of it.
    /// </summary>
    private bool asking;
    private readonly StatusStrip strip = new() { Visible = false };
    private readonly System.Windows.Forms.Timer healthTimer = new() { Interval = 10000 };
    private readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 60000 };
    private readonly HttpClient health;
    /// <summary>
    /// Last credential written as a cookie; SetPcCookie skips the write while the credential is
    /// unchanged.
    /// </summary>
    private string? pcCookie;
    private bool initialized;
    private bool initializing;
    private bool probing;
    private bool pageFailed;
    private bool browserFailed;
    private bool closed;
    /// <summary>
    /// Null until the first probe finishes, so only a change from false to true counts as a
    /// recovery; a first successful probe does not.
    /// </summary>
    private bool? reachable;
    private readonly HttpClient documents;
    /// <summary>
    /// Cancel callbacks for downloads still waiting on a save dialog; FormClosed runs a copy of the
    /// set, because each callback removes itself.
    /// </summary>
    private readonly HashSet<Action> pendingDownloads = [];
    private int recoveryNotices;
    /// <summary>
    /// On recovery the counter becomes 10, and each available probe lowers it by one and notifies
    /// the page, so ten successful probes in all dispatch recovery events.
    /// </summary>
    private const int RecoveryRepeats = 9;

    public ShellForm(string directory, DesktopSettings settings, bool createBusiness, Func<string?> readPcCredential, Func<bool> shopKnown) {
        this.directory = directory;
        policy = new OriginPolicy(settings.Server);
        keyPin = settings.KeyPin;
        this.readPcCredential = readPcCredential;
        this.shopKnown = shopKnown;
        // Both clients use the pinned-key handler; a response larger than the buffer size fails
        // the request, which caps health replies at 16 KiB and documents at 8 MiB.
        health = new(ServerKey.Handler(keyPin)) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 16 * 1024 };
        documents = new(ServerKey.Handler(keyPin)) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 8 * 1024 * 1024 };
        Text = ShellText.ProductName;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized;
        status.Text = text[ShellString.Loading];
        retry.Text = text[ShellString.Retry];
        whatToDo.Text = text[ShellString.WhatToDo];
        strip.Items.AddRange([status, whatToDo, retry, updateLabel, updateAction]);
        if (text.RightToLeft) strip.RightToLeft = RightToLeft.Yes;
        updateTimer.Tick += (_, _) => RefreshUpdate();
        updateAction.Click += (_, _) => RunUpdateStep();
        whatToDo.Click += (_, _) => Message(text[ShellString.ServerReplaced], MessageBoxIcon.Warning);
        // Retry chooses by state: rebuild the browser if it never started or crashed, navigate to
        // the start page again after a page failure, or otherwise probe the server and notify the
        // page.
        retry.Click += async (_, _) => {
            if (!initialized || browserFailed) await Initialize(false);
            else if (pageFailed) web.CoreWebView2.Navigate(policy.Start(false).AbsoluteUri);
            else { await ProbeHealth(); await NotifyRecovery(); }
        };
        web.KeyDown += ShellKeyDown;
        Controls.Add(web);
        Controls.Add(strip);
        Shown += async (_, _) => {
            notice = VersionNotice.Take(directory, installedVersion);
            if (notice is not null) noticeUntil = DateTimeOffset.UtcNow.AddSeconds(15);
            RefreshUpdate();
            updateTimer.Start();
            await Initialize(createBusiness);
        };
        Activated += async (_, _) => await NotifyRecovery();
        healthTimer.Tick += async (_, _) => await ProbeHealth();
        // closed is set first so that awaits still in flight see it when they resume and do
        // nothing further.
        FormClosed += (_, _) => {
            closed = true;
            foreach (var cancel in pendingDownloads.ToArray()) cancel();
            healthTimer.Stop();
            healthTimer.Dispose();
            updateTimer.Stop();
            updateTimer.Dispose();
            health.Dispose();
            documents.Dispose();
            web.Dispose();
        };
    }

    /// <summary>
    /// Guarded against overlap and against running after close; on any exception the browser is
    /// marked failed, so the next Retry takes the rebuild path.
    /// </summary>
    private async Task Initialize(bool createBusiness) {
        if (initializing || closed) return;
        initializing = true;
        initialized = false;
        try {
            // A new control is created, given the key handler again and brought in front of the
            // strip before a fresh environment is attached to it.
            if (browserFailed) {
                Controls.Remove(web);
                web.Dispose();
                web = new() { Dock = DockStyle.Fill, AllowExternalDrop = false };
                web.KeyDown += ShellKeyDown;
                Controls.Add(web);
                web.BringToFront();
                browserFailed = false;
            }
            // Each ProfileKey gets its own user data folder under the shell directory, so browser
            // data for different origins stays apart.
            var profile = Path.Combine(directory, "Profiles", policy.ProfileKey);
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null) {
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                AdditionalBrowserArguments = BrowserOptions.AdditionalArguments
            };
            var environment = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: profile, options);
            await web.EnsureCoreWebView2Async(environment);
            // The form may have closed during the two awaits above; the browser is then left
            // without handlers.
            if (closed) return;
            var core = web.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Profile.IsPasswordAutosaveEnabled = false;
            core.Profile.IsGeneralAutofillEnabled = false;
            // A message that isn't a string makes TryGetWebMessageAsString throw
            // ArgumentException, which leaves message null so that neither request matches.
            // Matching work is posted with BeginInvoke, so it runs after the handler returns.
            core.WebMessageReceived += (_, args) => {
                string? message = null;
                try { message = args.TryGetWebMessageAsString(); }
                catch (ArgumentException) { }
                if (ShellBridge.IsInstallRequest(policy, args.Source, message)) BeginInvoke(() => _ = InstallFromPage());
                else if (ShellBridge.IsJoinRequest(policy, args.Source, message)) BeginInvoke(() => _ = JoinAgain());
            };
            core.NavigationStarting += (_, args) => {
                // An allowed top-level navigation refreshes the credential cookie before the
                // request goes out.
                if (!policy.AllowsNavigation(args.Uri)) { args.Cancel = true; status.Text = text[ShellString.LinkBlocked]; }
                else SetPcCookie(core);
            };
            // Every subframe navigation is cancelled, so the page can't load content in frames.
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            // A new window is never opened: a user-initiated link the policy allows loads in this
            // same view, and any other link is dropped.
            core.NewWindowRequested += (_, args) => {
                args.Handled = true;
                if (args.IsUserInitiated && policy.AllowsNavigation(args.Uri)) core.Navigate(args.Uri);
            };
            core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            core.BasicAuthenticationRequested += (_, args) => args.Cancel = true;
            core.ClientCertificateRequested += (_, args) => args.Cancel = true;
            // A certificate error is accepted only when ServerKey.Allows approves the pinned key,
            // and AlwaysAllow then keeps the browser from asking again for that certificate.
            core.ServerCertificateErrorDetected += (_, args) => {
                using var certificate = args.ServerCertificate.ToX509Certificate2();
                args.Action = ServerKey.Allows(args.ErrorStatus == CoreWebView2WebErrorStatus.CertificateIsInvalid, keyPin, certificate)
                    ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                    : CoreWebView2ServerCertificateErrorAction.Cancel;
            };
            core.LaunchingExternalUriScheme += (_, args) => args.Cancel = true;
            // The wildcard filter routes every request of every kind through WebResourceRequested,
            // so the policy check below sees all of them.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += async (_, args) => {
                if (!policy.AllowsResource(args.Request.Uri)) {
                    args.Response = environment.CreateWebResourceResponse(null, 403, "Blocked by the BeldeTo origin policy", "Content-Type: text/plain");
                    return;
                }
                // Public SPA documents are fetched by the shell itself through ServeDocument
                // rather than loaded directly by the browser.
                if (args.ResourceContext == CoreWebView2WebResourceContext.Document && policy.IsPublicSpaDocument(args.Request.Uri))
                    await ServeDocument(environment, args);
            };
            core.DownloadStarting += DownloadStarting;
            core.NavigationCompleted += async (_, args) => {
                // A navigation the policy blocked leaves the page as it was.
                if (!args.IsSuccess && args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                // An HTTP error also counts as a failure; for example, a successful load that
                // returned 404 sets pageFailed and shows Retry.
                pageFailed = !args.IsSuccess || args.HttpStatusCode is < 200 or >= 300;
                ShowRetry(pageFailed);
                status.Text = text[pageFailed ? ShellString.PageFailed : ShellString.PageLoaded];
                if (args.IsSuccess) await ProbeHealth();
            };
            core.ProcessFailed += (_, _) => {
                browserFailed = true;
                pageFailed = true;
                ShowRetry(true);
                healthTimer.Stop();
                status.Text = text[ShellString.BrowserStopped];
            };
            // Flags are set and the health timer started before navigating, so NavigationCompleted
            // and the probes find the browser marked ready.
            initialized = true;
            pageFailed = false;
            healthTimer.Start();
            core.Navigate(policy.Start(createBusiness).AbsoluteUri);
        } catch (Exception ex) {
            browserFailed = true;
            ShowRetry(true);
            status.Text = text[ex is WebView2RuntimeNotFoundException ? ShellString.WebViewMissing : ShellString.OpenFailed];
        } finally { initializing = false; }
    }

    /// <summary>
    /// Called at each allowed navigation start. A null or unchanged credential writes nothing;
    /// otherwise an HttpOnly, Secure, SameSite-Strict cookie for the origin host is written with a
    /// 20-year expiry and the value is remembered.
    /// </summary>
    private void SetPcCookie(CoreWebView2 core) {
        var credential = readPcCredential();
        if (credential is null || credential == pcCookie) return;
        var cookie = core.CookieManager.CreateCookie("__Host-velranor-pc", credential, policy.Origin.Host, "/");
        cookie.IsHttpOnly = true;
        cookie.IsSecure = true;
        cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
        cookie.Expires = DateTime.UtcNow.AddYears(20);
        core.CookieManager.AddOrUpdateCookie(cookie);
        pcCookie = credential;
    }

    /// <summary>
    /// Holds a deferral while the document is fetched, then builds the response. An upstream error
    /// status is passed on, for example 404 stays 404; a 200 that isn't text/html becomes 502.
    /// Listed failures become 503 unless the form has closed or the browser has failed.
    /// </summary>
    private async Task ServeDocument(CoreWebView2Environment environment, CoreWebView2WebResourceRequestedEventArgs args) {
        var deferral = args.GetDeferral();
        var documentPolicy = policy;
        try {
            if (args.Request.Method != "GET" || !documentPolicy.IsPublicSpaDocument(args.Request.Uri))
                throw new InvalidDataException("Only same-origin document GETs are supported.");
            using var response = await documents.GetAsync(args.Request.Uri);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "text/html") {
                args.Response = environment.CreateWebResourceResponse(
                    null,
                    (int)(response.IsSuccessStatusCode ? HttpStatusCode.BadGateway : response.StatusCode),
                    "BeldeTo page unavailable",
                    "Content-Type: text/plain\r\nCache-Control: no-store");
                return;
            }
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // If the form closed or the policy was replaced during the fetch, this throw is caught
            // below and the page gets a 503, or nothing once the form is closed.
            if (closed || !ReferenceEquals(policy, documentPolicy)) throw new InvalidOperationException();
            // The shell's own CSP comes first; upstream CSP values are appended as extra headers.
            // A value holding CR or LF is skipped, because headers are one CRLF-joined string and
            // such a value would split into extra header lines.
            var headers = $"Content-Type: {response.Content.Headers.ContentType}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: same-origin\r\nContent-Security-Policy: {documentPolicy.DocumentCsp}";
            if (response.Headers.TryGetValues("Content-Security-Policy", out var policies))
                foreach (var item in policies) if (!item.Contains('\r') && !item.Contains('\n')) headers += $"\r\nContent-Security-Policy: {item}";
            args.Response = environment.CreateWebResourceResponse(new MemoryStream(bytes, writable: false), (int)response.StatusCode, "OK", headers);
        } catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or InvalidOperationException) {
            if (!closed && !browserFailed) args.Response = environment.CreateWebResourceResponse(
                null,
                503,
                "BeldeTo page unavailable",
                "Content-Type: text/plain\r\nCache-Control: no-store");
        } finally {
            // The deferral must be released in every path; an error from releasing it after the
            // browser has gone is ignored.
            try { deferral.Dispose(); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        }
    }

    /// <summary>
    /// Runs the same executable elevated with the ask argument and waits for it to exit. A nonzero
    /// exit code, or a launch failure other than native code 1223, shows a warning; code 1223
    /// returns without a message. Only after a zero exit does the join dialog open, and confirming
    /// it navigates to the start page.
    /// </summary>
    private async Task JoinAgain() {
        if (closed || !initialized) return;
        var startInfo = new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" };
        startInfo.ArgumentList.Add(JoinShop.AskArgument);
        try {
            using var askProcess = Process.Start(startInfo);
            if (askProcess is null) return;
            await askProcess.WaitForExitAsync();
            if (askProcess.ExitCode != 0) { Message(text[ShellString.JoinAgainFailed], MessageBoxIcon.Warning); return; }
        } catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) {
            return;
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
            Message(text[ShellString.JoinAgainNeedsAdministrator], MessageBoxIcon.Warning);
            return;
        }
        using var join = new JoinForm(text, shopKnown);
        if (join.ShowDialog(this) == DialogResult.OK && !closed)
            web.CoreWebView2.Navigate(policy.Start(false).AbsoluteUri);
    }

    /// <summary>
    /// The server counts as available only for a 2xx reply whose JSON holds "status":"ok". For
    /// example, 200 with {"status":"ok"} is available, while 503, {"status":"busy"} or a body that
    /// isn't JSON is not.
    /// </summary>
    private async Task ProbeHealth() {
        if (probing || closed || browserFailed) return;
        probing = true;
        var checkedPolicy = policy;
        try {
            bool available;
            try {
                using var response = await health.GetAsync(new Uri(checkedPolicy.Origin, "health"));
                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                available = response.IsSuccessStatusCode
                    && body.RootElement.TryGetProperty("status", out var state)
                    && state.GetString() == "ok";
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException) { available = false; }
            // A result from a replaced policy or a closed form is dropped.
            if (closed || !ReferenceEquals(policy, checkedPolicy)) return;
            var recovered = reachable == false && available;
            reachable = available;
            // While the page has failed, an available server triggers a reload of the start page
            // instead of a status text update.
            if (!pageFailed) {
                status.Text = text[available ? ShellString.ServerReachable : ShellString.ServerUnavailable];
                ShowRetry(!available);
            } else if (available && initialized && !browserFailed) web.CoreWebView2.Navigate(policy.Start(false).AbsoluteUri);
            if (recovered) recoveryNotices = RecoveryRepeats + 1;
            if (available && recoveryNotices > 0) {
                --recoveryNotices;
                await NotifyRecovery();
            }
            // Only when the server is unreachable and a credential cookie was set does this ask
            // FinderClient; a KEY_CHANGED reply shows the what-to-do button. Closing during that
            // await suppresses the notice.
            var keyProblem = !available && pcCookie is not null
                && await FinderClient.Send(new FinderRequest("PEEK", null)) is { State: "KEY_CHANGED" };
            var showKeyNotice = keyProblem && !closed;
            whatToDo.Available = showKeyNotice;
            if (showKeyNotice) {
                status.Text = text[ShellString.ServerReplacedShort];
                ShowRetry(true);
            }
        } finally { probing = false; }
    }

    /// <summary>
    /// Does nothing unless a page loaded from a URL the policy allows. Otherwise it fires online
    /// and visibilitychange events so page script can react as if connectivity returned, and
    /// ignores errors from a browser that is going away.
    /// </summary>
    private async Task NotifyRecovery() {
        if (!initialized || closed || browserFailed || pageFailed || !policy.AllowsNavigation(web.Source?.AbsoluteUri ?? "")) return;
        try { await web.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('online')); document.dispatchEvent(new Event('visibilitychange'));"); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// Owned by the form, captioned with the product name by default, and read right to left when
    /// the UI language needs it.
    /// </summary>
    private DialogResult Message(string message, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxButtons buttons = MessageBoxButtons.OK, string? caption = null)
        => MessageBox.Show(this, message, caption ?? ShellText.ProductName, buttons, icon, MessageBoxDefaultButton.Button1,
            text.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);

    /// <summary>
    /// The strip shows only when Retry or update text is available. The status label hides when
    /// update text shows without Retry, and the update label then springs to fill the strip; for
    /// example, with Retry hidden and update text shown, only the update items appear.
    /// </summary>
    private void SyncStrip() {
        strip.Visible = retry.Available || updateLabel.Available;
        status.Available = !updateLabel.Available || retry.Available;
        updateLabel.Spring = updateLabel.Available && !status.Available;
        // Mono does not lay a showing strip out again when an item becomes available; Windows already has.
        strip.PerformLayout();
    }

    private void ShowRetry(bool show) { retry.Available = show; SyncStrip(); }

    /// <summary>
    /// Reads the status file on every call. Label precedence is the update view text, then a
    /// checking text during a forced Wait, then the version notice while it lasts.
    /// </summary>
    private void RefreshUpdate() {
        if (closed) return;
        var now = DateTimeOffset.UtcNow;
        updateStatus = UpdateStatus.Read(UpdateStatus.DefaultPath);
        ForcedStep? step = forcedSince is { } since ? UpdatePrompt.Forced(updateStatus, since, now) : null;
        var bar = UpdateView.Strip(updateStatus, text, now, step is ForcedStep.Wait ? forcedSince : manualSince);
        if (step is ForcedStep.Wait && bar.Label.Length == 0)
            bar = new UpdateBar(text[ShellString.UpdateChecking], null, UpdateAction.None);
        if (bar.Label.Length == 0 && notice is not null && now < noticeUntil)
            bar = new UpdateBar(text.Format(ShellString.UpdatedTo, notice), null, UpdateAction.None);
        updateLabel.Text = bar.Label;
        updateLabel.Available = bar.Label.Length > 0;
        updateAction.Text = bar.Button ?? "";
        updateAction.Available = bar.Button is not null;
        updateStep = bar.Action;
        SyncStrip();
        // Polling drops from 60 to 5 seconds while a forced check, notice, recent manual check or
        // active update state is in progress.
        var engaged = step is not null || now < noticeUntil || manualSince is { } m && now - m < UpdateView.ManualWindow
            || updateStatus is { State: UpdateState.Ready
                or UpdateState.Downloading or UpdateState.Checking or UpdateState.Installing };
        updateTimer.Interval = engaged ? 5000 : 60000;
        // A forced step other than Wait ends the forced check. With no forced check, a channel and
        // no prompt or update in progress, a quiet install is tried at most once per local date;
        // otherwise the user may be asked.
        if (step is { } taken and not ForcedStep.Wait) FinishForced(taken, now);
        else if (step is null && channel is not null && !updateBusy && !asking) {
            var moment = DateTime.Now;
            if (UpdatePrompt.InstallQuietly(updateStatus, moment, ShellUpdates.Idle()) && nightAttempt != moment.Date) {
                nightAttempt = moment.Date;
                _ = InstallNow(true);
            } else if (UpdatePrompt.Ask(updateStatus, moment, now, snoozedUntil)) _ = AskToInstall();
        }
    }

    private void ShellKeyDown(object? sender, KeyEventArgs args) {
        // KeyData must equal Ctrl+Shift+U exactly, so any extra modifier is ignored.
        if (args.KeyData != (Keys.Control | Keys.Shift | Keys.U)) return;
        args.Handled = true;
        _ = ForceUpdate();
    }

    /// <summary>
    /// CheckNow sets manualSince before starting the task so the strip shows progress and polling
    /// speeds up; if the task fails to run, the mark is cleared and a warning shown.
    /// </summary>
    private async Task RunUpdateStep() {
        if (closed || updateBusy || asking || forcedSince is not null) return;
        switch (updateStep) {
            case UpdateAction.InstallNow: await InstallNow(false, updateStatus?.Available); break;
            case UpdateAction.CheckNow:
                if (channel is null) { Message(text[ShellString.UpdatesUnavailable], MessageBoxIcon.Warning); break; }
                manualSince = DateTimeOffset.UtcNow;
                RefreshUpdate();
                if (!await ShellUpdates.RunTask(ShellNames.CheckTask)) {
                    manualSince = null;
                    RefreshUpdate();
                    Message(text[ShellString.UpdatesUnavailable], MessageBoxIcon.Warning);
                }
                break;
        }
    }

    private async Task InstallFromPage() {
        if (closed || updateBusy || asking || forcedSince is not null) return;
        if (channel is null) { Message(text[ShellString.UpdatesUnavailable], MessageBoxIcon.Warning); return; }
        // Reads the status fresh, so the choice between asking now and a forced check with
        // confirmation uses the current file.
        updateStatus = UpdateStatus.Read(UpdateStatus.DefaultPath);
        if (ShellBridge.AskNow(updateStatus)) await AskToInstall();
        else await ForceUpdate(ask: true);
    }

    private async Task ForceUpdate(bool ask = false) {
        if (closed || updateBusy || asking || forcedSince is not null) return;
        if (channel is null) { Message(text[ShellString.UpdatesUnavailable], MessageBoxIcon.Warning); return; }
        // Set before RefreshUpdate so that call already computes a forced step; if the check task
        // fails to start, it is reset and the user warned.
        forcedSince = DateTimeOffset.UtcNow;
        forcedAsks = ask;
        RefreshUpdate();
        if (!await ShellUpdates.RunTask(ShellNames.CheckTask)) {
            forcedSince = null;
            RefreshUpdate();
            Message(text[ShellString.UpdatesUnavailable], MessageBoxIcon.Warning);
        }
    }

    private void FinishForced(ForcedStep step, DateTimeOffset now) {
        // Cleared first so later timer ticks don't finish the same forced check twice.
        var since = forcedSince!.Value;
        forcedSince = null;
        if (step is ForcedStep.Install) {
            if (!forcedAsks) _ = InstallNow(false);
            else _ = AskToInstall();
            return;
        }
        // A step that is still moving ends quietly with no message.
        if (UpdatePrompt.StillMoving(step, updateStatus, now)) return;
        // GiveUp starts with an empty reason; other steps use the bar label or the GaveUp text. An
        // empty result falls back to the failure text built from the status reason.
        var reason = step is ForcedStep.GiveUp ? "" : UpdateView.Bar(updateStatus, text, now, since).Label is { Length: > 0 } label
            ? label : UpdatePrompt.GaveUp(updateStatus, text);
        if (reason.Length == 0) reason = text.Format(ShellString.UpdateFailed,
            text[UpdateView.ReasonKey(updateStatus?.Reason)]);
        asking = true;
        try { Message($"{reason}\n\n{text.Format(ShellString.UpdateStillOlder, installedVersion)}", MessageBoxIcon.Information); }
        finally { asking = false; }
    }

    private async Task AskToInstall() {
        if (updateStatus?.Available is not { } version) return;
        asking = true;
        try {
            // Snooze starts before the dialog, so any answer holds off timer prompts until it runs
            // out.
            snoozedUntil = DateTimeOffset.UtcNow + UpdatePrompt.Snooze;
            if (Message(text.Format(ShellString.ConfirmInstall, version), MessageBoxIcon.Question, MessageBoxButtons.YesNo, text[ShellString.ConfirmInstallTitle]) == DialogResult.Yes)
                await InstallNow(false, version);
        } finally { asking = false; }
    }

    /// <summary>
    /// Every download is handled here: the policy checks it first, and a deferral holds it while a
    /// save dialog runs later on the UI thread. Complete releases the deferral once; Cancel also
    /// marks the download cancelled and is stored in pendingDownloads so closing the form can end
    /// it.
    /// </summary>
    private void DownloadStarting(object? _, CoreWebView2DownloadStartingEventArgs args) {
        args.Handled = true;
        var name = Path.GetFileName(args.ResultFilePath);
        if (!policy.AllowsDownload(args.DownloadOperation.Uri, name)) { args.Cancel = true; return; }
        var downloadPolicy = policy;
        var deferral = args.GetDeferral();
        var completed = false;
        void Complete() {
            if (completed) return;
            completed = true;
            pendingDownloads.Remove(Cancel);
            try { deferral.Dispose(); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        }
        void Cancel() {
            if (completed) return;
            args.Cancel = true;
            Complete();
        }
        pendingDownloads.Add(Cancel);
        // Posting the dialog lets this handler return while the deferral keeps the download
        // waiting.
        try { BeginInvoke(() => {
            if (completed) return;
            try {
                if (closed || !ReferenceEquals(policy, downloadPolicy)) {
                    args.Cancel = true;
                    return;
                }
                using var dialog = new SaveFileDialog {
                    FileName = name,
                    DefaultExt = Path.GetExtension(name).TrimStart('.'),
                    Filter = text[ShellString.ExportFilter] + "|*" + Path.GetExtension(name),
                    AddExtension = true,
                    OverwritePrompt = true
                };
                var choice = dialog.ShowDialog(this);
                // If closing ran Cancel while the dialog was open, nothing more is done.
                if (completed) return;
                // The chosen path is checked by the policy again, because the user may have
                // changed the file name or extension.
                if (choice != DialogResult.OK || !ReferenceEquals(policy, downloadPolicy) ||
                    !policy.AllowsDownload(args.DownloadOperation.Uri, dialog.FileName)) {
                    args.Cancel = true;
                } else {
                    args.ResultFilePath = dialog.FileName;
                }
            } catch {
                if (!completed) args.Cancel = true;
            } finally {
                Complete();
            }
        }); } catch {
            // If the dialog could not be posted, the download is cancelled rather than left
            // waiting.
            Cancel();
        }
    }
}
