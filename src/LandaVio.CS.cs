/*
 * Entry point of the WPF application: Main shows a splash image and then runs the App. The App
 * constructor creates the shared Licensing object and an Edge user-data path, and
 * InitializeComponent sets MainWindow.xaml as the startup window.
 */
using System.Windows;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Reflection.PortableExecutable;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System;

namespace LandaVio
{
    public class App : Application
    {
        internal Licensing Licensing
        {
            get;
            set;
        }

        internal string EdgeUserDirectory
        {
            get;
            set;
        } = string.Empty;

        public App() : base()
        {
            Startup += new StartupEventHandler(OnStartUp);
            // Created here so other code can reach it by casting Application.Current to App.
            Licensing = new Licensing();
            EdgeUserDirectory = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExampleInstitute", "Supcom", "EdgeUserData");
        }

        void OnStartUp(object sender, StartupEventArgs e)
        {
        }

        [STAThread]
        public static void Main()
        {

            var splash = new SplashScreen("assets/header2.png");
            // With autoClose set to true, the splash closes itself once the application has
            // loaded.
            splash.Show(true);

            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        public void InitializeComponent()
        {
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }
    }

}
