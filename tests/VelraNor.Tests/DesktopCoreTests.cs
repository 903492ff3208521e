/*
 * Checks the desktop shell's decision logic without a browser or network: which addresses,
 * resources, downloads and page messages are allowed, how settings, install kind and updater
 * status files are read, and when an update is shown, offered, installed or given up on. It also
 * checks how node service replies are parsed and that every shell string is localized. File-based
 * tests write into a temporary folder owned by the test instance. The only other shared value is
 * the English text table. No test relies on another having run first.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using VelraNor.Desktop.Core;
using VelraNor.NodeService.Core;

namespace VelraNor.Tests;

public sealed class DesktopCoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty folder;
    /// Dispose deletes it with everything the test wrote.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("desktop-").FullName;
    /// <summary>
    /// The English table lets expected labels be written as literal English where the exact wording
    /// matters.
    /// </summary>
    private static readonly ShellText English = ShellText.For(CultureInfo.GetCultureInfo("en-US"));

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void The_origin_policy_keeps_the_shell_on_its_own_server()
    {
        // Built without a trailing slash. The asserts expect the origin to gain one, and an
        // uppercase host with a slash to give the same profile key.
        var policy = new OriginPolicy("https://pos.internal:47800");
        Assert.Equal("https://pos.internal:47800/", policy.Origin.AbsoluteUri);
        Assert.Equal("https://pos.internal:47800/login", policy.Start(createBusiness: false).AbsoluteUri);
        Assert.Equal("https://pos.internal:47800/setup", policy.Start(createBusiness: true).AbsoluteUri);
        Assert.Equal(new OriginPolicy("https://POS.internal:47800/").ProfileKey, policy.ProfileKey);

        // The refused cases are: an empty string, plain http to a LAN address, an origin carrying
        // a path, one with user info, and a non-web scheme. The next line shows plain http is
        // still accepted for a loopback address.
        foreach (var refused in new[] { "", "http://192.168.1.20:47800", "https://pos.internal:47800/app", "https://u@pos.internal", "ftp://pos.internal" })
            Assert.Throws<ArgumentException>(() => new OriginPolicy(refused));
        Assert.Equal("http://127.0.0.1:5173/", new OriginPolicy("http://127.0.0.1:5173").Origin.AbsoluteUri);

        // Navigation needs the same scheme, host and port, with any path or query. A different
        // port alone is enough to refuse.
        Assert.True(policy.AllowsNavigation("https://pos.internal:47800/owner/orders?day=1"));
        Assert.False(policy.AllowsNavigation("https://pos.internal:47801/"));
        Assert.False(policy.AllowsNavigation("https://evil.example/"));
        // A public document is expected to be one segment under login; a second segment or an api
        // path is refused.
        Assert.True(policy.IsPublicSpaDocument("https://pos.internal:47800/login/shop-1"));
        Assert.False(policy.IsPublicSpaDocument("https://pos.internal:47800/login/a/b"));
        Assert.False(policy.IsPublicSpaDocument("https://pos.internal:47800/api/orders"));
        // Resources allowed: the wss form of the origin, blobs of the origin and data images. A
        // data URL carrying HTML is refused.
        Assert.True(policy.AllowsResource("wss://pos.internal:47800/socket"));
        Assert.True(policy.AllowsResource("blob:https://pos.internal:47800/1234"));
        Assert.True(policy.AllowsResource("data:image/png;base64,AAAA"));
        Assert.False(policy.AllowsResource("data:text/html;base64,AAAA"));
        // A download needs both the origin and an allowed extension, compared without case, since
        // XLSX passes.
        Assert.True(policy.AllowsDownload("https://pos.internal:47800/export", "Sales.XLSX"));
        Assert.False(policy.AllowsDownload("https://pos.internal:47800/export", "setup.exe"));
        Assert.False(policy.AllowsDownload("https://evil.example/export", "sales.csv"));
        Assert.Contains("connect-src 'self' wss://pos.internal:47800;", policy.DocumentCsp);
    }

    [Fact]
    public void Connection_settings_are_saved_canonical_and_machine_defaults_must_be_trusted()
    {
        // Saved with an uppercase host and no slash, then expected back in canonical form, so Save
        // or Load normalizes the address.
        new DesktopSettings(1, "https://POS.internal:47800").Save(folder);
        Assert.Equal(new DesktopSettings(1, "https://pos.internal:47800/"), DesktopSettings.Load(folder));
        Assert.Null(DesktopSettings.Load(Path.Combine(folder, "none")));
        // An unknown schema version must make Load throw, unlike a missing folder, which gives
        // null.
        File.WriteAllText(Path.Combine(folder, "connection.json"), """{"schemaVersion":2,"server":"https://pos.internal:47800"}""");
        Assert.Throws<InvalidDataException>(() => DesktopSettings.Load(folder));

        var machine = Path.Combine(folder, "desktop.json");
        var pin = KeyPin.Of(Encoding.ASCII.GetBytes("key"));
        File.WriteAllText(machine, NodeSetup.DesktopDefaults(pin));
        // The delegate decides whether the machine file is trusted; a refusal, an unparseable pin
        // or cashier defaults each give null rather than settings.
        Assert.Equal(new DesktopSettings(1, "https://pos.internal:47800/", pin), DesktopSettings.LoadMachineDefaults(machine, _ => true));
        Assert.Null(DesktopSettings.LoadMachineDefaults(machine, _ => false));
        File.WriteAllText(machine, NodeSetup.DesktopDefaults("not a pin"));
        Assert.Null(DesktopSettings.LoadMachineDefaults(machine, _ => true));
        File.WriteAllText(machine, NodeSetup.CashierDefaults);
        Assert.Null(DesktopSettings.LoadMachineDefaults(machine, _ => true));
    }

    [Fact]
    public void The_install_kind_decides_what_a_pc_without_a_server_does()
    {
        // An empty folder counts as Development. A version file without a kind file gives Unknown.
        // The kind text is read despite its trailing newline. An untrusted folder gives Unknown
        // even with a kind file.
        Assert.Equal(PcKind.Development, InstalledKind.Read(folder, _ => true));
        File.WriteAllText(Path.Combine(folder, "version.txt"), "1.2.0.0");
        Assert.Equal(PcKind.Unknown, InstalledKind.Read(folder, _ => true));
        File.WriteAllText(Path.Combine(folder, "kind.txt"), "cashier\n");
        Assert.Equal(PcKind.Cashier, InstalledKind.Read(folder, _ => true));
        Assert.Equal(PcKind.Unknown, InstalledKind.Read(folder, _ => false));

        Assert.Equal(NoServerStep.JoinShop, InstalledKind.WithoutServer(PcKind.Cashier));
        Assert.Equal(NoServerStep.AskForServer, InstalledKind.WithoutServer(PcKind.Server));
        Assert.Equal(NoServerStep.Refuse, InstalledKind.WithoutServer(PcKind.Unknown));
    }

    private static UpdateStatus Status(UpdateState state, string? available = "1.3.0.0", string? reason = null,
        DateTimeOffset? at = null) =>
        new(1, "1.2.0.0", state, available, null, at ?? DateTimeOffset.UtcNow, reason);

    [Fact]
    public void The_update_status_file_is_read_only_in_the_shapes_the_updater_writes()
    {
        var path = Path.Combine(folder, "status.json");
        // downloadedBytes 5 exceeds totalBytes 3. The status is still read, but both counts are
        // expected back as null.
        File.WriteAllText(path, """
            {"schemaVersion":1,"installed":"1.2.0.0","state":"downloading","available":"1.3.0.0",
             "checkedAt":null,"updatedAt":"2026-12-10T10:00:00Z","downloadedBytes":5,"totalBytes":3}
            """);
        var read = UpdateStatus.Read(path)!;
        Assert.Equal((UpdateState.Downloading, null, null), (read.State, read.DownloadedBytes, read.TotalBytes));

        Assert.Null(UpdateStatus.Read(Path.Combine(folder, "none.json")));
        // Each pass spoils one field: a two-part version, an unknown state, or schema 2. Each must
        // make Parse return null rather than throw.
        foreach (var broken in new[] { "\"installed\":\"1.2.0.0\"", "\"state\":\"downloading\"", "\"schemaVersion\":1" })
        {
            var text = File.ReadAllText(path).Replace(broken, broken switch
            {
                "\"installed\":\"1.2.0.0\"" => "\"installed\":\"1.2\"",
                "\"state\":\"downloading\"" => "\"state\":\"exploded\"",
                _ => "\"schemaVersion\":2",
            });
            Assert.Null(UpdateStatus.Parse(Encoding.UTF8.GetBytes(text)));
        }
    }

    [Fact]
    public void The_updates_strip_words_each_state_and_offers_the_right_button()
    {
        var now = DateTimeOffset.UtcNow;
        // 50 << 20 and 200 << 20 bytes are 50 and 200 MB, and 50 of 200 gives the 25% in the
        // label.
        var downloading = Status(UpdateState.Downloading) with { DownloadedBytes = 50L << 20, TotalBytes = 200L << 20 };
        Assert.Equal(new UpdateBar("Downloading update 1.3.0.0… 50 of 200 MB (25%)", null, UpdateAction.None),
            UpdateView.Bar(downloading, English, now, null));
        // The same download last updated an hour ago is hidden rather than shown as stale
        // progress.
        Assert.Equal(UpdateBar.Hidden, UpdateView.Bar(downloading with { UpdatedAt = now.AddHours(-1) }, English, now, null));

        var ready = Status(UpdateState.Ready);
        Assert.Equal(new UpdateBar(English.Format(ShellString.UpdateReady, "1.3.0.0"), "Install now", UpdateAction.InstallNow),
            UpdateView.Bar(ready, English, now, null));
        // Strip hides a ready update while its last argument is null, but offers InstallNow when
        // it holds a time a minute ago.
        Assert.Equal(UpdateBar.Hidden, UpdateView.Strip(ready, English, now, null));
        Assert.Equal(UpdateAction.InstallNow, UpdateView.Strip(ready, English, now, now.AddMinutes(-1)).Action);

        // The failure reason picks the button: download-failed gives CheckNow, shells-open gives
        // InstallNow, and feed-unreachable hides the bar. printer-unhealthy shows the bar with no
        // action.
        Assert.Equal(new UpdateBar("Update failed: " + English[ShellString.ReasonDownload], "Check again", UpdateAction.CheckNow),
            UpdateView.Bar(Status(UpdateState.Failed, reason: "download-failed"), English, now, null));
        Assert.Equal(new UpdateBar("Update failed: " + English[ShellString.ReasonShellsOpen], "Try again", UpdateAction.InstallNow),
            UpdateView.Bar(Status(UpdateState.Failed, reason: "shells-open"), English, now, null));
        Assert.Equal(UpdateBar.Hidden, UpdateView.Bar(Status(UpdateState.Failed, reason: "feed-unreachable"), English, now, null));
        Assert.Equal(UpdateAction.None, UpdateView.Bar(Status(UpdateState.Failed, reason: "printer-unhealthy"), English, now, null).Action);

        var pressed = now.AddSeconds(-10);
        // The press was 10 seconds ago but the status is 5 minutes old, so the bar still says it
        // is checking. A current status with no available version gives the up-to-date label.
        Assert.Equal("Checking for updates…", UpdateView.Bar(Status(UpdateState.Current, at: now.AddMinutes(-5)), English, now, pressed).Label);
        Assert.Equal("BeldeTo is up to date", UpdateView.Bar(Status(UpdateState.Current, null), English, now, pressed).Label);
        // An unrecognised reason falls back to the generic unknown-reason text.
        Assert.Equal(English[ShellString.ReasonUnknown], English[UpdateView.ReasonKey("something-new")]);
        Assert.Equal(English.Format(ShellString.StateFailed, English[ShellString.ReasonRejected]),
            UpdateView.Describe(Status(UpdateState.Failed, reason: "signature-invalid"), English));
    }

    [Fact]
    public async Task An_update_installs_when_somebody_may_be_asked_or_quietly_at_night()
    {
        var ready = Status(UpdateState.Ready);
        var day = new DateTime(2026, 12, 10, 14, 0, 0);
        var night = new DateTime(2026, 12, 10, 2, 0, 0);
        var now = DateTimeOffset.UtcNow;

        // During the day it asks when the last argument is null, but not when it holds a time an
        // hour ahead; at night it never asks.
        Assert.True(UpdatePrompt.Ask(ready, day, now, null));
        Assert.False(UpdatePrompt.Ask(ready, day, now, now.AddHours(1)));
        Assert.False(UpdatePrompt.Ask(ready, night, now, null));
        // A span of 10 minutes allows a quiet night install and 9 minutes does not, which puts the
        // threshold between the two.
        Assert.True(UpdatePrompt.InstallQuietly(ready, night, TimeSpan.FromMinutes(10)));
        Assert.False(UpdatePrompt.InstallQuietly(ready, night, TimeSpan.FromMinutes(9)));
        // Installing is allowed only for the version that is ready. A downloading status allows
        // nothing.
        Assert.True(UpdatePrompt.MayInstall(ready, "1.3.0.0"));
        Assert.False(UpdatePrompt.MayInstall(ready, "1.4.0.0"));
        Assert.False(UpdatePrompt.MayInstall(Status(UpdateState.Downloading), null));
        Assert.True(ShellBridge.AskNow(Status(UpdateState.Failed, reason: "shells-open")));

        var since = now.AddMinutes(-1);
        // since is one minute ago. A ready status newer than since installs. One updated a second
        // before since waits, as it predates the request.
        Assert.Equal(ForcedStep.Install, UpdatePrompt.Forced(ready, since, now));
        Assert.Equal(ForcedStep.Tell, UpdatePrompt.Forced(Status(UpdateState.Current, null), since, now));
        Assert.Equal(ForcedStep.Wait, UpdatePrompt.Forced(ready with { UpdatedAt = since.AddSeconds(-1) }, since, now));
        // A status still checking 16 minutes later gives up, yet StillMoving reports it as still
        // in progress.
        var gaveUp = UpdatePrompt.Forced(Status(UpdateState.Checking), since, now.AddMinutes(16));
        Assert.Equal(ForcedStep.GiveUp, gaveUp);
        Assert.True(UpdatePrompt.StillMoving(gaveUp, Status(UpdateState.Checking), now));
        Assert.Equal(English[ShellString.UpdateChecking], UpdatePrompt.GaveUp(Status(UpdateState.Checking), English));

        // AfterCheck reads one status per call from the queue and is expected to return the first
        // ready one, after checking and verifying.
        var reads = new Queue<UpdateStatus?>([Status(UpdateState.Checking), Status(UpdateState.Verifying), ready]);
        Assert.Equal(ready, await UpdatePrompt.AfterCheck(reads.Dequeue, () => Task.CompletedTask));
    }

    [Fact]
    public void An_update_is_announced_once_per_newer_version()
    {
        // The first version seen is recorded silently. A newer version is returned once. Repeats,
        // older versions and non-numeric versions give null.
        Assert.Null(VersionNotice.Take(folder, "1.2.0.0"));
        Assert.Null(VersionNotice.Take(folder, "1.2.0.0"));
        Assert.Equal("1.3.0.0", VersionNotice.Take(folder, "1.3.0.0"));
        Assert.Null(VersionNotice.Take(folder, "1.3.0.0"));
        Assert.Null(VersionNotice.Take(folder, "1.1.0.0"));
        Assert.Null(VersionNotice.Take(folder, "dev"));
    }

    [Fact]
    public void The_page_may_ask_only_from_its_own_origin()
    {
        var policy = new OriginPolicy("https://pos.internal:47800");
        // Requests are accepted only from the policy's origin. Each kind also needs its own
        // message text, so install-update does not count as a join request.
        Assert.True(ShellBridge.IsInstallRequest(policy, "https://pos.internal:47800/owner", "install-update"));
        Assert.False(ShellBridge.IsInstallRequest(policy, "https://evil.example/", "install-update"));
        Assert.True(ShellBridge.IsJoinRequest(policy, "https://pos.internal:47800/", "join-again"));
        Assert.False(ShellBridge.IsJoinRequest(policy, "https://pos.internal:47800/", "install-update"));
    }

    [Fact]
    public void The_shell_trusts_exactly_its_servers_own_self_signed_key()
    {
        // Each call makes a fresh P-256 key, valid a day either side of now, so server and other
        // never share a key.
        static X509Certificate2 Certificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return new CertificateRequest("CN=pos.internal", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
        using var server = Certificate();
        using var other = Certificate();
        // The pin covers the server's SubjectPublicKeyInfo; a self-signed flag, a matching key and
        // a non-null pin are all needed.
        var pin = KeyPin.Of(server.PublicKey.ExportSubjectPublicKeyInfo());

        Assert.True(ServerKey.Allows(selfSigned: true, pin, server));
        Assert.False(ServerKey.Allows(selfSigned: false, pin, server));
        Assert.False(ServerKey.Allows(selfSigned: true, pin, other));
        Assert.False(ServerKey.Matches(null, server));
    }

    [Fact]
    public void The_relaunch_script_opens_only_the_shell_by_its_absolute_path()
    {
        // The path has spaces and an apostrophe, which the expected PowerShell single-quoted
        // literal doubles.
        var script = Relauncher.Script(@"C:\Program Files\Bob's Shop\app\BeldeTo.exe");
        Assert.Contains(@"$app = 'C:\Program Files\Bob''s Shop\app\BeldeTo.exe'", script);
        Assert.Contains(@"'Global\VelraNor.Update'", script);
        // Refused paths: a relative name, a different executable, a path with a parent step, and a
        // non-Windows path.
        foreach (var path in new[] { "BeldeTo.exe", @"C:\tools\Other.exe", @"C:\app\..\BeldeTo.exe", "/opt/beldeto/app/BeldeTo.exe" })
            Assert.Throws<ArgumentException>(() => Relauncher.Script(path));
        // -EncodedCommand is second to last, so the encoded script is the final argument.
        Assert.Equal("-EncodedCommand", Relauncher.Arguments(@"C:\app\BeldeTo.exe")[^2]);
    }

    [Fact]
    public void The_node_service_replies_are_read_from_their_last_json_line()
    {
        // The reply is taken from its last JSON line after a plain progress line; a null reply
        // reads as FAILED.
        Assert.Equal("FORGOTTEN", JoinShop.Result("starting\n{\"result\":\"FORGOTTEN\"}\n"));
        Assert.Equal("FAILED", JoinShop.Result(null!));
        // An empty owner list, or a pcs entry carrying only a name despite result OK, reads as
        // FAILED.
        Assert.Equal("FAILED", OwnerReset.Parse("{\"owners\":[]}").Result);
        Assert.Equal("FAILED", RemovePc.Parse("{\"result\":\"OK\",\"pcs\":[{\"name\":\"x\"}]}").Result);
        Assert.Equal(ShellString.ResetOwnerNeedsAdministrator, OwnerReset.ListProblem("ADMINISTRATOR_REQUIRED"));
        Assert.Equal(ShellString.ResetOwnerListFailed, OwnerReset.ListProblem("OWNER_NOT_FOUND"));
        // Three characters are too short and 37 é characters too long. Unequal entries differ, and
        // a valid matching pair gives null.
        Assert.Equal(ShellString.PasswordTooShort, OwnerReset.Check("abc", "abc"));
        Assert.Equal(ShellString.PasswordTooLong, OwnerReset.Check(new string('é', 37), new string('é', 37)));
        Assert.Equal(ShellString.PasswordsDiffer, OwnerReset.Check("secret1", "secret2"));
        Assert.Null(OwnerReset.Check("secret1", "secret1"));

        // CHOOSE with a shop shows the shop list. REFUSED lets the user ask again or decline. No
        // status means the service is down, and KEY_CHANGED shows the looking message.
        Assert.Equal(new JoinView(ShellString.JoinChoose, ShowShops: true),
            JoinShop.View(new FinderStatus("CHOOSE", null, [new FinderShop("pin", "Chez Nous", "192.168.1.20")], null)));
        Assert.Equal(new JoinView(ShellString.JoinRefused, CanAskAgain: true, CanDecline: true),
            JoinShop.View(new FinderStatus("REFUSED", "Chez Nous", [], null)));
        Assert.Equal(ShellString.JoinServiceDown, JoinShop.View(null).Message);
        Assert.Equal(ShellString.JoinLooking, JoinShop.View(new FinderStatus("KEY_CHANGED", null, [], null)).Message);
    }

    [Fact]
    public void Every_shell_string_has_its_words_in_every_language()
    {
        // Every key must have non-blank text in each of the three cultures, and Arabic must lay
        // out right to left.
        foreach (var culture in new[] { "en-US", "fr-FR", "ar-MA" })
        {
            var text = ShellText.For(CultureInfo.GetCultureInfo(culture));
            Assert.All(Enum.GetValues<ShellString>(), key => Assert.False(string.IsNullOrWhiteSpace(text[key])));
        }
        Assert.True(ShellText.For(CultureInfo.GetCultureInfo("ar-MA")).RightToLeft);
    }
}
