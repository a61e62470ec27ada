/*
 * Drives a simple flashing window: it picks up saved settings, tracks whether the programming
 * interface is ready and connected, and runs a chain of erase, download, verify and run. Loading
 * the window subscribes to the shared AppComponents events, creates the expert window and starts a
 * 100 ms poll timer. Only then are the settings loaded, because that step also loads the expert
 * window's settings. Events and timer ticks from other threads are passed to the UI dispatcher
 * before they touch controls. The download chain advances one step each time a background worker
 * finishes, and the shared _status field carries the current step between the UI thread and the
 * worker.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

using GaldaTro.FrameGenerator;
using GaldaTro.Windows;
using GaldaTro.Settings;
using System.Diagnostics;

namespace GaldaTro
{
    /// <summary>
    /// Interaction logic for BasicWindow.xaml
    /// </summary>
    public partial class BasicWindow : Window
    {
        /// <summary>
        /// Fixed at construction: true when AppComponents.Elements already holds entries.
        /// LoadSettings ORs it into ExpertMode, so test mode always starts in expert mode whatever
        /// was saved.
        /// </summary>
        public bool IsTestMode { get { return _IsTestMode; } }
        private bool _IsTestMode;

        /// <summary>
        /// Created in Startup and disposed in WindowClosing. Its callback runs on a pool thread
        /// every 100 ms.
        /// </summary>
        private Timer _connTimer;
        private TimerCallback _tcb;

        #region Download sequence

        /// <summary>
        /// Steps in the order they run. Inactive is both the start state and the state the chain is
        /// reset to. Accept is the step after Run: it shows the success box and then ends the
        /// chain.
        /// </summary>
        private enum Steps { Erase, Download, Verify, Run, Accept, Inactive };
        private Steps _status = Steps.Inactive;
        /// <summary>
        /// Earliest time the timer may call CheckReady again. It is advanced by 500 ms after each
        /// check, so readiness is polled about twice a second rather than on every 100 ms tick.
        /// </summary>
        private DateTime nextCheck = DateTime.Now;

        #endregion

        public BasicWindow()
        {
            InitializeComponent();

            _IsTestMode = (AppComponents.Elements.Count > 0);

            // Stays disabled until CheckReady finds the interface ready.
            buttonConnect.IsEnabled = false;
        }

        #region Windows Events

        /// <summary>
        /// Called once from WindowLoaded, before LoadSettings. The expert window created here must
        /// already exist when LoadSettings calls its LoadSettings.
        /// </summary>
        private void Startup()
        {
            AppComponents.RefreshFields += RefreshFieldsCallback;
            AppComponents.XmlSettings = new Settings.XmlSettings(true);
            AppComponents.Basic_MainWindow = this;

            // Sets the hex file label and button before the HexFileLoaded event is subscribed, so
            // the first state does not depend on an event arriving.
            HexFileLoadedHandler();
            AppComponents.Expert_MainWindow = new MainWindow();
            Trace.WriteLine("-BasicWindow");

            _status = Steps.Inactive;
            ProgressText.Content = "";

            AppComponents.ConnectionStateChanged += ConnectionStateChangedHandler;
            AppComponents.HexFileLoaded += HexFileLoadedCallback;
            AppComponents.ConfigurationChanged += ConfigurationChangedCallback;
            AppComponents.SetProgressValue += SetProgress;

            SetConnectionStatus();

            _tcb = new TimerCallback(MyTimerCallback);
            // Both the due time and the period are 100 ms. Each tick marshals UI work through
            // Dispatcher.Invoke.
            _connTimer = new Timer(_tcb, null, 100, 100);
        }

        /// <summary>
        /// With no file name, the download button is turned off and a gray placeholder is shown.
        /// With a name, the button is turned on only while connected. A named file while
        /// disconnected leaves the button's state as it was.
        /// </summary>
        private void HexFileLoadedHandler()
        {
            if (AppComponents.CommonDataViewModel.HexFile.Name == null)
            {
                buttonDownload.IsEnabled = false;
                lHexFile.Content = "<no hex file selected>";
                lHexFile.Foreground = new SolidColorBrush(Colors.Gray);
            }
            else
            {
                lHexFile.Content = AppComponents.CommonDataViewModel.HexFile.Name;
                lHexFile.Foreground = new SolidColorBrush(AppComponents.MessageColorText);

                if (AppComponents.CommonDataViewModel.IsConnected)
                {
                    buttonDownload.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// HexFileLoaded may be raised off the UI thread, so the handler runs through the
        /// dispatcher.
        /// </summary>
        private void HexFileLoadedCallback()
        {
            Dispatcher.Invoke(HexFileLoadedHandler);
        }

        private void ConnectionStateChangedHandler()
        {
            SetConnectionStatus();
        }

        /// <summary>
        /// Runs on a timer thread. If the view model still says connected but the interface has
        /// dropped, ConnectionStateChanged is raised on the UI thread. That reaches
        /// SetConnectionStatus, which copies the real state back.
        /// </summary>
        private void MyTimerCallback(object state)
        {
            if (AppComponents.CommonDataViewModel.IsConnected && !(AppComponents.RenrizaInterface.IsConnected))
            {
                Dispatcher.Invoke(delegate
                {
                    AppComponents.ConnectionStateChanged();
                });
            }
            // Readiness is polled only while not connected. nextCheck is read and written on the
            // timer thread only.
            if (!(AppComponents.RenrizaInterface.IsConnected) && (DateTime.Now > nextCheck))
            {
                Dispatcher.Invoke(CheckReady);
                nextCheck = DateTime.Now.AddMilliseconds(500);
            }
        }

        /// <summary>
        /// Calls GetVersionInfo only on the change from not ready to ready, not on every poll. The
        /// Connect button's enabled state serves as the memory of the last result.
        /// </summary>
        private void CheckReady()
        {
            bool wasReady = buttonConnect.IsEnabled;

            buttonConnect.IsEnabled = AppComponents.RenrizaInterface.IsReady();

            if (!wasReady && buttonConnect.IsEnabled)
                AppComponents.RenrizaInterface.GetVersionInfo();
        }

        void ShowProtocol()
        {
            // A mode outside these four cases leaves the label showing its previous text. The baud
            // rate is still updated.
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    StatusProtocol.Content = "Normal LIN";
                    break;
                case ConnectionMode.FastLIN:
                    StatusProtocol.Content = "Fast-LIN";
                    break;
                case ConnectionMode.FastLINOnly:
                    StatusProtocol.Content = "Fast-LIN only";
                    break;
                case ConnectionMode.UART:
                    StatusProtocol.Content = "UART";
                    break;
            }

            StatusBaud.Content = AppComponents.RenrizaConfiguration.Baudrate.ToString();
        }

        /// <summary>
        /// Reads from the shared configuration and view model into the controls. It must run on the
        /// UI thread, which is why the event callbacks reach it through Invoke.
        /// </summary>
        private void _RefreshFields()
        {
            Trace.WriteLine("+BasicWindow._RefreshFields");

            lTarget.Content = AppComponents.RenrizaConfiguration.TargetName;
            tbNAD.Text = AppComponents.CommonDataViewModel.NAD.ToString();

            HexFileLoadedHandler();

            ShowProtocol();

            Trace.WriteLine("-BasicWindow._RefreshFields");
        }

        public void RefreshFieldsCallback()
        {
            Application.Current.Dispatcher.Invoke(_RefreshFields);
        }

        /// <summary>
        /// RefreshWindows is false while values are copied in, and it is set back to true only at
        /// the very end.
        /// </summary>
        private void LoadSettings()
        {
            AppComponents.CommonDataViewModel.RefreshWindows = false;

            #region Window position and work directory

            Left = Properties.Settings.Default.WindowLeft;
            Top = Properties.Settings.Default.WindowTop;

            string WorkingDirectory = Properties.Settings.Default.WorkingDirectory;
            // An empty or no-longer-existing saved directory is ignored, so the view model keeps
            // its current value.
            if (WorkingDirectory.Length > 0 && Directory.Exists(WorkingDirectory))
                AppComponents.CommonDataViewModel.WorkingDirectory = WorkingDirectory;

            #endregion

            // Maps the stored integer to a mode: 0 is NormalLIN, 1 FastLIN, 2 UART, 3 FastLINOnly.
            // Any other number leaves the configured mode unchanged. SaveSettings uses the same
            // numbering.
            switch (Properties.Settings.Default.ConnectionMode)
            {
                case 0: AppComponents.RenrizaConfiguration.ConnectionMode = ConnectionMode.NormalLIN; break;
                case 1: AppComponents.RenrizaConfiguration.ConnectionMode = ConnectionMode.FastLIN; break;
                case 2: AppComponents.RenrizaConfiguration.ConnectionMode = ConnectionMode.UART; break;
                case 3: AppComponents.RenrizaConfiguration.ConnectionMode = ConnectionMode.FastLINOnly; break;
            }

            // The stored integer is cast straight to PnVsFunction, and SaveSettings writes the
            // reverse cast.
            AppComponents.RenrizaConfiguration.VsFunction = (PnVsFunction)Properties.Settings.Default.VsPin;
            AppComponents.RenrizaConfiguration.Baudrate = Properties.Settings.Default.ConnectionBaud;

            AppComponents.Expert_MainWindow.LoadSettings();

            AppComponents.CommonDataViewModel.ExpertMode = _IsTestMode | Properties.Settings.Default.ExpertMode;
            AppComponents.CommonDataViewModel.NAD = Properties.Settings.Default.NAD;
            // Shows the loaded NAD in the box. Setting Text raises TextChanged, and UpdateField
            // writes the same value back.
            tbNAD.Text = AppComponents.CommonDataViewModel.NAD.ToString();

            AppComponents.RenrizaConfiguration.Protection = Properties.Settings.Default.Protection;
            AppComponents.RenrizaConfiguration.Passphrase = Properties.Settings.Default.Passphrase;
            AppComponents.RenrizaConfiguration.Is985xType = Properties.Settings.Default.Is985x;

            AppComponents.RenrizaConfiguration.TargetName = Properties.Settings.Default.Derivative;

            AppComponents.CommonDataViewModel.RefreshWindows = true;
        }

        private void SaveSettings()
        {
            //If only the standard application is running, save window position, otherwise don't
            if (!AppComponents.CommonDataViewModel.ExpertMode)
            {
                Properties.Settings.Default.WindowLeft = Left;
                Properties.Settings.Default.WindowTop = Top;
            }

            // Save working directory
            Properties.Settings.Default.WorkingDirectory = AppComponents.CommonDataViewModel.WorkingDirectory;
            Properties.Settings.Default.ExpertMode = AppComponents.CommonDataViewModel.ExpertMode;

            // Save common settings
            Properties.Settings.Default.NAD = AppComponents.CommonDataViewModel.NAD;

            // Inverse of the mapping in LoadSettings. A mode outside the four cases keeps the
            // previously stored number.
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN: Properties.Settings.Default.ConnectionMode = 0;
                    break;
                case ConnectionMode.FastLIN: Properties.Settings.Default.ConnectionMode = 1;
                    break;
                case ConnectionMode.UART: Properties.Settings.Default.ConnectionMode = 2;
                    break;
                case ConnectionMode.FastLINOnly: Properties.Settings.Default.ConnectionMode = 3;
                    break;
            }

            Properties.Settings.Default.VsPin = (int)AppComponents.RenrizaConfiguration.VsFunction;
            Properties.Settings.Default.ConnectionBaud = AppComponents.RenrizaConfiguration.Baudrate;
            Properties.Settings.Default.Derivative = AppComponents.RenrizaConfiguration.TargetName;
            Properties.Settings.Default.Protection = AppComponents.RenrizaConfiguration.Protection;
            Properties.Settings.Default.Is985x = AppComponents.RenrizaConfiguration.Is985xType;
            Properties.Settings.Default.Passphrase = AppComponents.RenrizaConfiguration.Passphrase;

            // All the values above are persisted together with this single Save call.
            Properties.Settings.Default.Save();
        }
        #endregion

        #region Event Handling

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Startup();
            LoadSettings();

            // Refreshes after the settings are loaded, so the labels show the restored
            // configuration.
            _RefreshFields();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // The poll timer is stopped before settings are saved and the windows are closed.
            _connTimer.Dispose();
            SaveSettings();

            // When expert mode is off, this window also closes the hidden expert window and writes
            // Status.log. A failure to write the log only shows a message box, and closing still
            // goes ahead.
            if (!AppComponents.CommonDataViewModel.ExpertMode)
            {
                AppComponents.Expert_MainWindow.Close();
                try
                {
                    AppComponents.CommonDataViewModel.SaveLogFile("Status.log");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: cannot create the log file Status.log!\n" + ex.Message, "Saving log file", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The IsExecuting flag ignores a second click while a chain is running. _status is reset
        /// to Inactive because a failed run can leave it on the step that failed.
        /// </summary>
        private void StartDownload(object sender, RoutedEventArgs e)
        {
            if (!AppComponents.CommonDataViewModel.IsExecuting)
            {
                AppComponents.CommonDataViewModel.IsExecuting = true;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user BASIC", "- started", AppComponents.MessageColorText);

                _status = Steps.Inactive;
                Downloading();
            }
        }

        /// <summary>
        /// Called once from StartDownload, then again from each worker's completion handler. Each
        /// call first checks the result of the step that just ran, then moves to the next step and
        /// starts a worker for it. Trace: Inactive becomes Erase and the worker erases. On
        /// completion Erase becomes Download, then Verify, then Run. After Run completes the state
        /// becomes Accept and the worker shows the success box. The next call sees Accept and
        /// finishes.
        /// </summary>
        void Downloading()
        {
            // End of the chain: it clears the progress display, logs the finish, clears
            // IsExecuting and disconnects. This is checked before Success, so the Accept step is
            // never judged as a failure.
            if (_status == Steps.Accept)
            {
                ProgressText.Content = "";
                StatusProgress.Value = 0;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user BASIC", "- finished", AppComponents.MessageColorText);
                AppComponents.CommonDataViewModel.IsExecuting = false;
                AppComponents.RenrizaInterface.Disconnect();
                return;
            }

            // Success is not checked on the first call, because no step has run yet. On failure,
            // ProgressText still holds the failed step's name for the log. The error text comes
            // from LastErrorCode under protocol V1 and from LastErrorCode2 otherwise. The chain
            // stops without disconnecting.
            if (_status != Steps.Inactive && !AppComponents.RenrizaInterface.Success)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(ProgressText.Content.ToString(), "- fail, " + (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1 ? BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode) : BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2)), AppComponents.MessageColorText);
                AppComponents.CommonDataViewModel.IsExecuting = false;
                return;
            }

            switch (_status)
            {
                case Steps.Inactive:
                    _status = Steps.Erase;
                    ProgressText.Content = "ERASE";
                    break;
                case Steps.Erase:
                    _status = Steps.Download;
                    ProgressText.Content = "DOWNLOAD";
                    AppComponents.CommonDataViewModel.AddApplicationMessage("BASIC ERASE", "- finished", AppComponents.MessageColorText);
                    break;
                case Steps.Download:
                    ProgressText.Content = "VERIFY";
                    _status = Steps.Verify;
                    AppComponents.CommonDataViewModel.AddApplicationMessage("BASIC DOWNLOAD", "- finished", AppComponents.MessageColorText);
                    break;
                case Steps.Verify:
                    _status = Steps.Run;
                    ProgressText.Content = "RUN";
                    AppComponents.CommonDataViewModel.AddApplicationMessage("BASIC VERIFY", "- finished", AppComponents.MessageColorText);
                    break;
                case Steps.Run:
                    _status = Steps.Accept;
                    AppComponents.CommonDataViewModel.AddApplicationMessage("BASIC RUN", "- finished", AppComponents.MessageColorText);
                    break;
            }

            // A new worker is made for each step. Its completion handler calls Downloading again,
            // which turns the chain into a sequence of background steps.
            BackgroundWorker worker = new BackgroundWorker();
            worker.RunWorkerCompleted += (s, _) =>
            {
                Downloading();
            };

            worker.DoWork += (s, _) =>
            {
                // Reads _status, which was set on the UI thread just before RunWorkerAsync. It is
                // not changed again until this worker completes.
                switch (_status)
                {
                    case Steps.Erase:
                        AppComponents.RenrizaInterface.Erase();
                        break;
                    case Steps.Download:
                        AppComponents.RenrizaInterface.Download();
                        break;
                    case Steps.Verify:
                        AppComponents.RenrizaInterface.Verify();
                        break;
                    case Steps.Run:
                        // The flag passed to Run is true when the hex file's lowest address is at
                        // or above NvmStart.
                        AppComponents.RenrizaInterface.Run((AppComponents.CommonDataViewModel.HexFile.LowestAddress >= AppComponents.RenrizaConfiguration.NvmStart));
                        break;

                    case Steps.Accept:
                        MessageBox.Show("Application successfully updated", "Update Process", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Subscribed to SetProgressValue, which may fire from worker threads. The bar is therefore
        /// set through the application dispatcher.
        /// </summary>
        public void SetProgress(int progress)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusProgress.Value = progress;
            });
        }

        /// <summary>
        /// Each time the window becomes visible, the expert menu tick is cleared and the fields are
        /// reloaded from the shared state.
        /// </summary>
        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                menuExpert.IsChecked = false; //Auto uncheck of expert menu item
                _RefreshFields();
            }
        }

        /// <summary>
        /// Copies the interface's real connection state into the view model first, then updates the
        /// button text and status label. Download is enabled only when connected and a named hex
        /// file is loaded. Disconnecting does not disable it here.
        /// </summary>
        void SetConnectionStatus()
        {
            AppComponents.CommonDataViewModel.IsConnected = AppComponents.RenrizaInterface.IsConnected;

            if (AppComponents.RenrizaInterface.IsConnected)
            {
                buttonConnect.Content = "Disconnect";
                StatusConnection.Content = "connected";
                StatusConnection.Foreground = new SolidColorBrush(Colors.Green);
                if (AppComponents.CommonDataViewModel.HexFile != null && AppComponents.CommonDataViewModel.HexFile.Name != null)
                    buttonDownload.IsEnabled = true;
            }
            else
            {
                buttonConnect.Content = "Connect";
                StatusConnection.Content = "disconnected";
                StatusConnection.Foreground = new SolidColorBrush(AppComponents.MessageColorError);
            }
        }

        private void Connect(object sender, RoutedEventArgs e)
        {
            // The text is read as decimal and the cast keeps the low 8 bits, so 300 becomes 44;
            // empty or unreadable text gives 0.
            byte NAD = (byte)Utils.ConvertDec(tbNAD.Text);

            // Acts as a toggle based on the view model's flag. A failed connect only writes a log
            // message. Either way the status is then read back from the interface.
            if (AppComponents.CommonDataViewModel.IsConnected)
                AppComponents.RenrizaInterface.Disconnect();
            else if (!AppComponents.RenrizaInterface.Connect(NAD, (byte)AppComponents.RenrizaConfiguration.VsFunction))
                AppComponents.CommonDataViewModel.AddApplicationMessage("user CONNECT", "- fail", AppComponents.MessageColorError);

            SetConnectionStatus();
        }

        private void ExitApp(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenHexFile(object sender, RoutedEventArgs e)
        {
            AppComponents.CommonDataViewModel.OpenHexFile();
        }

        private void SwitchExpertMode(object sender, RoutedEventArgs e)
        {
            // Click comes only from the user, so VisibilityChanged setting IsChecked does not switch back.
            AppComponents.CommonDataViewModel.ExpertMode = menuExpert.IsChecked;
        }

        private void ShowConfiguration(object sender, RoutedEventArgs e)
        {
            ConfigWindow.ShowAndApply(this);
        }

        /// <summary>
        /// The update dialog is modal and placed 80 px right of and 60 px below this window's top
        /// left corner.
        /// </summary>
        private void CheckForUpdate(object sender, RoutedEventArgs e)
        {
            WebUpdate dlg = new WebUpdate
            {
                //Offset relativ to parent
                Left = this.Left + 80,
                Top = this.Top + 60
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Applies the NAD on every keystroke, using the same decimal conversion and 8-bit cast as
        /// Connect.
        /// </summary>
        private void UpdateField(object sender, TextChangedEventArgs e)
        {
            if (sender == tbNAD)
                AppComponents.CommonDataViewModel.NAD = (byte)Utils.ConvertDec(tbNAD.Text);
        }
        #endregion

        #region Callback Functions
        
        /// <summary>
        /// ConfigurationChanged may be raised off the UI thread, so the refresh is marshalled.
        /// </summary>
        private void ConfigurationChangedCallback()
        {
            Dispatcher.Invoke(_RefreshFields);
        }
        #endregion

        /// <summary>
        /// The About dialog is not opened while the interface is executing.
        /// </summary>
        private void AboutDialog(object sender, RoutedEventArgs e)
        {
            if (!AppComponents.RenrizaInterface.IsExecuting)
            {
                AboutWindow dlg = new AboutWindow
                {
                    //Offset relativ to parent
                    Left = this.Left + 80,
                    Top = this.Top + 60
                };
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// The path comes from the XML settings. If the file exists it is handed to Process.Start.
        /// If not, the missing path is shown in an information box.
        /// </summary>
        private void ShowUsersManual(object sender, RoutedEventArgs e)
        {
            string path = AppComponents.XmlSettings.UserManualPath;

            if (File.Exists(path))
                Process.Start(path);
            else
                MessageBox.Show(this, "Users Manual \"" + path + "\" was not found", "File not found", MessageBoxButton.OK, MessageBoxImage.Information);
        }

    }

}
