// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), whose Edge runtime does not exist here: only
// the members ShellForm uses. Navigate raises NavigationStarting (a cancelled navigation completes as OperationCanceled),
// then WebResourceRequested for the document (its deferral and the Response it sets are honoured; otherwise the control
// fetches the address itself, keeping cookies), shows the page's text and links, or the status of a refused one, and
// raises NavigationCompleted. A response that is not a page raises DownloadStarting and saves it where that leaves
// ResultFilePath. No script runs: a link with a data-message attribute posts that message to WebMessageReceived, as
// the page's script would.
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, OperationCanceled }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2WebResourceContext { All, Document }
    public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, All = -1 }
    public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

    public sealed class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments, string? language,
        string? targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object? customSchemeRegistrations)
    {
        public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; } = allowSingleSignOnUsingOSPrimaryAccount;
    }

    public sealed class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private set; }

        /// <summary>
        /// CreateAsync ignores the browser folder and the options and never throws
        /// WebView2RuntimeNotFoundException here; the real call throws it when no Edge runtime is
        /// installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder,
            CoreWebView2EnvironmentOptions? options) => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        public Stream? Content => content;
        public int StatusCode => statusCode;
        public string ReasonPhrase => reasonPhrase;
        public string Headers => headers;
    }

    public sealed class CoreWebView2WebResourceRequest(string uri, string method)
    {
        public string Uri => uri;
        public string Method => method;
    }

    public sealed class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> done = new();
        internal Task Done => done.Task;
        public void Complete() => done.TrySetResult(true);
        public void Dispose() => Complete();
    }

    public abstract class DeferrableEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? Deferral;
        public CoreWebView2Deferral GetDeferral() => Deferral = new CoreWebView2Deferral();
        internal Task Finished => Deferral?.Done ?? Task.CompletedTask;
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context) : DeferrableEventArgs
    {
        public CoreWebView2WebResourceRequest Request => request;
        public CoreWebView2WebResourceContext ResourceContext => context;
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode,
        CoreWebView2WebErrorStatus webErrorStatus = CoreWebView2WebErrorStatus.Unknown) : EventArgs
    {
        public bool IsSuccess => isSuccess;
        public int HttpStatusCode => httpStatusCode;
        public CoreWebView2WebErrorStatus WebErrorStatus => webErrorStatus;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        /// <summary>
        /// Always true in this stub, whereas the real control reports whether the user started the
        /// new window.
        /// </summary>
        public bool IsUserInitiated => true;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2CancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2Certificate(X509Certificate2 certificate)
    {
        public X509Certificate2 ToX509Certificate2() => new(certificate);
    }

    public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs(CoreWebView2Certificate certificate, CoreWebView2WebErrorStatus status) : EventArgs
    {
        public CoreWebView2Certificate ServerCertificate => certificate;
        public CoreWebView2WebErrorStatus ErrorStatus => status;
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string message) : EventArgs
    {
        public string Source => source;
        public string TryGetWebMessageAsString() => message;
    }

    public sealed class CoreWebView2DownloadOperation(string uri)
    {
        public string Uri => uri;
    }

    public sealed class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath) : DeferrableEventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation => operation;
        public string ResultFilePath { get; set; } = resultFilePath;
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// The stub only stores these flags and nothing reads them; with the real control, for example,
    /// turning IsWebMessageEnabled off stops page messages.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public sealed class CoreWebView2Profile
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2Cookie(string name, string value, string domain, string path)
    {
        public string Name => name;
        public string Value => value;
        public string Domain => domain;
        public string Path => path;
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
        public DateTime Expires { get; set; }
    }

    public sealed class CoreWebView2CookieManager(CookieContainer cookies)
    {
        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(name, value, domain, path);

        /// <summary>
        /// SameSite is dropped when the cookie goes into the container. The real cookie manager
        /// keeps it.
        /// </summary>
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) => cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain)
        {
            HttpOnly = cookie.IsHttpOnly, Secure = cookie.IsSecure, Expires = cookie.Expires
        });
    }

    public sealed class CoreWebView2
    {
        private readonly CookieContainer cookies = new();
        private readonly HttpClient client;
        private readonly Action<Uri, string, IReadOnlyList<(string Text, string Target, bool Message)>> show;
        private bool filtered;

        internal CoreWebView2(Action<Uri, string, IReadOnlyList<(string Text, string Target, bool Message)>> show)
        {
            this.show = show;
            CookieManager = new CoreWebView2CookieManager(cookies);
            // AllowAutoRedirect is off, so a 3xx response is shown as its status and text, where
            // the real control follows the redirect. Cookies live only in memory, not in the user
            // data folder.
            client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false, CookieContainer = cookies, ServerCertificateCustomValidationCallback = CertificateAllowed
            });
        }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; }
        public Uri? Source { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        /// <summary>
        /// FrameNavigationStarting, NewWindowRequested, PermissionRequested,
        /// BasicAuthenticationRequested, ClientCertificateRequested, LaunchingExternalUriScheme and
        /// ProcessFailed are never raised by the stub. The real control raises each of them.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2CancelEventArgs>? BasicAuthenticationRequested;
        public event EventHandler<CoreWebView2CancelEventArgs>? ClientCertificateRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2CancelEventArgs>? LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<EventArgs>? ProcessFailed;

        /// <summary>
        /// The address pattern and context are ignored: once any filter is added, every top-level
        /// navigation raises WebResourceRequested. The real control matches the pattern and
        /// resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds) => filtered = true;

        /// <summary>
        /// No script runs, and the result is always the JSON text null; the real control evaluates
        /// the script and returns its JSON result.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");

        internal void PostMessage(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source?.AbsoluteUri ?? "", message));

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, 0, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            var target = new Uri(uri);
            int status;
            string type, disposition = "";
            byte[] body;
            var requested = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, "GET"), CoreWebView2WebResourceContext.Document);
            if (filtered) WebResourceRequested?.Invoke(this, requested);
            await requested.Finished;
            if (requested.Response is { } response)
            {
                status = response.StatusCode;
                type = Header(response.Headers, "Content-Type") ?? "";
                using var content = new MemoryStream();
                response.Content?.CopyTo(content);
                body = content.Length > 0 ? content.ToArray() : Encoding.UTF8.GetBytes(response.ReasonPhrase);
            }
            else
            {
                try
                {
                    using var fetched = await client.GetAsync(target);
                    status = (int)fetched.StatusCode;
                    type = fetched.Content.Headers.ContentType?.MediaType ?? "";
                    disposition = fetched.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "";
                    body = await fetched.Content.ReadAsByteArrayAsync();
                }
                catch (HttpRequestException error)
                {
                    show(target, error.Message, []);
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, 0));
                    return;
                }
            }
            if (status is >= 200 and < 300 && (disposition.Length > 0 || !type.StartsWith("text/html", StringComparison.Ordinal)))
            {
                await Download(uri, disposition.Length > 0 ? disposition : Path.GetFileName(target.AbsolutePath), body);
                return;
            }
            var html = Encoding.UTF8.GetString(body);
            var links = Regex.Matches(html, "<a\\s+(href|data-message)=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline).Cast<Match>()
                .Select(link => (Plain(link.Groups[3].Value), link.Groups[1].Value == "href" ? new Uri(target, link.Groups[2].Value).AbsoluteUri : link.Groups[2].Value,
                    link.Groups[1].Value != "href")).ToList();
            Source = target;
            show(target, status is >= 200 and < 300 ? Plain(html) : $"{status} {Plain(html)}", links);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status is >= 200 and < 300, status));
        }

        private async Task Download(string uri, string name, byte[] body)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var starting = new CoreWebView2DownloadStartingEventArgs(new CoreWebView2DownloadOperation(uri), Path.Combine(folder, name));
            DownloadStarting?.Invoke(this, starting);
            await starting.Finished;
            if (starting.Cancel) return;
            Directory.CreateDirectory(Path.GetDirectoryName(starting.ResultFilePath)!);
            File.WriteAllBytes(starting.ResultFilePath, body);
        }

        private bool CertificateAllowed(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            if (certificate is null) return false;
            var status = (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0
                ? CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect : CoreWebView2WebErrorStatus.CertificateIsInvalid;
            var detected = new CoreWebView2ServerCertificateErrorDetectedEventArgs(new CoreWebView2Certificate(certificate), status);
            ServerCertificateErrorDetected?.Invoke(this, detected);
            return detected.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
        }

        private static string? Header(string headers, string name) => headers.Split(["\r\n"], StringSplitOptions.None)
            .Where(line => line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(line => line.Substring(name.Length + 1).Trim()).FirstOrDefault();

        private static string Plain(string html) => WebUtility.HtmlDecode(Regex.Replace(
            Regex.Replace(html, "<(head|script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline), "<[^>]+>", " ")).Trim();
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public sealed class WebView2 : Control
    {
        private readonly TextBox page = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly FlowLayoutPanel links = new() { Dock = DockStyle.Bottom, AutoSize = true };

        public WebView2()
        {
            page.KeyDown += (_, args) => OnKeyDown(args);
            Controls.Add(page);
            Controls.Add(links);
        }

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public Uri? Source => CoreWebView2?.Source;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(Show);
            return Task.CompletedTask;
        }

        private void Show(Uri address, string text, IReadOnlyList<(string Text, string Target, bool Message)> found)
        {
            page.Text = address.AbsoluteUri + Environment.NewLine + Environment.NewLine + text;
            links.Controls.Clear();
            foreach (var (label, target, message) in found)
            {
                var link = new LinkLabel { Text = label, AutoSize = true };
                link.LinkClicked += (_, _) => { if (message) CoreWebView2.PostMessage(target); else CoreWebView2.Navigate(target); };
                links.Controls.Add(link);
            }
        }
    }
}
