/*
 * Edits the stored settings. The constructor fills the controls from them, Save writes the
 * controls back to the file and returns to the main page, and Back returns without saving.
 */
using System.Windows;
using System.Windows.Controls;
using ControlServiceUI;

namespace Ui.Settings
{
    public partial class SettingsPage : Page
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Loaded once when the page opens; Save writes this whole object back.
        /// </summary>
        private readonly AppSettings _settings = SettingsService.GetSettings();

        public SettingsPage(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            AutoOpenWebCheckBox.IsChecked = _settings.AutoOpenWeb;
            OpenWebInLauncherCheckBox.IsChecked = _settings.OpenWebInLauncher;
            WebUrlTextBox.Text = _settings.WebUrl;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true turns an unset box into false.
            _settings.AutoOpenWeb = AutoOpenWebCheckBox.IsChecked == true;
            _settings.OpenWebInLauncher = OpenWebInLauncherCheckBox.IsChecked == true;
            _settings.WebUrl = WebUrlTextBox.Text;
            SettingsService.SaveSettings(_settings);
            _mainWindow.GoToPage(typeof(MainPage));
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.GoToPage(typeof(MainPage));
        }
    }
}
