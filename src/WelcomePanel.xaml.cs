/*
 * Start panel that reports the machine's collected status, handles licence installation and
 * licence requests, and opens units as tabs by raising NewTabRequested. Buttons are set from two
 * paths: licensing status changes, and each CollectedStatus, which may come from any thread and is
 * run on the dispatcher captured at construction. Each status also sets Licensing.LastMacAddress
 * to the first Ethernet address, which the HTTP client's authentication handlers compare. The Unit
 * B and S buttons open only when the machine is compatible and licensed. Refresh raises
 * UpdateCollectedStatusRequested to ask for a new status.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LandaVio
{
    public partial class WelcomePanel : UserControl
    {
        /// <summary>
        /// Carries the URL to open; the panel opens no tabs itself.
        /// </summary>
        public event EventHandler<string> NewTabRequested;

        /// <summary>
        /// Captured in the constructor so CollectedStatusChanged can be called from any thread.
        /// </summary>
        private System.Windows.Threading.Dispatcher m_guiDispatcher;
        /// <summary>
        /// Null until the first status arrives; the licensing handler treats null as incompatible.
        /// </summary>
        private CollectedStatus? LastCollectStatus;

        /// <summary>
        /// First Ethernet address of the latest compatible status, or null; licence install and
        /// request need it.
        /// </summary>
        private string? m_lastMACAddress;

        /// <summary>
        /// Indented, and every Unicode range is left unescaped, so non-ASCII text in the status
        /// shows as written.
        /// </summary>
        private JsonSerializerOptions m_jsonSerializerOption = new JsonSerializerOptions()
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All),
        };

        public WelcomePanel()
        {
            this.m_guiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            this.InitializeComponent();

            // The support site's view: its creation properties are those of the other views, set
            // before it initializes, and its new windows are subscribed once, not on every Loaded.
            this.SupportWebView.CreationProperties = TabWebView.SharedCreationProperties();
            this.SupportWebView.CoreWebView2InitializationCompleted += (sender, e) =>
            {
                if (e.IsSuccess)
                {
                    this.SupportWebView.CoreWebView2.NewWindowRequested += this.CoreWebView2_NewWindowRequested;
                }
            };
            // Setting Source starts initialization, so the creation properties and handler above
            // must come first.
            this.SupportWebView.Source = new Uri("https://portal.example");

            ((App)Application.Current).Licensing.LicensingStatusChanged += this.Licensing_LicensingStatusChanged;
            // Run once at start so an already installed licence is reflected immediately.
            this.Licensing_LicensingStatusChanged(((App)Application.Current).Licensing, ((App)Application.Current).Licensing.LicenseKey != null);
        }

        /// <summary>
        /// Unit buttons need a licence and a last status that is compatible. For example, licensed
        /// with no status yet leaves them off. Once licensed, the key box turns read-only and both
        /// licence buttons are disabled; the else branch only changes the text.
        /// </summary>
        private void Licensing_LicensingStatusChanged(Licensing sender, bool licensed)
        {
            OpenUnitSButton.IsEnabled = licensed && LastCollectStatus?.is_unit_b_s_compatible == true;
            OpenUnitBButton.IsEnabled = licensed && LastCollectStatus?.is_unit_b_s_compatible == true;
            DataInOutUnitBButton.IsEnabled = licensed && LastCollectStatus?.is_unit_b_s_compatible == true;
            if ( licensed) 
            {
                LicenseKeyTextBox.Text = "Licensed for " + sender.LicensedMACAddress;
                LicenseKeyTextBox.IsReadOnly = true;
                LicenseKeyTextBox.IsReadOnlyCaretVisible = true;
                LicenseKeyInstallButton.IsEnabled = false;
                LicenseRequest.IsEnabled = false;
            }
            else
            {
                LicenseKeyTextBox.Text = "No License Key";
            }
        }

        /// <summary>
        /// New windows from the support site open as tabs instead.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            NewTabRequested?.Invoke(this, e.Uri);
        }

        private void OpenSupportButton_Click(object sender, RoutedEventArgs e)
        {
            NewTabRequested?.Invoke(this, "https://portal.example");
        }
        private void OpenUnitAButton_Click(object sender, RoutedEventArgs e)
        {
            NewTabRequested?.Invoke(this, "https://unit-a.portal.example");
        }
        private void OpenUnitSButton_Click(object sender, RoutedEventArgs e)
        {
            NewTabRequested?.Invoke(this, "https://unit-s.portal.example");
        }
        private void OpenUnitBButton_Click(object sender, RoutedEventArgs e)
        {
            NewTabRequested?.Invoke(this, "https://unit-b.portal.example");
        }
        private void OpenUnitBDataInOut_Click(object sender, RoutedEventArgs e)
        {
            NewTabRequested?.Invoke(this, "https://import.unit-b.portal.example");
        }

        /// <summary>
        /// Invoke blocks the calling thread until the UI has been updated from this status.
        /// </summary>
        public void CollectedStatusChanged(object sender, CollectedStatus collected)
        {
            this.m_guiDispatcher.Invoke(() =>
            {
                Licensing licensing = ((App)Application.Current).Licensing;
                // Update MAC Address
                this.m_lastMACAddress = null;
                if (collected.is_unit_b_s_compatible == false) 
                {
                    MACAdressTextBox.Text = "Not comaptible with Unit B and S";
                }
                else if (collected.ethernet_physical_address_list.Count > 0) // Get first MAC Address
                {
                    MACAdressTextBox.Text = collected.ethernet_physical_address_list[0];
                    this.m_lastMACAddress = collected.ethernet_physical_address_list[0];
                }
                else
                {
                    MACAdressTextBox.Text = "No ethernet device for the Internet connection was found.";
                }
                // Set even when null, so the basic-auth handler declines and no certificate
                // matches until a MAC is found.
                licensing.LastMacAddress = this.m_lastMACAddress;

                // License Check
                bool
                    MACAddressMatched = licensing.LicenseKey != null && (this.m_lastMACAddress == licensing.LicensedMACAddress);

                // JSON
                string jsonString = JsonSerializer.Serialize(collected, this.m_jsonSerializerOption);
                this.Status.Text = jsonString;

                // Unit A needs neither compatibility nor a licence.
                OpenUnitAButton.IsEnabled = true;
                // The non-short-circuit & on two bools gives the same result as &&.
                OpenUnitBButton.IsEnabled =          collected.is_unit_b_s_compatible & MACAddressMatched;
                DataInOutUnitBButton.IsEnabled =     collected.is_unit_b_s_compatible & MACAddressMatched;
                OpenUnitSButton.IsEnabled =          collected.is_unit_b_s_compatible & MACAddressMatched;
                LicenseRequest.IsEnabled =           collected.is_unit_b_s_compatible && !MACAddressMatched;
                LicenseKeyInstallButton.IsEnabled=   collected.is_unit_b_s_compatible && !MACAddressMatched;

                String connectionStateString = "";
                // Each incompatibility reason is listed on its own line under a heading; with
                // none, the text is "Ready".
                if (collected.is_unit_b_s_compatible == false) 
                {
                    connectionStateString += "This machine is not compatible with Unit B/S.\n";
                    foreach (var reason in collected.unit_b_s_incompatible_reason)
                    {
                        connectionStateString += "  * " + reason + "\n";
                    }
                }
                if( connectionStateString == "") { connectionStateString = "Ready"; }
                this.ConnectionStatus.Text = connectionStateString;

                // Stored last, so later licensing changes judge the buttons by this status.
                this.LastCollectStatus = collected;
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void CopyMACAddress_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(MACAdressTextBox.Text);
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(Status.Text);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            UpdateCollectedStatusRequested?.Invoke(this, EventArgs.Empty);
        }


        public event EventHandler UpdateCollectedStatusRequested;

        /// <summary>
        /// Navigation whose URL starts with the support address stays in this view; any other is
        /// cancelled here and opened as a new tab.
        /// </summary>
        private void WebView2_NavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWith("https://portal.example"))
            {
                return;
            }
            else
            {
                NewTabRequested?.Invoke(this, e.Uri);
                e.Cancel = true;
            }
        }

        private void LicenseKeyInstallButton_Click(object sender, RoutedEventArgs e)
        {
            // A license key can only be installed for a detected MAC; the chosen .crt file's text
            // is passed with it, and only LicensingException is shown as an install error.
            if (this.m_lastMACAddress != null)
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "License Key|*.crt";
                ofd.Title = "Select License Key";

                if (ofd.ShowDialog() == true)
                {
                    var CRT = File.ReadAllText(ofd.FileName);
                    try
                    {
                        ((App)Application.Current).Licensing.InstallLicenseKey(CRT, this.m_lastMACAddress);
                        MessageBox.Show("License Key was successfully installed.", "Install License Key", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (LicensingException ex)
                    {
                        MessageBox.Show(ex.Message, "Install License Key Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show("No MAC address is available or not compatible with Unit S and B.", "Install License Key Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LicenseRequest_Click(object sender, RoutedEventArgs e)
        {
            // An existing request is replaced only after the user answers Yes; No is the default.
            if( Licensing.IsLicenseRequestAvailable())
            {
                if (MessageBox.Show(
                    "License request is already created. Do you want to recreate license request? This operation will void last license request.",
                    "Create License Request Error", MessageBoxButton.YesNo, MessageBoxImage.Error, 
                    MessageBoxResult.No
                    ) != 
                    MessageBoxResult.Yes
                    )
                {
                    return;
                }
            }

            if( this.m_lastMACAddress != null)
            {
                // The dialog gets the detected MAC and the last status serialized with default
                // options.
                var licenseRequest = new LicenseRequest(this.m_lastMACAddress, JsonSerializer.Serialize(this.LastCollectStatus));
                try
                {
                    licenseRequest.ShowDialog();
                }
                catch (LicensingException ex)
                {
                    MessageBox.Show(ex.Message, "Create License Request Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Closed in finally so the dialog is released even when a LicensingException
                    // was shown.
                    licenseRequest.Close();
                }
            }
            else
            {
                MessageBox.Show("No MAC address is available or not compatible with Unit S and B.", "Create License Request Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
