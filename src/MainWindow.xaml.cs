using System;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Ui.Settings;

namespace ControlServiceUI
{
    public partial class MainWindow : Window
    {
        /// <summary>The process names of the two programs, and their file names without ".exe".</summary>
        public static readonly string AgentProcName = "Agent";
        public static readonly string ControlServiceProcName = "ControlService";

        // The one MainPage lives as long as the window: a second one would open the pipe again.
        private readonly MainPage _mainPage;
        private readonly System.Windows.Forms.NotifyIcon _trayIcon = new();
        private Window _browserWindow;

        public MainWindow()
        {
            InitializeComponent();
            Closed += (sender, e) => _trayIcon.Dispose();
            _mainPage = new MainPage(this);
            PageFrame.Navigate(_mainPage);
        }

        /// <summary>Shows the main page, or a new page of any other type made with this window.</summary>
        public void GoToPage(Type pageType)
        {
            PageFrame.Navigate(pageType == typeof(MainPage) ? _mainPage : Activator.CreateInstance(pageType, this));
        }

        public void ShowApplication(object sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>Gives the tray icon its commands.</summary>
        public void SetCommand()
        {
            _trayIcon.Icon = System.Drawing.SystemIcons.Application;
            _trayIcon.Text = Title;
            _trayIcon.DoubleClick += ShowApplication;
            _trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            _trayIcon.ContextMenuStrip.Items.Add("Open", null, ShowApplication);
            _trayIcon.ContextMenuStrip.Items.Add("Exit", null, (sender, e) => Application.Current.Shutdown());
            _trayIcon.Visible = true;
        }

        public string GetCurrentURL()
        {
            return SettingsService.GetSettings().WebUrl?.Trim() ?? string.Empty;
        }

        /// <summary>Opens the web interface in a maximised window of the launcher's, or brings it forward.</summary>
        public void OpenBrowserWindow()
        {
            var url = GetCurrentURL();
            if (url == string.Empty)
                return;

            if (_browserWindow == null)
            {
                _browserWindow = new Window
                {
                    Title = Title,
                    WindowState = WindowState.Maximized,
                    Content = new WebView2 { Source = new Uri(url) }
                };
                _browserWindow.Closed += (sender, e) => _browserWindow = null;
            }

            _browserWindow.Show();
            _browserWindow.Activate();
        }

        public void CloseBrowserWindow()
        {
            _browserWindow?.Close();
        }
    }
}
