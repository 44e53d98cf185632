/*
 * Runs the launcher's main page, which starts, stops and restarts two external processes (the
 * control service and the agent), shows their status, uptime and version, and listens on a named
 * pipe. The constructor first exits if another launcher instance is running, then builds the UI,
 * starts the pipe server, acts on command-line flags, attaches to already running processes and
 * starts two timers. A one-second dispatcher timer refreshes uptime text. A five-second timer
 * polls the process list and resets colors, status text and versions. ProcessCS and ProcessAG are
 * shared state, written by the click handlers, the restart handlers and that poll, all on the UI
 * thread.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ui.Settings;
using Serilog;
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;

namespace ControlServiceUI
{
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// The default is the same color checkIsLaunched_Tick assigns when no matching process is
        /// found, so the indicator starts in the stopped state.
        /// </summary>
        public static DependencyProperty CSColorProperty = DependencyProperty.Register("CSColor", typeof(Brush), typeof(MainPage),
            new PropertyMetadata((Brush)new BrushConverter().ConvertFromString("#e06363")));
        public static DependencyProperty AGColorProperty = DependencyProperty.Register("AGColor", typeof(Brush), typeof(MainPage),
            new PropertyMetadata((Brush)new BrushConverter().ConvertFromString("#e06363")));

        /// <summary>
        /// The image properties on the page are set once, in SetIcons.
        /// </summary>
        public static DependencyProperty OnOffCSProperty =
            DependencyProperty.Register("OnOffCS", typeof(BitmapImage), typeof(MainPage));

        public static DependencyProperty OnOffAGProperty =
            DependencyProperty.Register("OnOffAG", typeof(BitmapImage), typeof(MainPage));

        public static readonly DependencyProperty RestartCSProperty =
            DependencyProperty.Register("RestartCS", typeof(BitmapImage), typeof(MainPage));

        public static readonly DependencyProperty RestartAGProperty =
            DependencyProperty.Register("RestartAG", typeof(BitmapImage), typeof(MainPage));

        /// <summary>
        /// Visible only while the five-second poll finds a control service process, and collapsed
        /// otherwise.
        /// </summary>
        public static readonly DependencyProperty IsCSLaunchedProperty =
            DependencyProperty.Register("IsCSLaunched", typeof(Visibility), typeof(MainPage));

        public static readonly DependencyProperty IsServerProperty =
            DependencyProperty.Register("IsServer", typeof(Visibility), typeof(MainPage));

        public static readonly DependencyProperty OpenInLauncherProperty =
            DependencyProperty.Register("OpenInLauncher", typeof(BitmapImage), typeof(MainPage));

        /// <summary>
        /// A null value means the page tracks no running control service; both click handlers and
        /// the poll replace this reference.
        /// </summary>
        public Process ProcessCS;
        public Process ProcessAG;
        private readonly ILogger log = Log.ForContext(typeof(MainPage));
        private MainWindow _mainWindow;
        /// <summary>
        /// Created only after CheckAnotherInstances, so a second launcher exits before it tries to
        /// claim the same pipe name.
        /// </summary>
        private NamedPipeServerStream _pipeServer;
        private string _pipeName = "TalmetiaLauncherPipe";
        /// <summary>
        /// Milliseconds, used both as the client connect timeout and as the time the client keeps
        /// the pipe open.
        /// </summary>
        private const int _pipeClientConnectTimeout = 2000;

        /// <summary>
        /// Exit code a started process returns when its SQL validation fails; the click handlers
        /// answer it by calling StartStop with true, after a message saying the previous version
        /// will run.
        /// </summary>
        private const int _sqlCodeError = 13579;

        /// <summary>
        /// Holds either "Uptime: HH:mm:ss" or "00:00:00", and is rewritten every second by
        /// DispatcherTimer_Tick.
        /// </summary>
        private string _csTimeTrack = "Disabled";
        private string _agTimeTrack = "Disabled";
        private string _agStatusText;
        private string _csStatusText;

        /// <summary>
        /// Plain properties that raise PropertyChanged, unlike the image, brush and visibility
        /// values, which are dependency properties.
        /// </summary>
        public string CsTimeTrack
        {
            get { return _csTimeTrack; }
            set
            {
                _csTimeTrack = value;
                OnPropertyChanged(nameof(CsTimeTrack));
            }
        }
        public string AgTimeTrack
        {
            get { return _agTimeTrack; }
            set
            {
                _agTimeTrack = value;
                OnPropertyChanged(nameof(AgTimeTrack));
            }
        }

        public string AGStatusText
        {
            get { return _agStatusText; }
            set
            {
                _agStatusText = value;
                OnPropertyChanged(nameof(AGStatusText));
            }
        }

        public string CSStatusText
        {
            get { return _csStatusText; }
            set
            {
                _csStatusText = value;
                OnPropertyChanged(nameof(CSStatusText));
            }
        }


        public MainPage(MainWindow mainWindow)
        {
            try
            {
                Log.Information("Started");

                // Must come before the pipe server is created: if another instance exists, this
                // call never returns because the process exits.
                CheckAnotherInstances();

                InitializeComponent();
                DataContext = this;

                // The default constructor allows one server instance for this name, and the loop
                // in StartPipeServer reuses this one object after each Disconnect.
                _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut);
                StartPipeServer();

                // Contains compares each argument exactly, so only the literal flags
                // "-controlservice" and "-agent" trigger a start.
                var commandLine = Environment.GetCommandLineArgs();
                if (commandLine.Contains("-controlservice"))
                    this.OnOffCS_Click(this, null);

                if (commandLine.Contains("-agent"))
                    this.OnOffAG_Click(this, null);

                _mainWindow = mainWindow;
                UIVersionTextBlock.Text = "Version: " + Convert.ToString(typeof(MainWindow).Assembly.GetName().Version);
                CSStatusText = "Disabled";
                AGStatusText = "Disabled";
                IsCSLaunched = Visibility.Collapsed;

                // Attaches to processes that were already running before the launcher opened;
                // FirstOrDefault gives null when none exists.
                ProcessAG = Process.GetProcessesByName(MainWindow.AgentProcName).FirstOrDefault();
                ProcessCS = Process.GetProcessesByName(MainWindow.ControlServiceProcName).FirstOrDefault();

                // hides CS status if app not installed
                if (LaunchModule.GetInstalledVersions(MainWindow.ControlServiceProcName).Count == 0)
                {
                    // Hides the control service status block when GetInstalledVersions finds no
                    // installed version of it.
                    CSStatus.Visibility = Visibility.Collapsed;
                }

                SetIcons();
                InitializeTimers();
                _mainWindow.SetCommand();


            }
            catch (Exception e)
            {
                // Any failure while constructing is only logged, so the page can stay partly
                // initialized.
                Log.Error(e.Message);
            }
        }

        // If another instance is already running, connect to its pipe so it shows itself. And close
        private void CheckAnotherInstances()
        {
            // Other instances are matched by process name alone, not by executable path.
            var processes = Process.GetProcesses();
            var anotherInstance = processes.Where(p => p.Id != Process.GetCurrentProcess().Id
                                                 && p.ProcessName == Process.GetCurrentProcess().ProcessName)
                                                 .FirstOrDefault();
            if (anotherInstance == null) return;

            SendMakeVisiblePipeMsg();
        }

        /// <summary>
        /// Connects without writing anything, so the running instance's Read returns zero bytes
        /// when this client closes. An empty message makes that instance show its window. Exit(0)
        /// runs whether or not the connection succeeded.
        /// </summary>
        private void SendMakeVisiblePipeMsg()
        {
            NamedPipeClientStream client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
            PipeOptions.None, TokenImpersonationLevel.Impersonation);
            try
            {
                client.Connect(_pipeClientConnectTimeout);
                if (client.IsConnected)
                {
                    // Keeps the connection open for two seconds before closing it.
                    Task.Delay(_pipeClientConnectTimeout).Wait();
                }
                client.Close();
            }
            catch
            {
                //ignore
            }
            Environment.Exit(0);
        }

        public BitmapImage OnOffCS
        {
            get => (BitmapImage)GetValue(OnOffCSProperty);
            set => SetValue(OnOffCSProperty, value);
        }

        public BitmapImage OnOffAG
        {
            get => (BitmapImage)GetValue(OnOffAGProperty);
            set => SetValue(OnOffAGProperty, value);
        }

        public BitmapImage RestartCS
        {
            get => (BitmapImage)GetValue(RestartCSProperty);
            set => SetValue(RestartCSProperty, value);
        }

        public BitmapImage RestartAG
        {
            get => (BitmapImage)GetValue(RestartAGProperty);
            set => SetValue(RestartAGProperty, value);
        }

        public BitmapImage OpenInLauncher
        {
            get => (BitmapImage)GetValue(OpenInLauncherProperty);
            set => SetValue(OpenInLauncherProperty, value);
        }

        public Brush CSColor
        {
            get => (Brush)GetValue(CSColorProperty);
            set => SetValue(CSColorProperty, value);
        }

        public Visibility IsCSLaunched
        {
            get => (Visibility)GetValue(IsCSLaunchedProperty);
            set => SetValue(IsCSLaunchedProperty, value);
        }

        public Visibility IsServer
        {
            get => (Visibility)GetValue(IsServerProperty);
            set => SetValue(IsServerProperty, value);
        }

        public Brush AGColor
        {
            get => (Brush)GetValue(AGColorProperty);
            set => SetValue(AGColorProperty, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetIcons()
        {
            // Relative URIs are resolved against the application's resources.
            OnOffCS = new BitmapImage(new Uri(@"Resources/powerON.png", UriKind.Relative));
            OnOffAG = new BitmapImage(new Uri(@"Resources/powerON.png", UriKind.Relative));
            RestartCS = new BitmapImage(new Uri(@"Resources/refresh.png", UriKind.Relative));
            RestartAG = new BitmapImage(new Uri(@"Resources/refresh.png", UriKind.Relative));
            OpenInLauncher = new BitmapImage(new Uri(@"Resources/openinlauncher.png", UriKind.Relative));
        }

        private void InitializeTimers()
        {
            var dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            // One-second interval, used only for the uptime counters.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1); // 1 second
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            dispatcherTimer.Start();

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler marshals
            // all UI work through the dispatcher.
            var checkIsLaunched = new System.Timers.Timer(5000);
            checkIsLaunched.Elapsed += new System.Timers.ElapsedEventHandler(checkIsLaunched_Tick);
            checkIsLaunched.Start();
        }

        private void GoToSettings_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.GoToPage(typeof(SettingsPage));
        }

        /// <summary>
        /// Uptime is now minus the process start time. Example: 26 h 5 min 7 s gives TotalHours
        /// 26.08, cast to 26, and prints "Uptime: 26:05:07". Hours are not capped at 24.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (ProcessCS != null && !ProcessCS.HasExited)
            {
                var diff = DateTime.Now - ProcessCS.StartTime;
                CsTimeTrack = "Uptime: " + $@"{(int)diff.TotalHours:00}:{diff:mm\:ss}";
            }
            else
            {
                // A stopped or untracked process shows "00:00:00" without the "Uptime:" prefix.
                CsTimeTrack = "00:00:00";
            }

            if (ProcessAG != null && !ProcessAG.HasExited)
            {
                var diff = DateTime.Now - ProcessAG.StartTime;
                AgTimeTrack = "Uptime: " + $@"{(int)diff.TotalHours:00}:{diff:mm\:ss}";
            }
            else
            {
                AgTimeTrack = "00:00:00";
            }
        }

        /// <summary>
        /// Declared async but never awaits, so direct calls with null arguments from the click
        /// handlers refresh the state at once. Dispatcher.Invoke runs the body on the UI thread and
        /// blocks the timer thread until it is done. When several processes share a name, the first
        /// one returned is tracked.
        /// </summary>
        private async void checkIsLaunched_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Process.GetProcessesByName(MainWindow.AgentProcName).Length == 0)
                {
                    ProcessAG = null;
                    AGColor = (Brush)new BrushConverter().ConvertFromString("#e06363");
                    AGStatusText = "Disabled";
                }
                else
                {
                    ProcessAG = Process.GetProcessesByName(MainWindow.AgentProcName).FirstOrDefault();
                    AGColor = (Brush)new BrushConverter().ConvertFromString("#75af22");                    
                    AGStatusText = "Enabled";
                }

                if (Process.GetProcessesByName(MainWindow.ControlServiceProcName).Length == 0)
                {
                    ProcessCS = null;
                    CSColor = (Brush)new BrushConverter().ConvertFromString("#e06363");
                    CSStatusText = "Disabled";
                    IsCSLaunched = Visibility.Collapsed;
                    // A stopped control service also closes the browser window; the null check
                    // covers a page whose window is not yet assigned.
                    _mainWindow?.CloseBrowserWindow();
                }
                else
                {
                    ProcessCS = Process.GetProcessesByName(MainWindow.ControlServiceProcName).FirstOrDefault();
                    CSColor = (Brush)new BrushConverter().ConvertFromString("#75af22");
                    CSStatusText = "Enabled";
                    
                    IsCSLaunched = Visibility.Visible;
                }

                // Version text is rebuilt on every poll from whichever process references the
                // checks above left.
                AGVersionTextBlock.Text = $"Version {LaunchModule.GetProcessVersion(ProcessAG)}";
                CSVersionTextBlock.Text = $"Version {LaunchModule.GetProcessVersion(ProcessCS)}";
            });
        }

        /// <summary>
        /// Toggles the agent. When a control service is tracked and no agent is, the agent starts
        /// at the control service's version so the two match; otherwise StartStop is called with
        /// false. The handler then awaits the agent's exit so it can react to the SQL failure code.
        /// </summary>
        private async void OnOffAG_Click(object sender, RoutedEventArgs e)
        {
            if (LaunchModule.GetInstalledVersions(MainWindow.AgentProcName).Count == 0)
            {
                MessageBox.Show("Agent not installed", "launch error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // if first launch after installation or updated to new version
            if (this.ProcessCS != null &&
                this.ProcessAG is null)
            {
                ProcessAG = LaunchModule.StartVersion(LaunchModule.GetProcessVersion(this.ProcessCS), MainWindow.AgentProcName);
            }
            else
            {

                this.ProcessAG = LaunchModule.StartStop(this.ProcessAG, MainWindow.AgentProcName, false);
            }

            (var brush, var status) = ChangeVisualState(this.ProcessAG);
            // The red or green from ChangeVisualState is soon replaced by the colors
            // checkIsLaunched_Tick sets from the real process list.
            AGColor = brush;
            this.AGStatusText = status;
            checkIsLaunched_Tick(this, null);

            // Keep the started handle. The 5-second timer can set ProcessAG to null while this
            // method waits for the exit.
            var proc = this.ProcessAG;

            // Nothing to watch when the call stopped the agent or failed to start it.
            if (this.ProcessAG == null) return;

            // Control returns to the UI here; the rest of the method runs only when the agent
            // exits, which may be much later.
            await this.ProcessAG?.WaitForExitAsync();

            if (proc == null) return;

            try
            {
                if (proc.ExitCode == _sqlCodeError)
                {
                    MessageBox.Show("SQL database validation failed. Contact technical support.\r\n\r\nThe previous version of Agent will run",
                            "SQL error", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Starts the agent again through StartStop with true, based on the process
                    // that exited with the SQL code.
                    this.ProcessAG = LaunchModule.StartStop(proc, MainWindow.AgentProcName, true);
                }
            }
            catch // if process was closed with window close in TopMenu
            {
                // ignored
            }

            // to set CS indicators color if dll in main proc wasn`t update until form wasn`t reload
            checkIsLaunched_Tick(this, null);
        }

        /// <summary>
        /// Toggles the control service through StartStop with false, then awaits its exit and
        /// reacts to the SQL failure code the same way as the agent handler.
        /// </summary>
        private async void OnOffCS_Click(object sender, RoutedEventArgs e)
        {
            if (LaunchModule.GetInstalledVersions(MainWindow.ControlServiceProcName).Count == 0)
            {
                MessageBox.Show("Control Service not installed", "launch error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ProcessCS = LaunchModule.StartStop(this.ProcessCS, MainWindow.ControlServiceProcName, false);

            (var brush, var status) = ChangeVisualState(this.ProcessCS);
            CSColor = brush;
            this.CSStatusText = status;
            checkIsLaunched_Tick(this, null);

            var proc = this.ProcessCS;

            // A stop, or a failed start, leaves null and ends the handler.
            if (this.ProcessCS == null) return;

            await this.ProcessCS?.WaitForExitAsync();

            if (proc == null) return;

            try
            {
                if (proc.ExitCode == _sqlCodeError) // 13579 IS CODE ERROR
                {
                    MessageBox.Show("SQL database validation failed. Contact technical support.\r\n\r\nThe previous version of Control Service will run",
                            "SQL error", MessageBoxButton.OK, MessageBoxImage.Error);
                    ProcessCS = LaunchModule.StartStop(proc, MainWindow.ControlServiceProcName, true);

                    // A tracked agent is stopped and then started at the version of the newly
                    // started control service, so the two keep the same version.
                    if (this.ProcessAG != null)
                    {
                        this.ProcessAG = LaunchModule.StartStop(this.ProcessAG, MainWindow.AgentProcName, false);
                        this.ProcessAG = LaunchModule.StartVersion(LaunchModule.GetProcessVersion(this.ProcessCS), MainWindow.AgentProcName);
                    }
                    checkIsLaunched_Tick(this, null);
                }
            }
            catch // if process was closed with window close in TopMenu
            {
                // ignored
            }
        }

        /// <summary>
        /// Checks only for null, not HasExited, so an exited but still referenced process reports
        /// "Enabled".
        /// </summary>
        private (Brush, string) ChangeVisualState(Process proc)
        {
            if (proc == null)
            {
                return (Brushes.Red, "Disabled");
            }

            else
            {
                return (Brushes.Green, "Enabled");
            }
        }

        private async void RestartCS_Click(object sender, RoutedEventArgs e)
        {
            // Yellow marks a restart in progress until Restart completes and the poll sets the
            // final color.
            CSColor = Brushes.Yellow;
            ProcessCS = await LaunchModule.Restart(ProcessCS, MainWindow.ControlServiceProcName);
            checkIsLaunched_Tick(this, null);
        }

        private async void RestartAG_Click(object sender, RoutedEventArgs e)
        {
            AGColor = Brushes.Yellow;
            ProcessAG = await LaunchModule.Restart(ProcessAG, MainWindow.AgentProcName);
            checkIsLaunched_Tick(this, null);
        }

        /// <summary>
        /// Runs an endless loop on a background thread that serves one client at a time.
        /// Dispatcher.Invoke is synchronous, so Disconnect finishes before the loop returns to
        /// WaitForConnection.
        /// </summary>
        private void StartPipeServer()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    _pipeServer.WaitForConnection();

                    byte[] buffer = new byte[4096];
                    // There is a single Read into 4096 bytes, so only a short message will
                    // match. A client that sends nothing and closes gives an empty string,
                    // which falls to ShowApplication. It reads here, off the UI thread.
                    int bytesRead = _pipeServer.Read(buffer, 0, buffer.Length);

                    // Only the exact text "Web is ready" selects the web branch; any other text,
                    // including an empty string, shows the launcher window.
                    string message = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                    this.Dispatcher.Invoke(() =>
                    {
                        // Settings are read on every message, so changes to AutoOpenWeb or
                        // OpenWebInLauncher apply without a restart.
                        var config = SettingsService.GetSettings();
                        if (message == "Web is ready" && config.AutoOpenWeb)
                        {
                            if (config.OpenWebInLauncher)
                            {
                                OpenFullscreenWindowButton_Click(this, null);
                            }
                            else
                            {
                                Hyperlink_Click(this, null);
                            }
                        }
                        else
                        {
                            _mainWindow.ShowApplication(null, null);
                        }

                        _pipeServer.Disconnect();
                    });
                }
            });
        }

        /// <summary>
        /// Asks the main window to open its own browser window, as the pipe handler does when
        /// OpenWebInLauncher is set.
        /// </summary>
        private void OpenFullscreenWindowButton_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.OpenBrowserWindow();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // An empty URL means there is nothing to open, and the method returns without starting
            // anything.
            var url =_mainWindow.GetCurrentURL();

            if (url == string.Empty)
                return;
            
            Process p = new();
            // Shell execution hands the URL to the system's default handler instead of running it
            // as a program.
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.FileName = url;
            p.Start();

            // The argument is null when the pipe handler calls this method, so Handled is set only
            // for real UI events.
            if (e != null)
                e.Handled = true;
        }
    }
}
