using Microsoft.Web.WebView2.Core;

namespace LandaVio
{
    public delegate void CommandExecute(object parameter);
    public delegate bool ContentSecurityRequiredHandler(TabWebView sender, bool required);
    public delegate void RequestNewWindowHandler(TabWebView sender, CoreWebView2InitializationCompletedHandler completedHandler);
    public delegate void CoreWebView2InitializationCompletedHandler(CoreWebView2 sender, CoreWebView2InitializationCompletedEventArgs e);
    internal delegate void LicensingStatusChangeHandler(Licensing sender, bool licensed);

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
