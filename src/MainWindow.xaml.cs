/*
 * Main browser window. It wires the status collector to the welcome panel, records the browser
 * version and user agent once the HttpClient control's WebView2 initializes, and opens each
 * requested address or page-created window as a TabWebView tab. Tabs report whether they need
 * content security. The window keeps the set of tabs that do and excludes itself from screen
 * capture while that set is non-empty.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Windows.Win32.UI.WindowsAndMessaging;

namespace LandaVio
{
    public partial class MainWindow : Window
    {
        private readonly CollectStatus m_collectStatus;

        /// <summary>
        /// Tabs that show a secured domain; while any is here, the window is excluded from screen
        /// capture.
        /// </summary>
        private readonly HashSet<TabWebView> m_securedTabs = new HashSet<TabWebView>();

        public MainWindow()
        {
            this.InitializeComponent();

            this.m_collectStatus = new CollectStatus();
            this.m_collectStatus.CollectedStatusChanged += this.WelcomePanel.CollectedStatusChanged;
            this.WelcomePanel.UpdateCollectedStatusRequested += (sender, e) => this.m_collectStatus.Collect();
            this.WelcomePanel.NewTabRequested += (sender, uri) => this.OpenTab(new TabWebView(uri));
            this.HttpClient.WebView.CoreWebView2InitializationCompleted += this.HttpClient_CoreWebView2InitializationCompleted;
        }

        private void HttpClient_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                this.m_collectStatus.BrowserVersion = this.HttpClient.WebViewVersion;
                this.m_collectStatus.BrowserUserAgent = this.HttpClient.WebView.CoreWebView2.Settings.UserAgent;
            }
            // Collect runs whether or not initialization succeeded; on failure the version and
            // user agent are left as they were.
            this.m_collectStatus.Collect();
        }

        private void OpenTab(TabWebView view)
        {
            var tab = new TabItem { Header = "New Tab", Content = view };
            view.ContentSecurityRequired += this.TabWebView_ContentSecurityRequired;
            view.RequestNewWindow += this.TabWebView_RequestNewWindow;
            view.CoreWebView2InitializationCompleted += (sender, e) =>
            {
                if (e.IsSuccess)
                {
                    // Subscribed only after successful initialization, since CoreWebView2 is null
                    // until then.
                    view.CoreWebView2.DocumentTitleChanged += (s, args) => tab.Header = view.CoreWebView2.DocumentTitle;
                }
            };
            this.Tabs.Items.Add(tab);
            this.Tabs.SelectedItem = tab;
        }

        /// <summary>
        /// The new view opens no address of its own: the page's new window is set to it once it
        /// has initialized.
        /// </summary>
        private void TabWebView_RequestNewWindow(TabWebView sender, CoreWebView2InitializationCompletedHandler completedHandler)
        {
            var view = new TabWebView();
            view.CoreWebView2InitializationCompleted += (s, e) => completedHandler(view.CoreWebView2, e);
            this.OpenTab(view);
        }

        private bool TabWebView_ContentSecurityRequired(TabWebView sender, bool required)
        {
            if (required)
            {
                // A set, so repeated true reports from one tab count once, and a single false
                // removes it.
                this.m_securedTabs.Add(sender);
            }
            else
            {
                this.m_securedTabs.Remove(sender);
            }
            // For example, with two secured tabs, one reporting false leaves a count of 1 and
            // capture stays excluded; only the last removal restores WDA_NONE.
            var affinity = this.m_securedTabs.Count > 0 ? WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE : WINDOW_DISPLAY_AFFINITY.WDA_NONE;
            // The Win32 call's success is returned to the tab that reported.
            return Windows.Win32.PInvoke.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, affinity);
        }
    }
}
