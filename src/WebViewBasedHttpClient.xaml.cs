/*
 * Sends HTTP requests through a WebView2 browser and returns each response's status and body text
 * as a task. Request tags each request with a fresh GUID in an X-Request-Id header. It navigates
 * at once if nothing is pending, otherwise it queues the request. The response handler matches the
 * header to the pending TaskCompletionSource, completes it, stops the page and starts one queued
 * request. NavigationCompleted does the same for tagged navigations that get no response. All
 * three maps are shared across these handlers under one Mutex. The authentication handlers pick a
 * licensed client certificate and answer basic-auth challenges from the secured units with
 * credentials built from the licence.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinRT;

namespace LandaVio 
{
    public partial class WebViewBasedHttpClient : UserControl
    {
        public WebView2 WebView { get; private set; }
        /// <summary>
        /// Reads CoreWebView2, which stays null until initialization succeeds, so this throws if
        /// read before that.
        /// </summary>
        public string WebViewVersion { get { return WebView.CoreWebView2.Environment.BrowserVersionString; } }

        /// <summary>
        /// Pending requests keyed by the GUID sent in the X-Request-Id header; an entry stays here
        /// until a response with that id arrives or its navigation fails with no response, and a
        /// non-empty map means a navigation is in flight.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<WebViewResponse>> requestTasks = new Dictionary<string, TaskCompletionSource<WebViewResponse>>();
        /// <summary>
        /// Requests waiting for the in-flight navigation to finish, keyed by their X-Request-Id;
        /// each also has a requestTasks entry from the moment it is queued.
        /// </summary>
        private readonly Dictionary<string, CoreWebView2WebResourceRequest> waitingRequests = new Dictionary<string, CoreWebView2WebResourceRequest>();
        /// <summary>
        /// Taken by Request, the response handler and NavigationCompleted around every read or
        /// change of the maps.
        /// </summary>
        private readonly Mutex webViewMutex = new Mutex();
        /// <summary>
        /// Host that last received a licensed client certificate; basic-auth credentials are given
        /// only to this host.
        /// </summary>
        private string LastClientCertificateRequestHost = "";
        /// <summary>
        /// X-Request-Id of each tagged navigation, keyed by navigation id, so that a navigation
        /// that fails with no response can complete its request.
        /// </summary>
        private readonly Dictionary<ulong, string> navigationRequests = new Dictionary<ulong, string>();

        public WebViewBasedHttpClient()
        {
            InitializeComponent();

            // Creation properties must be set before initialization starts; these match
            // TabWebView.SharedCreationProperties, so this browser uses the same user data folder
            // as the tabs.
            WebView = new WebView2 { 
                CreationProperties = new CoreWebView2CreationProperties { 
                    IsInPrivateModeEnabled = true,
                    UserDataFolder = ((App)Application.Current).EdgeUserDirectory
                }
            };
            this.Content = WebView;
            WebView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

            // Completes asynchronously; Request needs CoreWebView2, so it can only be used after
            // the completed handler has run.
            WebView.EnsureCoreWebView2Async();
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs args)
        {
            // On failure no handlers are attached and CoreWebView2 stays null.
            if (!args.IsSuccess) { return; }
            this.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            this.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            this.WebView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            this.WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            this.WebView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            this.WebView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
            this.WebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            this.WebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            this.WebView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            this.WebView.CoreWebView2.Settings.IsScriptEnabled = true;
            this.WebView.CoreWebView2.Settings.IsWebMessageEnabled = true;

            // The "*" filter with context All selects every URL and resource type for
            // WebResourceRequested.
            this.WebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            this.WebView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            // The response and navigation handlers drive the request queue; the two authentication
            // handlers answer the secured units' challenges.
            this.WebView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
            this.WebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            this.WebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            this.WebView.CoreWebView2.BasicAuthenticationRequested += WebView_BasicAuthenticationRequested;
            this.WebView.CoreWebView2.ClientCertificateRequested += WebView_ClientCertificateRequested;

            System.Diagnostics.Trace.WriteLine("Browser initialization completed: "+ this.WebView.CoreWebView2.Environment.BrowserVersionString);
        }

        /// <summary>
        /// Untagged responses, such as a page's scripts and images, lack the header and are
        /// ignored. For a tagged one, the body is read as UTF-8, its task gets IsError false with
        /// the status and text, and the entry is removed. The page is stopped and one queued
        /// request is navigated. Example: two Request calls in a row; the first navigates and the
        /// second queues, and when the first's response arrives here the second is started.
        /// </summary>
        private async void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            this.webViewMutex.WaitOne();
            try
            {
                if (e.Request.Headers.Contains("X-Request-Id"))
                {
                    if (requestTasks.ContainsKey(e.Request.Headers.GetHeader("X-Request-Id")))
                    {
                        // A null content stream is read through Stream.Null, giving an empty
                        // Content string.
                        var content = await e.Response.GetContentAsync();
                        using (var reader = new StreamReader(content ?? Stream.Null, Encoding.UTF8))
                        {
                            var result = reader.ReadToEnd();
                            var webViewResponse = new WebViewResponse(false, null, e.Response.StatusCode, result);

                            TaskCompletionSource<WebViewResponse> tcs = requestTasks[e.Request.Headers.GetHeader("X-Request-Id")];
                            if (tcs != null )
                            {
                                tcs.SetResult(webViewResponse);
                                this.requestTasks.Remove(e.Request.Headers.GetHeader("X-Request-Id"));
                                // Stops the finished page from loading more before the next tagged
                                // navigation replaces it.
                                WebView.CoreWebView2.Stop();

                                // Only one tagged navigation runs at a time, so the queue advances
                                // by exactly one entry per completed request.
                                if( this.waitingRequests.Count > 0)
                                {
                                    var nextRequest = this.waitingRequests.First();
                                    this.waitingRequests.Remove(nextRequest.Key);
                                    WebView.CoreWebView2.NavigateWithWebResourceRequest(nextRequest.Value);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                this.webViewMutex.ReleaseMutex();
            }
        }

        private void CoreWebView2_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
        }

        private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.RequestHeaders.Contains("X-Request-Id"))
            {
                this.navigationRequests[e.NavigationId] = e.RequestHeaders.GetHeader("X-Request-Id");
            }
        }

        /// <summary>
        /// A tagged navigation that ends with no response at all, such as an unreachable server,
        /// completes its request as an error and starts the next queued request.
        /// </summary>
        private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            this.webViewMutex.WaitOne();
            // The navigation's entry is removed on every outcome. Only a failure with
            // HttpStatusCode 0, meaning no HTTP response came, completes the request here, and
            // only if the response handler hasn't already removed it. Example: an unreachable host
            // gives IsSuccess false and status 0, so the task gets IsError true with the
            // WebErrorStatus name. A 404 is completed by the response handler instead.
            if (this.navigationRequests.Remove(e.NavigationId, out var requestId) && !e.IsSuccess && e.HttpStatusCode == 0
                && this.requestTasks.Remove(requestId, out var tcs))
            {
                tcs.SetResult(new WebViewResponse(true, e.WebErrorStatus.ToString(), null, null));
                if (this.waitingRequests.Count > 0)
                {
                    var nextRequest = this.waitingRequests.First();
                    this.waitingRequests.Remove(nextRequest.Key);
                    WebView.CoreWebView2.NavigateWithWebResourceRequest(nextRequest.Value);
                }
            }
            this.webViewMutex.ReleaseMutex();
        }

        /// <summary>
        /// Sends one tagged request through the browser, so it carries the browser's cookies and
        /// credentials. If another request is pending, this one is queued and is started later by
        /// the response or navigation-completed handler.
        /// </summary>
        public Task<WebViewResponse> Request(string requestUri, string method)
        {
            // A new GUID per call keeps concurrent callers from sharing a map entry.
            String requestId = Guid.NewGuid().ToString();
            // Extra headers are passed as "Name: value" text; the browser sends this one with the
            // navigation, and it is read back from e.Request in the response handler.
            var r = WebView.CoreWebView2.Environment.CreateWebResourceRequest(requestUri, method, null, "X-Request-Id: " + requestId);

            this.webViewMutex.WaitOne();
            var tcs = new TaskCompletionSource<WebViewResponse>();
            // A non-empty requestTasks means a navigation is in flight. The check and the Add
            // below are under one mutex hold, so two callers can't both start a navigation.
            if( this.requestTasks.Count > 0)
            {
                this.waitingRequests.Add(requestId, r);
            }
            else
            {
                WebView.CoreWebView2.NavigateWithWebResourceRequest(r);
            }
            // Registered for started and queued requests alike; the caller awaits the returned
            // task, which only the two completion handlers finish.
            this.requestTasks.Add(requestId, tcs);
            this.webViewMutex.ReleaseMutex();

            return tcs.Task;

        }

        /// <summary>
        /// Credentials are set only for a secured-unit host that last got the licensed client
        /// certificate, and only when a licence, a key and a detected MAC are present. Otherwise
        /// the response is left unset.
        /// </summary>
        private void WebView_BasicAuthenticationRequested(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        {
            Uri uri = new Uri(e.Uri);
            var licensing = ((App)Application.Current).Licensing;
            if( licensing == null) { return; }
            if (uri.Host != this.LastClientCertificateRequestHost) { return; }
            if( licensing.LicenseKey == null) { return; }
            if (licensing.LastMacAddress == null) { return; }
            foreach ( string domain in TabWebView.SECURITY_ENABLED_DOMAINS)
            {
                if (uri.Host.EndsWith(domain)) {
                    // The MAC's colons become dashes, followed by a dash and the key's first 12
                    // characters; Substring(12, 52) below needs a key of at least 64 characters or
                    // throws ArgumentOutOfRangeException.
                    String username = licensing.LastMacAddress.Replace(":", "-") + "-" + licensing.LicenseKey.Substring(0, 12);
                    // Password is the URL-safe Base64 of Licensing.GetHash over the key's
                    // characters 12 through 63.
                    String password = GetBase64Data(Licensing.GetHash(licensing.LicenseKey.Substring(12, 52), 7426));
                    e.Response.UserName = username;
                    e.Response.Password = password;
                    return;
                }
            }

        }

        private static String GetBase64Data(byte[] data)
        {
            // Base64url form: padding dropped, '+' to '-', '/' to '_'; for example bytes FB FF
            // encode as "+/8=" and come out as "-_8".
            return Convert.ToBase64String(data).Replace("=", "").Replace("+", "-").Replace("/", "_");
        }

        /// <summary>
        /// Chooses the first mutually trusted certificate whose subject's REQ group equals the
        /// installed key and whose MAC group equals both the licensed and the currently detected
        /// MAC. Its host is remembered for basic auth.
        /// </summary>
        private void WebView_ClientCertificateRequested(object? sender, CoreWebView2ClientCertificateRequestedEventArgs e)
        {
            Licensing licensing = ((App)Application.Current).Licensing;

            var regex = Licensing.COMMON_NAME_REGEX();
            foreach (var clientCertificate in e.MutuallyTrustedCertificates)
            {
                var certificate = clientCertificate.ToX509Certificate2();
                var match = regex.Match(certificate.Subject);
                var licensedMacAddress = match.Groups["MAC"].Value;
                var licenseKey = match.Groups["REQ"].Value;

                // Confirm certificate is registered for this machine
                if (licenseKey == licensing.LicenseKey && licensedMacAddress == licensing.LicensedMACAddress && licensedMacAddress == licensing.LastMacAddress)
                {
                    e.Handled = true;
                    e.SelectedCertificate = clientCertificate;
                    LastClientCertificateRequestHost = e.Host;
                    return;
                }
            }
            // With no licensed certificate, a secured unit's request is still marked handled with
            // no certificate selected, so it continues without one instead of showing a selection
            // dialog; other hosts get default handling.
            foreach (string domain in TabWebView.SECURITY_ENABLED_DOMAINS)
            {
                if (e.Host.EndsWith(domain))
                {
                    e.Handled = true;
                }
            }
        }
    }
    /// <summary>
    /// Result of one Request: either IsError with a WebErrorStatus name and null status and
    /// content, or the HTTP status and body text. An HTTP error status such as 500 still has
    /// IsError false.
    /// </summary>
    public class WebViewResponse
    {
        public bool IsError { get; private set; } = false;
        public string? ErrorMessage { get; private set; }
        public int? StatusCode { get; private set; }
        public string? Content { get; private set; }

        public WebViewResponse(Boolean isError, string? errorMessage, int? statusCode, string? content)
        {
            this.IsError = isError;
            this.ErrorMessage = errorMessage;
            this.StatusCode = statusCode;
            this.Content = content;
        }
    }
}
