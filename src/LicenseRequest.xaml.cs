/*
 * Dialog that, once loaded, shows the licence request text built from the MAC address and status
 * JSON given to its constructor. The user can save that text to a .json file or close the window.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace LandaVio
{
    public partial class LicenseRequest : Window
    {
        private readonly string m_macAddress;
        private readonly string m_statusJson;

        public LicenseRequest(string macAddress, string statusJson)
        {
            this.m_macAddress = macAddress;
            this.m_statusJson = statusJson;

            this.InitializeComponent();
            this.Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// The request is created while the dialog is shown, so a LicensingException leaves
        /// ShowDialog() to the caller.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load makes a new key and replaces the pending request, so text saved from an
            // earlier showing no longer matches what InstallLicenseKey accepts.
            this.RequestTextBox.Text = Licensing.CreateLicenseRequest(this.m_macAddress, this.m_statusJson);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "License Request|*.json";
            sfd.Title = "Save License Request";

            if (sfd.ShowDialog() == true)
            {
                File.WriteAllText(sfd.FileName, this.RequestTextBox.Text);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
