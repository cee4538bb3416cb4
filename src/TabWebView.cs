using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Linq;
using System.Windows;

namespace LandaVio
{
    public delegate void CommandExecute(object parameter);
    public delegate bool ContentSecurityRequiredHandler(TabWebView sender, bool required);
    public delegate void RequestNewWindowHandler(TabWebView sender, CoreWebView2InitializationCompletedHandler completedHandler);
    public delegate void CoreWebView2InitializationCompletedHandler(CoreWebView2 sender, CoreWebView2InitializationCompletedEventArgs e);
    internal delegate void LicensingStatusChangeHandler(Licensing sender, bool licensed);

    /// <summary>
    /// A browser tab. It asks its owner for content security before each navigation into a secured
    /// unit, and hands each new window that a page asks for to its owner as a new view.
    /// </summary>
    public class TabWebView : WebView2
    {
        /// <summary>
        /// Secured units, whose buttons the licence gates; subdomains are covered by EndsWith.
        /// </summary>
        public static readonly string[] SECURITY_ENABLED_DOMAINS = ["unit-s.portal.example", "unit-b.portal.example"];

        public event ContentSecurityRequiredHandler? ContentSecurityRequired;
        public event RequestNewWindowHandler? RequestNewWindow;

        public TabWebView(string? uri = null)
        {
            CreationProperties = SharedCreationProperties();
            NavigationStarting += TabWebView_NavigationStarting;
            CoreWebView2InitializationCompleted += TabWebView_CoreWebView2InitializationCompleted;

            EnsureCoreWebView2Async();
            if (uri != null)
            {
                Source = new Uri(uri);
            }
        }

        /// <summary>
        /// The same creation properties as WebViewBasedHttpClient's, so all views share one browser
        /// environment.
        /// </summary>
        internal static CoreWebView2CreationProperties SharedCreationProperties()
        {
            return new CoreWebView2CreationProperties
            {
                IsInPrivateModeEnabled = true,
                UserDataFolder = ((App)Application.Current).EdgeUserDirectory
            };
        }

        private void TabWebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            }
        }

        private void TabWebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            var host = new Uri(e.Uri).Host;
            bool required = SECURITY_ENABLED_DOMAINS.Any(domain => host.EndsWith(domain));
            if (ContentSecurityRequired?.Invoke(this, required) != true && required)
            {
                e.Cancel = true;
            }
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var deferral = e.GetDeferral();
            e.Handled = true;
            RequestNewWindow?.Invoke(this, (newWindow, args) =>
            {
                e.NewWindow = newWindow;
                deferral.Complete();
            });
        }
    }

    /// <summary>
    /// Tri-state result: None, meaning undecided, is 0, so it is the default value.
    /// </summary>
    internal enum ShouldCaptureResult
    {
        None = 0,
        Capture = 1,
        Ignore = 2,
    }
}
