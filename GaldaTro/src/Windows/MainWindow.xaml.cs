/*
 * Main window of a tool that connects to a target and runs erase, download, verify, protection,
 * read-out and run commands against its NVM, logging every step to a message list held in the
 * shared view model. Each single user command starts a BackgroundWorker, and its completion
 * handler, CommandFinished, clears the shared RenrizaInterface.IsExecuting flag and logs success
 * or the protocol-specific error. The auto-execution chain instead runs AutoExecErase,
 * AutoExecDownload, AutoExecVerify, AutoExecProtection and AutoExecRun in that fixed order; each
 * step hands control to the next from its worker's completion, and AutoExecFinished closes the
 * chain. Events raised on AppComponents reach the controls through Dispatcher.Invoke, and a 200 ms
 * timer polls the interface for readiness and lost connections. A few fields carry state between
 * these steps: the current log label, the disconnect-after flag, the count of ticked auto boxes
 * and the NAC/NAD step counter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32;
using GaldaTro.Utilities;
using GaldaTro.Settings;
using System.Threading;
using System.Windows.Media;
using GaldaTro.FrameGenerator;
using GaldaTro.Properties;
using System.IO;
using System.Diagnostics;
using System.Linq;


namespace GaldaTro.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Label that prefixes the log lines of the running command. Each command handler sets it
        /// first, and CommandFinished logs success or failure under it only when it is not empty.
        /// Auto steps overwrite it, so their "- finished" lines carry the step's own label.
        /// </summary>
        string _lastActionString = "";
        /// <summary>
        /// Public and static, so all instances share it. Connect copies comboTest's selected index
        /// into it before every connect or disconnect.
        /// </summary>
        public static int DebugField;

        /// <summary>
        /// Wires the window to the AppComponents events and sets the starting state of the
        /// controls. buttonConnect stays disabled until the timer's CheckReady finds the interface
        /// ready. The erase range is taken from the RenrizaConfiguration NVM values as they stand
        /// at construction time.
        /// </summary>
        public MainWindow()
        {
            Trace.WriteLine("+MainWindow");
            InitializeComponent();
            // Index 0 is the starting selection, and Connect later copies this index into
            // DebugField.
            comboTest.SelectedIndex = 0;
            if (!App.CommandLineArgs.Contains("/DEBUG"))
            {   // suppress Debug fields in production version
                cbDebug.Visibility = Visibility.Collapsed;
                buttonDebug.Visibility = Visibility.Collapsed;
                comboTest.Visibility = Visibility.Collapsed;
            }
            // Each of these three handlers reaches the controls only through a dispatcher, so the
            // events can be raised from any thread.
            AppComponents.MessageCollectionChanged += ScrollToEndHandler;
            AppComponents.ConfigurationChanged += ConfigurationChangedCallback;
            AppComponents.RefreshFields += RefreshFieldsCallback;
            // The log list and its clear button use the shared view model as DataContext.
            // AddApplicationMessage is called on this same object throughout the window.
            listBoxLog.DataContext = AppComponents.CommonDataViewModel;
            buttonLogClear.DataContext = AppComponents.CommonDataViewModel;
            // Every new window starts in Normal LIN mode. ShowProtocol and WriteNacNad both branch
            // on this value.
            AppComponents.RenrizaConfiguration.ConnectionMode = ConnectionMode.NormalLIN;
            lTarget.Content = "no target selected";
            cfDownload.Text = "Download";
            cfErase.Text = "Erase";
            cfProtection.Text = "Protection";
            cfRun.Text = "Run";
            cfVerify.Text = "Verify";
            labelPasswordSet.Visibility = Visibility.Hidden;
            // Copies the interface's connection state into the view model before any user command
            // can check it.
            SetConnectionStatus();
            // Checking this raises RadioErase, which stores the full NVM range in
            // RenrizaConfiguration.
            radioFull.IsChecked = true;         // default is FULL ERASE
            radioRange.IsChecked = false;
            radioUsed.IsChecked = false;
            // The start and end boxes can only be edited in range mode, and RadioErase keeps this
            // in step with the selected radio button.
            tbEraseStart.IsEnabled = false;
            tbEraseEnd.IsEnabled = false;
            // No auto boxes are ticked yet, so the AutoExec group stays disabled until IncAutoExec
            // raises the count to 1.
            _autoExecCount = 0;
            groupAutoExec.IsEnabled = false;
            AppComponents.RenrizaInterface.IsExecuting = false;
            // Only CheckReady enables this, once the interface reports ready.
            buttonConnect.IsEnabled = false;
            // -1 marks that no first-generation protection password has been entered yet.
            // AskPassword preloads its dialog with this value.
            _password = -1;
            Trace.WriteLine("-MainWindow");

            // HexFileLoaded, ExecExpertAction and SetProgressValue each go through a callback that
            // calls Dispatcher.Invoke. ConnectionStateChangedHandler does not, and the timer
            // raises that event from inside Dispatcher.Invoke.
            AppComponents.ConnectionStateChanged += ConnectionStateChangedHandler;
            AppComponents.HexFileLoaded += HexFileLoadedCallback;
            AppComponents.ExecExpertAction += ExecExpertActionCallback;
            AppComponents.SetProgressValue += SetProgressCallback;
            _tcb = MyTimerCallback;
            // System.Threading.Timer runs MyTimerCallback on a thread-pool thread, first after 200
            // ms and then every 200 ms, until WindowClosing disposes it.
            _connTimer = new Timer(_tcb, null, 200, 200);
            // The NAC/NAD labels stay hidden until a loaded hex file or a NAC/NAD change supplies
            // values.
            downloadNAC.Visibility = Visibility.Hidden;
            downloadNAD.Visibility = Visibility.Hidden;
            ProgressText.Content = "";
        }

        /// <summary>
        /// Resetting the step counter here makes every WriteNacNad request start at its first step,
        /// even if an earlier sequence stopped part-way. RefreshNacNad only copies NAC/NAD from the
        /// loaded hex file into the configuration and the labels.
        /// </summary>
        private void ExecExpertActionHandler(AppComponents.ExpertAction action)
        {
            _expertActionStep = 0;
            switch (action)
            {
                case AppComponents.ExpertAction.WriteNacNad:
                    WriteNacNad();
                    break;
                case AppComponents.ExpertAction.RefreshNacNad:
                    HexFileLoadedHandler();
                    break;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the handler on the UI thread and blocks the raising thread until
        /// it returns. The steps touch controls and start BackgroundWorkers, whose completions then
        /// come back to the UI thread.
        /// </summary>
        private void ExecExpertActionCallback(AppComponents.ExpertAction action)
        {
            Dispatcher.Invoke(() =>
            {
                ExecExpertActionHandler(action);
            }
            );
        }

        /// <summary>
        /// Protocol V2 programs NAC/NAD with one interface call, run synchronously on the calling
        /// thread. It passes the fast-interface choice made in the NAC/NAD dialog.
        /// </summary>
        private void WriteNacNad2()
        {
            AppComponents.RenrizaInterface.ProgramNacNad2(AppComponents.RenrizaConfiguration.Nac,
                                                      AppComponents.RenrizaConfiguration.Nad,
                                                      AppComponents.RenrizaConfiguration.RenrizaInterfaceFast);
        }

        /// <summary>
        /// Step machine for protocol V1 that re-enters itself. Each call advances
        /// _expertActionStep, and each worker's completion calls this method again to run the next
        /// step. Step 1 reads the last 128-byte page, step 2 erases it, step 3 writes it back with
        /// NAC/NAD in its last four bytes, and step 4 reports. Example: NvmStart 0x8000 and NvmSize
        /// 0x8000 give pageStart 0xFF80 and pageEnd 0xFFFF.
        /// </summary>
        private void WriteNacNad()
        {
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
            {
                WriteNacNad2();
                return;
            }
            // pageEnd - pageStart + 1 is 128, which matches the size of the buffer the later steps
            // write back.
            uint pageStart = (AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 128);
            uint pageEnd = (AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1);

            _expertActionStep++;

            // In Normal LIN mode the page is not read back. The step jumps straight to the erase
            // with an all-0xFF buffer, so the write in step 3 leaves bytes 0..123 at 0xFF.
            if (_expertActionStep == 1 && AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
            {
                _expertActionStep = 2;
                _processData = new byte[128];
                for (int i = 0; i < 128; i++)
                {
                    _processData[i] = 0xFF;
                }
            }

            switch (_expertActionStep)
            {
                case 1:     // read out last page
                    // ReadOut fills _processData through its out parameter on the worker thread.
                    // The completion handler then runs on the UI thread, where the next step uses
                    // the buffer.
                    BackgroundWorker worker1 = new BackgroundWorker();
                    worker1.DoWork += delegate (object sender, DoWorkEventArgs args)
                    {
                        AppComponents.RenrizaInterface.ReadOut(pageStart, pageEnd, out _processData);
                    };
                    worker1.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
                    {
                        WriteNacNad();
                    };
                    worker1.RunWorkerAsync();
                    break;
                case 2:     // erase last page
                    // IsExecuting blocks other user commands through the erase, the write and the
                    // final step. It is cleared only when the step counter returns to 0.
                    AppComponents.RenrizaInterface.IsExecuting = true;
                    AppComponents.CommonDataViewModel.AddApplicationMessage("erase NAC/NAD", "- erase last page at 0x" + (AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 128u).ToString("X8"),
                                                            AppComponents.MessageColorText);
                    // These values stay in RenrizaConfiguration after this sequence, until
                    // CheckEraseParameter next recomputes them from the controls.
                    AppComponents.RenrizaConfiguration.EraseMode = EraseMode.range;
                    AppComponents.RenrizaConfiguration.EraseStart = pageStart;
                    AppComponents.RenrizaConfiguration.EraseEnd = pageEnd;
                    AppComponents.RenrizaInterface.IsExecuting = true;
                    BackgroundWorker worker2 = new BackgroundWorker();
                    worker2.DoWork += delegate (object sender, DoWorkEventArgs args)
                    {
                        // Erase takes its range from the EraseMode, EraseStart and EraseEnd values
                        // stored just above.
                        AppComponents.RenrizaInterface.Erase();
                    };
                    worker2.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
                    {
                        WriteNacNad();
                    };
                    worker2.RunWorkerAsync();
                    break;
                case 3:     // write NAC/NAD
                    // Success here reflects the erase from step 2. On failure the sequence stops
                    // at step 0 and nothing is written.
                    if (AppComponents.RenrizaInterface.Success)
                    {
                        AppComponents.CommonDataViewModel.AddApplicationMessage("write NAC/NAD", "0x" + AppComponents.RenrizaConfiguration.Nac.ToString("X2") + " / 0x" + AppComponents.RenrizaConfiguration.Nad.ToString("X2"),
                                                                AppComponents.MessageColorText);
                        // NAC sits at offset 124 of the page and is followed by its bitwise
                        // complement, then NAD and its complement. Example: NAC 0x12 and NAD 0x34
                        // give the bytes 12 ED 34 CB.
                        _processData[124] = AppComponents.RenrizaConfiguration.Nac;
                        _processData[125] = (byte)~_processData[124];
                        _processData[126] = AppComponents.RenrizaConfiguration.Nad;
                        _processData[127] = (byte)~_processData[126];
                        // Shows the new values as 0x-prefixed hex labels before the write runs.
                        ShowNacNad();
                        BackgroundWorker worker3 = new BackgroundWorker();
                        worker3.DoWork += delegate (object sender, DoWorkEventArgs args)
                        {
                            AppComponents.RenrizaInterface.Write(pageStart, pageEnd, _processData);
                        };
                        worker3.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
                        {
                            WriteNacNad();
                        };
                        worker3.RunWorkerAsync();
                    }
                    else
                    {
                        AppComponents.CommonDataViewModel.AddApplicationMessage("write NAC/NAD", "aborted erroneous",
                                                                AppComponents.MessageColorError);
                        _expertActionStep = 0;
                    }
                    break;
                // Reached from worker3's completion. Resetting to 0 lets the check below clear
                // IsExecuting.
                case 4:     // display status
                    AppComponents.CommonDataViewModel.AddApplicationMessage("write NAC/NAD", "success",
                                                            AppComponents.MessageColorText);
                    _expertActionStep = 0;
                    break;
            }
            // Step 0 means the sequence finished or was aborted. While a worker is still pending,
            // IsExecuting is left as it is.
            if (_expertActionStep == 0)
            {
                AppComponents.RenrizaInterface.IsExecuting = false;
            }
        }

        /// <summary>
        /// Shows the configured NAC/NAD with a 0x prefix, for example 0x12. V2 targets keep the
        /// labels as they are.
        /// </summary>
        private void ShowNacNad()
        {
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
            {   // n/a
                return;
            }
            downloadNAC.Content = "0x" + AppComponents.RenrizaConfiguration.Nac.ToString("X2");
            downloadNAD.Content = "0x" + AppComponents.RenrizaConfiguration.Nad.ToString("X2");
            downloadNAC.Visibility = Visibility.Visible;
            downloadNAD.Visibility = Visibility.Visible;
        }

        private void SetProgressHandler(int pos)
        {
            StatusProgress.Value = pos;
        }

        /// <summary>
        /// The value is set through Dispatcher.Invoke, so SetProgressValue can be raised from a
        /// worker thread.
        /// </summary>
        private void SetProgressCallback(int pos)
        {
            Dispatcher.Invoke(() =>
            {
                SetProgressHandler(pos);
            }
            );
        }

        /// <summary>
        /// A hex file whose Name is null counts as not loaded; both labels are hidden and the
        /// configured NAC/NAD stay unchanged. Otherwise the file's NAC/NAD overwrite the
        /// configuration and are shown with a prefix, for example NAC 5 as "NAC: 05". ChangeNacNad
        /// writes its result into the hex file object as well, so a later refresh keeps that
        /// result.
        /// </summary>
        private void HexFileLoadedHandler()
        {
            if (AppComponents.CommonDataViewModel.HexFile.Name == null)
            {
                downloadNAC.Visibility = Visibility.Hidden;
                downloadNAD.Visibility = Visibility.Hidden;
                return;
            }
            AppComponents.RenrizaConfiguration.Nac = AppComponents.CommonDataViewModel.HexFile.Nac;
            AppComponents.RenrizaConfiguration.Nad = AppComponents.CommonDataViewModel.HexFile.Nad;
            downloadNAC.Content = "NAC: " + AppComponents.RenrizaConfiguration.Nac.ToString("X2");
            downloadNAC.Visibility = Visibility.Visible;
            downloadNAD.Content = "NAD: " + AppComponents.RenrizaConfiguration.Nad.ToString("X2");
            downloadNAD.Visibility = Visibility.Visible;
        }

        private void HexFileLoadedCallback()
        {
            // Dispatcher.Invoke blocks the raising thread until the labels are updated.
            Dispatcher.Invoke(HexFileLoadedHandler);
        }
        /// <summary>
        /// Updates controls through SetConnectionStatus, so it has to be raised on the UI thread,
        /// as the timer does.
        /// </summary>
        private void ConnectionStateChangedHandler()
        {
            SetConnectionStatus();
        }

        /// <summary>
        /// Runs on a thread-pool thread every 200 ms and only reads state there. Anything that
        /// touches controls or raises events goes through Dispatcher.Invoke.
        /// </summary>
        private void MyTimerCallback(object state)
        {
            // The view model still says connected, but the interface no longer does. Raising
            // ConnectionStateChanged reaches SetConnectionStatus, which copies false into the view
            // model, so the condition stops holding after this tick.
            if (AppComponents.CommonDataViewModel.IsConnected && !AppComponents.RenrizaInterface.IsConnected)
            {   // target resetted -> disconnect
                Dispatcher.Invoke(() =>
                {
                    AppComponents.ConnectionStateChanged();
                }
                );
            }
            // While disconnected, readiness is polled at most every 500 ms. nextCheck moves 500 ms
            // ahead after each poll, so with the 200 ms period every third tick calls CheckReady.
            if (!AppComponents.RenrizaInterface.IsConnected && DateTime.Now > nextCheck)
            {
                Dispatcher.Invoke(CheckReady);
                nextCheck = DateTime.Now.AddMilliseconds(500);
            }
        }

        /// <summary>
        /// Enables Connect while the interface reports ready. Only the change from disabled to
        /// enabled requests version info, so a ready target is queried once rather than on every
        /// poll. A later poll that finds it not ready disables the button again and re-arms the
        /// query.
        /// </summary>
        private void CheckReady()
        {
            bool wasEnabled = buttonConnect.IsEnabled;
            buttonConnect.IsEnabled = AppComponents.RenrizaInterface.IsReady();
            if (!wasEnabled && buttonConnect.IsEnabled)
            {   // get new target information
                AppComponents.RenrizaInterface.GetVersionInfo();
            }
        }
        /// <summary>
        /// Rebuilds all target-dependent fields from RenrizaConfiguration. It must run on the UI
        /// thread, which the callbacks ensure.
        /// </summary>
        private void _RefreshFields()
        {
            Trace.WriteLine("+MainWindow._RefreshFields");
            lTarget.Content = AppComponents.RenrizaConfiguration.TargetName;
            // Targets with NVM of up to 0x10000 bytes use 4 hex digits in the address boxes,
            // larger ones use 5. Example: NvmSize 0x8000 gives the end 7FFF, and NvmSize 0x20000
            // gives 1FFFF. The boxes hold offsets from NvmStart, because ReadOut and
            // SetEraseParameter add NvmStart to them.
            if (AppComponents.RenrizaConfiguration.NvmSize <= 0x10000)
            {
                tbEraseStart.MaxAllowedLength = 4;
                tbEraseStart.Text = "0000";
                tbEraseEnd.MaxAllowedLength = 4;
                tbEraseEnd.Text = (AppComponents.RenrizaConfiguration.NvmSize - 1).ToString("X4");
                tbReadOutStart.MaxAllowedLength = 4;
                tbReadOutStart.Text = "0000";
                tbReadOutEnd.MaxAllowedLength = 4;
                tbReadOutEnd.Text = (AppComponents.RenrizaConfiguration.NvmSize - 1).ToString("X4");
                // Is8Bit picks a plain "0x" label in front of the boxes, and other targets get the
                // fixed label text set below.
                if (AppComponents.RenrizaConfiguration.Is8Bit)
                {
                    lEraseFrom.Content = "0x";
                    lEraseTo.Content = "0x";
                    lReadOutFrom.Content = "0x";
                    lReadOutTo.Content = "0x";
                }
                else
                {
                    lEraseFrom.Content = "0x1100";
                    lEraseTo.Content = "0x1100";
                    lReadOutFrom.Content = "0x1100";
                    lReadOutTo.Content = "0x1100";
                }
            }
            else
            {
                lEraseFrom.Content = "0x110";
                lEraseTo.Content = "0x110";
                tbEraseStart.MaxAllowedLength = 5;
                tbEraseStart.Text = "00000";
                tbEraseEnd.MaxAllowedLength = 5;
                tbEraseEnd.Text = (AppComponents.RenrizaConfiguration.NvmSize - 1).ToString("X5");
                lReadOutFrom.Content = "0x110";
                lReadOutTo.Content = "0x110";
                tbReadOutStart.MaxAllowedLength = 5;
                tbReadOutStart.Text = "00000";
                tbReadOutEnd.MaxAllowedLength = 5;
                tbReadOutEnd.Text = (AppComponents.RenrizaConfiguration.NvmSize - 1).ToString("X5");
            }
            // tbNAD mirrors the view model's NAD, and Connect reads the NAD back from this box.
            tbNAD.Text = AppComponents.CommonDataViewModel.NAD.ToString();

            // Copies NAC and NAD from the loaded hex file into RenrizaConfiguration, overwriting
            // earlier values.
            HexFileLoadedHandler();
            // Re-applies mode, baud rate and connection state after the configuration has changed.
            ShowProtocol();
            SetConnectionStatus();
            // Protection 0 shows the single-password row. Otherwise bit 3 shows Data L, bit 2
            // Bootloader, bit 1 Code and bit 0 Data; for example, 6 shows Bootloader and Code.
            if (AppComponents.RenrizaConfiguration.Protection == 0)
            {
                WrapStandard.Visibility = Visibility.Visible;
                WrapRenrizaCode.Visibility = Visibility.Collapsed;
                WrapAppCode.Visibility = Visibility.Collapsed;
                WrapAppData.Visibility = Visibility.Collapsed;
                WrapAppDataL.Visibility = Visibility.Collapsed;
            }
            else
            {
                WrapStandard.Visibility = Visibility.Collapsed;
                WrapRenrizaCode.Visibility = (AppComponents.RenrizaConfiguration.Protection & 4) == 0 ?
                                          Visibility.Collapsed : Visibility.Visible;
                WrapAppCode.Visibility = (AppComponents.RenrizaConfiguration.Protection & 2) == 0 ?
                                          Visibility.Collapsed : Visibility.Visible;
                if ((AppComponents.RenrizaConfiguration.Protection & 1) == 0)
                {
                    WrapAppData.Visibility = Visibility.Collapsed;
                }
                else
                {
                    WrapAppData.Visibility = Visibility.Visible;
                    // On Is985xType targets the single Data row is labelled "Data M", beside the
                    // separate Data L row.
                    CheckProtAppData.Content = AppComponents.RenrizaConfiguration.Is985xType ? "Data M" : "Data";
                }
                WrapAppDataL.Visibility = (AppComponents.RenrizaConfiguration.Protection & 8) == 0 ?
                                          Visibility.Collapsed : Visibility.Visible;
            }
            // A configured NAD of 0 is replaced by the tool's NAD, so 0 is never left in the
            // configuration. A non-zero NAD taken from the hex file is kept.
            if (AppComponents.RenrizaConfiguration.Nad == 0)
            {   // get NAD from tool
                AppComponents.RenrizaConfiguration.Nad = AppComponents.CommonDataViewModel.NAD;
                tbNAD.Text = AppComponents.RenrizaConfiguration.Nad.ToString();
            }
            Trace.WriteLine("-MainWindow._RefreshFields");
        }
        /// <summary>
        /// Public entry point for RefreshFields events. The refresh runs on the application's
        /// dispatcher and blocks the caller until it is done.
        /// </summary>
        public void RefreshFieldsCallback()
        {
            Application.Current.Dispatcher.Invoke(_RefreshFields);
        }
        /// <summary>
        /// Public variant of SetProgressCallback that uses Application.Current's dispatcher instead
        /// of this window's.
        /// </summary>
        public void SetProgress(int progress)
        {
            Application.Current.Dispatcher.Invoke(() => { StatusProgress.Value = progress; });
        }
        /// <summary>
        /// Copies the interface's connection state into the view model, which every user command
        /// handler checks. While connected, the NAD box and the configuration group are disabled,
        /// so NAD and settings can only change between connections.
        /// </summary>
        private void SetConnectionStatus()
        {
            AppComponents.CommonDataViewModel.IsConnected = AppComponents.RenrizaInterface.IsConnected;
            if (AppComponents.RenrizaInterface.IsConnected)
            {
                buttonConnect.Content = "Disconnect";
                StatusConnection.Content = "connected";
                StatusConnection.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                buttonConnect.Content = "Connect";
                StatusConnection.Content = "disconnected";
                StatusConnection.Foreground = new SolidColorBrush(AppComponents.MessageColorError);
            }
            tbNAD.IsEnabled = !AppComponents.CommonDataViewModel.IsConnected;
            groupConfig.IsEnabled = !AppComponents.CommonDataViewModel.IsConnected;
        }
        /// <summary>
        /// Shows the connection mode, the baud rate and which of Read Out and Verify are enabled. A
        /// mode outside the four cases leaves the previous status text.
        /// </summary>
        private void ShowProtocol()
        {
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
            if (AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN && 
                AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {   // supresses Read Out functionality as not supported, but VERIFY may be allowed in case of CRC16 Verify Tool.
                buttonReadOut.IsEnabled = false;
                buttonVerify.IsEnabled = (AppComponents.RenrizaConfiguration.VerifyMode != TargetConfig.VerifyMode.Readback);
            }
            else
            {
                buttonReadOut.IsEnabled = true;
                buttonVerify.IsEnabled = true;
            }
            StatusBaud.Content = AppComponents.RenrizaConfiguration.Baudrate.ToString();
        }

        /// <summary>
        /// The update dialog opens modally, offset 80 by 60 units from this window's top-left
        /// corner.
        /// </summary>
        private void CheckForUpdate(object sender, RoutedEventArgs e)
        {
            WebUpdate updateDialog = new WebUpdate
            {
                Left = this.Left + 80,
                Top = this.Top + 60,
            };
            updateDialog.ShowDialog();
        }

        /// <summary>
        /// Shows an about dialog with version information.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void AboutDialog(object sender, RoutedEventArgs e)
        {
            // Ignored while a command runs, so no modal dialog opens over an operation in
            // progress.
            if (AppComponents.RenrizaInterface.IsExecuting)
            {
                return;
            }
            AboutWindow info = new AboutWindow
            {
                Left = this.Left + 80,
                Top = this.Top + 60
            };
            info.ShowDialog();
        }

        /// <summary>
        /// Hands the path to Process.Start when the file exists. Otherwise it shows the path in an
        /// information box.
        /// </summary>
        private void ShowUsersManual(object sender, RoutedEventArgs e)
        {
            string path = AppComponents.XmlSettings.UserManualPath;
            if (File.Exists(path))
            {
                Process.Start(path);
            }
            else
            {
                MessageBox.Show(this, "Users Manual \"" + path + "\" was not found", "File not found",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Closes the tool.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void Exit(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while RenrizaInterface.IsExecuting is set. When it goes ahead,
            // WindowClosing saves the settings.
            if (AppComponents.RenrizaInterface.IsExecuting)
            {
                return;
            }
            Close();
        }

        private void OpenHexFile(object sender, RoutedEventArgs e)
        {
            // The loaded file lives in the view model's HexFile, which Download, Verify, Run and
            // SetEraseParameter read.
            AppComponents.CommonDataViewModel.OpenHexFile();
        }

        /// <summary>
        /// Click comes only from the user, so VisibilityChanged setting IsChecked does not switch back.
        /// </summary>
        private void SwitchExpertMode(object sender, RoutedEventArgs e)
        {
            AppComponents.CommonDataViewModel.ExpertMode = menuExpert.IsChecked;
        }

        /// <summary>
        /// On OK the new NAC/NAD go into the configuration and the loaded hex file, and are written
        /// to the target when "Write" is ticked.
        /// </summary>
        private void ChangeNacNad(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the configured values, so Cancel leaves everything as it was.
            NacNadWindow dlg = new NacNadWindow
            {
                Owner = this,
                Nac = AppComponents.RenrizaConfiguration.Nac,
                Nad = AppComponents.RenrizaConfiguration.Nad
            };
            dlg.RenrizaFastLin.IsChecked = AppComponents.RenrizaConfiguration.RenrizaInterfaceFast;
            if (dlg.ShowDialog() == true)
            {
                AppComponents.RenrizaConfiguration.Nac = dlg.Nac;
                AppComponents.RenrizaConfiguration.Nad = dlg.Nad;
                AppComponents.CommonDataViewModel.HexFile.Nac = dlg.Nac;
                AppComponents.CommonDataViewModel.HexFile.Nad = dlg.Nad;
                // IsChecked is a bool?, and only an explicit true turns the fast interface on.
                AppComponents.RenrizaConfiguration.RenrizaInterfaceFast = dlg.RenrizaFastLin.IsChecked == true;
                // Raising ExecExpertAction reaches ExecExpertActionCallback on this window.
                // WriteNacNad programs the target, while RefreshNacNad only re-reads NAC/NAD from
                // the hex file updated just above.
                AppComponents.ExecExpertAction(dlg.cbWrite.IsChecked == true ? AppComponents.ExpertAction.WriteNacNad : AppComponents.ExpertAction.RefreshNacNad);
            }
        }

        private void ShowConfiguration(object sender, RoutedEventArgs e)
        {
            ConfigWindow.ShowAndApply(this);
        }

        private void ReadTp100Page(object sender, RoutedEventArgs e)
        {
            // Both Tp100 modes open a modal window that has no owner set.
            new Tp100Window(Tp100Window.Tp100Mode.Read).ShowDialog();
        }

        private void ProgramTp100Page(object sender, RoutedEventArgs e)
        {
            new Tp100Window(Tp100Window.Tp100Mode.Write).ShowDialog();
        }

        /// <summary>
        /// Completion handler shared by the single user commands. It runs from RunWorkerCompleted
        /// on the UI thread that started the worker. Protocol V1 reports LastErrorCode and V2
        /// reports LastErrorCode2, and BasicFrame.GetAnswer turns either into text.
        /// </summary>
        private void CommandFinished()
        {
            AppComponents.RenrizaInterface.IsExecuting = false;
            if (!string.IsNullOrEmpty(_lastActionString))
            {
                if (AppComponents.RenrizaInterface.Success)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- success",
                                                            AppComponents.MessageColorInfo);
                }
                else
                {
                    if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                    {
                        AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode),
                                                                                AppComponents.MessageColorError);
                    }
                    else
                    {
                        AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2),
                                                                                AppComponents.MessageColorError);
                    }
                }
            }
            // Set by Run and by protection removal. The password labels are hidden because the
            // session they belonged to has ended. The flag is cleared afterwards, so the next
            // command does not disconnect.
            if (_disconnectRENRIZA)
            {
                AppComponents.RenrizaInterface.Disconnect();
                labelPasswordSet.Visibility = Visibility.Hidden;
                labelPassword.Visibility = Visibility.Hidden;
            }
            _disconnectRENRIZA = false;
        }

        /// <summary>
        /// Read-out needs a connection, no running command and a chosen file. Cancelling the save
        /// dialog returns without setting IsExecuting.
        /// </summary>
        private void ReadOut(object sender, RoutedEventArgs e)
        {
            _lastActionString = "user READ OUT";
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- not connected",
                                                        AppComponents.MessageColorError);
                return;
            }
            if (AppComponents.RenrizaInterface.IsExecuting)
            {
                return;
            }
            // CheckFileExists false allows a new file name. The suggested name is ePower.hex in
            // the view model's working directory.
            var dlg = new SaveFileDialog
            {
                CheckFileExists = false,
                CheckPathExists = true,
                InitialDirectory = AppComponents.CommonDataViewModel.WorkingDirectory,
                FileName = "ePower",
                DefaultExt = ".hex",
                Filter = "Hex file (.hex)|*.hex"
            };
            if (dlg.ShowDialog() == true)
            {
                AppComponents.RenrizaInterface.IsExecuting = true;
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);
                BackgroundWorker worker = new BackgroundWorker();
                uint Start = 0;
                uint End = 0;
                // The boxes are parsed here on the UI thread, because the worker must not read WPF
                // controls. They hold hex offsets from NvmStart; for example, NvmStart 0x8000 with
                // 0000..7FFF reads 0x8000..0xFFFF. Convert.ToUInt32 throws FormatException on text
                // that is not hex.
                Start = AppComponents.RenrizaConfiguration.NvmStart + Convert.ToUInt32(tbReadOutStart.Text, 16);
                End = AppComponents.RenrizaConfiguration.NvmStart + Convert.ToUInt32(tbReadOutEnd.Text, 16);
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    AppComponents.RenrizaInterface.ReadOut(dlg.FileName, Start, End);
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    CommandFinished();
                };
                worker.RunWorkerAsync();
            }
        }

        private void Run(object sender, RoutedEventArgs e)
        {
            _lastActionString = "user RUN";
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- not connected",
                                                        AppComponents.MessageColorError);
                return;
            }
            if (AppComponents.RenrizaInterface.IsExecuting)
            {
                return;
            }
            AppComponents.RenrizaInterface.IsExecuting = true;
            // Run ends the RENRIZA session, so CommandFinished disconnects afterwards.
            _disconnectRENRIZA = true;
            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started",
                                                    AppComponents.MessageColorText);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                // The flag passed is whether the loaded file's lowest address lies at or above
                // NvmStart.
                AppComponents.RenrizaInterface.Run(AppComponents.CommonDataViewModel.HexFile.LowestAddress >= AppComponents.RenrizaConfiguration.NvmStart);
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                CommandFinished();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// For V1 the user has to answer Yes to the warning, and any other answer cancels the
        /// removal.
        /// </summary>
        private bool ProtectionCheck()
        {
            if(AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
            {   // no check for standard (warning) protection
                return true;
            }
            return MessageBox.Show(this, "Removing protection erases automatically the internal flash and NAC/NAD.\nDo you want to continue?", "Removing protection",
                                   MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        /// <summary>
        /// sets or removes the protection depending on the check box state.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void Protection(object sender, RoutedEventArgs e)
        {
            _lastActionString = "user PROTECTION";
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- not connected", AppComponents.MessageColorError);
                return;
            }
            if (AppComponents.RenrizaInterface.IsExecuting)
            {
                return;
            }
            bool remove = false;
            if (ProtActionPassword.SelectedIndex == 1)
            {
                if (!ProtectionCheck())
                {
                    return;
                }
                remove = true;
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- remove", AppComponents.MessageColorText);
            }
            else
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- set", AppComponents.MessageColorText);
            }
            // The dialog comes after the log line. A cancel therefore logs "- aborted" under the
            // protection label and also unticks the auto-exec protection box.
            if (!AskPassword())
            {
                return;
            }
            AppComponents.RenrizaInterface.IsExecuting = true;
            if (remove)
            {
                _disconnectRENRIZA = true;
            }
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                // The (byte) cast keeps only the low 8 bits of _password.
                AppComponents.RenrizaInterface.Protection((byte)_password);
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                CommandFinished();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Second-generation protection for one area, chosen by the name of the clicked button:
        /// Bootloader is level 0, Code 1, Data 2 and Data L 3. The password comes from the area's
        /// text box through ConvertPassword, and the access mode comes from the area's mode box.
        /// </summary>
        private void Protection2(object sender, RoutedEventArgs e)
        {
            UInt64 password = 0;
            uint setFlag = 0;
            uint level = 0;
            bool remove = false;
            _lastActionString = "user PROTECTION";
            string infoName = "";
            string passwordAccess = "";

            // The clicked button's Name picks the area. Any other name shows an error and sends
            // nothing.
            switch ((sender as Button).Name)
            {
                case "buttonProtExecuteRenriza":
                    // Index 0 ("set") sends 1 in the action flag and leaves remove false. Index 1
                    // ("remove") sends 0 and makes remove true. The log line below prints "remove"
                    // when remove is true, which matches the combo box wording.
                    if (ProtActionRenriza.SelectedIndex == 0)
                    {   // set
                        remove = false;
                        setFlag = 1;
                    }
                    else
                    {
                        remove = true;
                        setFlag = 0;
                    }
                    infoName = "Bootloader";
                    passwordAccess = ProtModeRenriza.Text;
                    password = ConvertPassword(TextRenrizaPassword.Text);
                    level = 0;
                    break;
                case "buttonProtExecuteAppCode":
                    if (ProtActionCode.SelectedIndex == 0)
                    {
                        remove = false;
                        setFlag = 1;
                    }
                    else
                    {
                        remove = true;
                        setFlag = 0;
                    }
                    infoName = "Code";
                    passwordAccess = ProtModeCode.Text;
                    password = ConvertPassword(TextCodePassword.Text);
                    level = 1;
                    break;
                case "buttonProtExecuteAppData":
                    if (ProtActionData.SelectedIndex == 0)
                    {
                        remove = false;
                        setFlag = 1;
                    }
                    else
                    {
                        remove = true;
                        setFlag = 0;
                    }
                    infoName = "Data";
                    passwordAccess = ProtModeData.Text;
                    password = ConvertPassword(TextDataPassword.Text);
                    level = 2;
                    break;
                case "buttonProtExecuteAppDataL":
                    if (ProtActionDataL.SelectedIndex == 0)
                    {
                        remove = false;
                        setFlag = 1;
                    }
                    else
                    {
                        remove = true;
                        setFlag = 0;
                    }
                    infoName = "Data";
                    passwordAccess = ProtModeDataL.Text;
                    password = ConvertPassword(TextDataPasswordL.Text);
                    level = 3;
                    break;
                default:
                    MessageBox.Show("Internal error: unknown button pressed!", "Protecion Error" , MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
            }
            // Accepted passwords are 1..0x3FFFFFFE, which fit the 30-bit field below. The value 0
            // also covers an empty box, and the upper bound rejects 0xFFFFFFFF, which
            // ConvertPassword returns for an invalid character.
            if(password == 0 || password >= 0x3FFFFFFF)
            {
                MessageBox.Show("Please check your password!\nThe password should contain max. 30bits.\nThe max. allowed value is 0x3ffffffe", 
                                "Invalid password defined", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (remove)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- remove " + infoName + " " + passwordAccess + " 0x" + password.ToString("X"), 
                                                                        AppComponents.MessageColorText);
            }
            else
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- set " + infoName + " " + passwordAccess + " 0x" + password.ToString("X"),
                                                                        AppComponents.MessageColorText);
            }

            // The request packs into one 64-bit value: password in bits 0..29, access in bits
            // 30..31, area level in bits 33..34 and the action flag in bit 38. Example: password
            // 0x1234, Code (level 1), "set" (setFlag = 1), R/W gives 0x1234 | 0x4000000000 |
            // 0x200000000 | 0xC0000000 = 0x42C0001234.
            password = password | ((UInt64)setFlag << 38);
            password = password | ((UInt64)level << 33);

            // Any mode text other than these three leaves bits 30 and 31 clear.
            switch(passwordAccess)
            {
                case "R":
                    password = password | 0x80000000;
                    break;
                case "W":
                    password = password | 0x40000000;
                    break;
                case "R/W":
                    password = password | 0xC0000000;
                    break;
            }
            // _disconnectRENRIZA is not set on this path, so the session stays open after
            // CommandFinished.
            AppComponents.RenrizaInterface.IsExecuting = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                AppComponents.RenrizaInterface.Protection(password);
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                CommandFinished();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Parses either a decimal number or a 0x-prefixed hex number, ignoring case and
        /// surrounding whitespace. Any other character returns 0xFFFFFFFF, while an empty string or
        /// a bare "0x" returns 0. Example: "0x1a" gives 0x1A (26), and " 42 " gives 42.
        /// </summary>
        private uint ConvertPassword(string s)
        {
            s = s.Trim().ToUpper();
            uint value = 0;
            if (s.StartsWith("0X"))
            {
                s = s.Substring(2);
                for(int i = 0 ; i < s.Length; i++)
                {
                    value <<= 4;
                    if (s[i] >= '0' && s[i] <= '9')
                    {
                        // For '0'..'9' (0x30..0x39) the low nibble equals the digit's value.
                        value += (s[i] & 0xfu);
                    }
                    else if (s[i] >= 'A' && s[i] <= 'F')
                    {
                        // 'A'..'F' map to 10..15; lower-case input was already upper-cased above.
                        value += (uint)(s[i] - 'A' + 10);
                    }
                    else
                    {
                        return 0xFFFFFFFF;
                    }
                }
            }
            else
            {
                for (int i = 0; i < s.Length; i++)
                {
                    value *= 10;
                    if (s[i] >= '0' && s[i] <= '9')
                    {
                        value += (s[i] & 0xfu);
                    }
                    else
                    {
                        return 0xFFFFFFFF;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The checks run in order: hex file loaded, connection, no running command. Each failure
        /// logs under "user DOWNLOAD" and stops.
        /// </summary>
        private void Download(object sender, RoutedEventArgs e)
        {
            _lastActionString = "user DOWNLOAD";
            if (!AppComponents.CommonDataViewModel.HexFile.IsLoaded)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- no hex file loaded",
                                                        AppComponents.MessageColorError);
                return;
            }
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- not connected",
                                                        AppComponents.MessageColorError);
                return;
            }
            if (AppComponents.RenrizaInterface.IsExecuting)
            {
                return;
            }
            AppComponents.RenrizaInterface.IsExecuting = true;
            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started",
                                                    AppComponents.MessageColorText);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                AppComponents.RenrizaInterface.Download();
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                CommandFinished();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Same pattern as Download, except the connection is checked before the hex file and there
        /// is no IsExecuting check.
        /// </summary>
        private void Verify(object sender, RoutedEventArgs e)
        {
            _lastActionString = "user VERIFY";
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- not connected",
                                                        AppComponents.MessageColorError);
                return;
            }
            if (!AppComponents.CommonDataViewModel.HexFile.IsLoaded)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- no hex file loaded",
                                                        AppComponents.MessageColorError);
                return;
            }
            AppComponents.RenrizaInterface.IsExecuting = true;
            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started",
                                                    AppComponents.MessageColorText);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                AppComponents.RenrizaInterface.Verify();
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                CommandFinished();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// CheckEraseParameter first stores the range for the current mode in RenrizaConfiguration
        /// and then validates it. An invalid range logs and stops before IsExecuting is set.
        /// </summary>
        private void Erase(object sender, RoutedEventArgs e)
        {
            _lastActionString = "user ERASE";
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- not connected", AppComponents.MessageColorError);
                return;
            }
            if (!CheckEraseParameter())
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- illegal parameter set", AppComponents.MessageColorError);
                return;
            }
            AppComponents.RenrizaInterface.IsExecuting = true;
            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                AppComponents.RenrizaInterface.Erase();
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                CommandFinished();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Erase() takes no range arguments, so the range has to be stored in RenrizaConfiguration here
        /// before it runs.
        /// </summary>
        private void SetEraseParameter()
        {
            // Range mode takes hex offsets from the text boxes. Example: NvmStart 0x8000 with
            // 0100..01FF erases 0x8100..0x81FF.
            if (AppComponents.RenrizaConfiguration.EraseMode == EraseMode.range)
            {
                AppComponents.RenrizaConfiguration.EraseStart = AppComponents.RenrizaConfiguration.NvmStart + Convert.ToUInt32(tbEraseStart.Text, 16);
                AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.RenrizaConfiguration.NvmStart + Convert.ToUInt32(tbEraseEnd.Text, 16);
            }
            else if (AppComponents.RenrizaConfiguration.EraseMode == EraseMode.used)
            {
                // Used mode widens the hex file's extent to 128-byte boundaries. Example: lowest
                // 0x8123 and highest 0x8456 give 0x8100..0x847F. Without a loaded file it falls
                // back to the whole NVM.
                if (AppComponents.CommonDataViewModel.HexFile.IsLoaded)
                {
                    AppComponents.RenrizaConfiguration.EraseStart = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
                    AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;
                }
                else
                {
                    AppComponents.RenrizaConfiguration.EraseStart = AppComponents.RenrizaConfiguration.NvmStart;
                    AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1;
                }
            }
            else
            {
                // Any mode other than range or used is forced to full, which covers NvmStart to
                // NvmStart + NvmSize - 1.
                AppComponents.RenrizaConfiguration.EraseMode = EraseMode.full;
                AppComponents.RenrizaConfiguration.EraseStart = AppComponents.RenrizaConfiguration.NvmStart;
                AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1;
            }
        }

        /// <summary>
        /// First link of the auto chain. A step runs only when its CommandField is enabled and is
        /// then marked executing, so the next link can tell it ran, set it back to enabled and
        /// check Success. Disabled steps pass straight on. The erase uses whatever range
        /// RenrizaConfiguration holds at this point.
        /// </summary>
        private void AutoExecErase()
        {
            if (cfErase.Flag == CommandField.Status.enabled)
            {
                _lastActionString = "autoexec ERASE";
                cfErase.Flag = CommandField.Status.executing;
                cfErase.Refresh();
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    AppComponents.RenrizaInterface.Erase();
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    AutoExecDownload();
                };
                worker.RunWorkerAsync();
            }
            else
            {
                AutoExecDownload();
            }
        }

        /// <summary>
        /// Closes out the erase step. A failed erase goes to AutoExecFinished, skipping all later
        /// steps.
        /// </summary>
        private void AutoExecDownload()
        {
            if (cfErase.Flag == CommandField.Status.executing)
            {
                cfErase.Flag = CommandField.Status.enabled;
                cfErase.Refresh();
                if (AppComponents.RenrizaInterface.Success)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- finished", AppComponents.MessageColorText);
                }
                else
                {
                    AutoExecFinished();
                    return;
                }
            }
            if (cfDownload.Flag == CommandField.Status.enabled)
            {
                _lastActionString = "autoexec DOWNLOAD";
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);
                cfDownload.Flag = CommandField.Status.executing;
                cfDownload.Refresh();
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    AppComponents.RenrizaInterface.Download();
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    AutoExecVerify();
                };
                worker.RunWorkerAsync();
            }
            else
            {
                AutoExecVerify();
            }
        }

        /// <summary>
        /// Same hand-over for the download: a failure stops the chain, and a success logs "-
        /// finished" under the download label still held in _lastActionString.
        /// </summary>
        private void AutoExecVerify()
        {
            if (cfDownload.Flag == CommandField.Status.executing)
            {
                cfDownload.Flag = CommandField.Status.enabled;
                cfDownload.Refresh();
                if (AppComponents.RenrizaInterface.Success)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- finished", AppComponents.MessageColorText);

                }
                else
                {
                    AutoExecFinished();
                    return;
                }
            }
            if (cfVerify.Flag == CommandField.Status.enabled)
            {
                cfVerify.Flag = CommandField.Status.executing;
                cfVerify.Refresh();
                _lastActionString = "autoexec VERIFY";
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    AppComponents.RenrizaInterface.Verify();
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    AutoExecProtection();
                };
                worker.RunWorkerAsync();
            }
            else
            {
                AutoExecProtection();
            }
        }

        /// <summary>
        /// Closes out verify and then protects. On targets whose name contains 984 or 985, each
        /// ticked area box sends one packed request synchronously on the UI thread, and AutoExecRun
        /// judges the whole step by the Success of the last request. Other targets send the
        /// first-generation 8-bit password on a worker.
        /// </summary>
        private void AutoExecProtection()
        {
            if (cfVerify.Flag == CommandField.Status.executing)
            {
                cfVerify.Flag = CommandField.Status.enabled;
                cfVerify.Refresh();
                if (AppComponents.RenrizaInterface.Success)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- finished", AppComponents.MessageColorText);
                }
                else
                {
                    AutoExecFinished();
                    return;
                }
            }
            if (cfProtection.Flag == CommandField.Status.enabled)
            {
                if (AppComponents.RenrizaConfiguration.TargetName.Contains("984") ||
                    AppComponents.RenrizaConfiguration.TargetName.Contains("985"))
                {   // 2nd gen protection
                    // level starts at 0 for the Bootloader area and is set to 1, 2 and 3 for the
                    // later areas. setFlag and remove are taken from each area's own action box.
                    uint setFlag = 0;
                    uint level = 0;
                    bool remove = false;
                    UInt64 password = 0;

                    cfProtection.Flag = CommandField.Status.executing;
                    cfProtection.Refresh();

                    if (CheckProtRenrizaCode.IsChecked == true)
                    {
                        if (ProtActionRenriza.SelectedIndex == 0)
                        {   // set
                            remove = false;
                            setFlag = 1;
                        }
                        else
                        {
                            remove = true;
                            setFlag = 0;
                        }
                        // Packs the request the same way as Protection2: password in bits 0..29,
                        // access in 30..31, level in 33..34 and the action in bit 38.
                        // ConvertPassword's result is packed as it is returned.
                        password = ConvertPassword(TextRenrizaPassword.Text);
                        password = password | ((UInt64)setFlag << 38);
                        password = password | ((UInt64)level << 33);
                        switch (ProtModeRenriza.Text)
                        {
                            case "R":
                                password = password | 0x80000000;
                                break;
                            case "W":
                                password = password | 0x40000000;
                                break;
                            case "R/W":
                                password = password | 0xC0000000;
                                break;
                        }
                        _lastActionString = "autoexec PROTECTION";
                        if (remove)
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- remove RENRIZA started", AppComponents.MessageColorText);
                        }
                        else
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "-set RENRIZA started", AppComponents.MessageColorText);
                        }
                        // Called directly instead of on a worker, so the UI thread waits for each
                        // request to finish.
                        AppComponents.RenrizaInterface.Protection(password);
                        if (AppComponents.RenrizaInterface.Success)
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- success", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode), AppComponents.MessageColorError);
                            }
                            else
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2), AppComponents.MessageColorError);
                            }
                        }
                    }

                    // Each area's outcome is logged on its own, and a failed area does not stop
                    // the areas after it.
                    if (CheckProtAppCode.IsChecked == true)
                    {
                        level = 1;
                        if (ProtActionCode.SelectedIndex == 0)
                        {   // set
                            remove = false;
                            setFlag = 1;
                        }
                        else
                        {
                            remove = true;
                            setFlag = 0;
                        }
                        password = ConvertPassword(TextCodePassword.Text);
                        password = password | ((UInt64)setFlag << 38);
                        password = password | ((UInt64)level << 33);
                        switch (ProtModeCode.Text)
                        {
                            case "R":
                                password = password | 0x80000000;
                                break;
                            case "W":
                                password = password | 0x40000000;
                                break;
                            case "R/W":
                                password = password | 0xC0000000;
                                break;
                        }
                        _lastActionString = "autoexec PROTECTION";
                        if (remove)
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- remove CODE started", AppComponents.MessageColorText);
                        }
                        else
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "-set CODE started", AppComponents.MessageColorText);
                        }
                        AppComponents.RenrizaInterface.Protection(password);
                        if (AppComponents.RenrizaInterface.Success)
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- success", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode), AppComponents.MessageColorError);
                            }
                            else
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2), AppComponents.MessageColorError);
                            }
                        }
                    }

                    if (CheckProtAppData.IsChecked == true)
                    {
                        level = 2;
                        _lastActionString = "autoexec PROTECTION";
                        if (ProtActionData.SelectedIndex == 0)
                        {   // set
                            remove = false;
                            setFlag = 1;
                        }
                        else
                        {
                            remove = true;
                            setFlag = 0;
                        }
                        password = ConvertPassword(TextDataPassword.Text);
                        password = password | ((UInt64)setFlag << 38);
                        password = password | ((UInt64)level << 33);
                        switch (ProtModeData.Text)
                        {
                            case "R":
                                password = password | 0x80000000;
                                break;
                            case "W":
                                password = password | 0x40000000;
                                break;
                            case "R/W":
                                password = password | 0xC0000000;
                                break;
                        }
                        if (remove)
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- remove DATA started", AppComponents.MessageColorText);
                        }
                        else
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "-set DATA started", AppComponents.MessageColorText);
                        }
                        AppComponents.RenrizaInterface.Protection(password);
                        if (AppComponents.RenrizaInterface.Success)
                        {
                            AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- success", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode), AppComponents.MessageColorError);
                            }
                            else
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2), AppComponents.MessageColorError);
                            }
                        }
                    }
                    /*********************************
                     * ONLY 985xx
                     *********************************/
                    if (AppComponents.RenrizaConfiguration.TargetName.Contains("985"))
                    {
                        if (CheckProtAppDataL.IsChecked == true)
                        {
                            level = 3;
                            password = ConvertPassword(TextDataPasswordL.Text);
                            if (ProtActionDataL.SelectedIndex == 0)
                            {   // set
                                remove = false;
                                setFlag = 1;
                            }
                            else
                            {
                                remove = true;
                                setFlag = 0;
                            }
                            password = password | ((UInt64)setFlag << 38);
                            password = password | ((UInt64)level << 33);
                            switch (ProtModeDataL.Text)
                            {
                                case "R":
                                    password = password | 0x80000000;
                                    break;
                                case "W":
                                    password = password | 0x40000000;
                                    break;
                                case "R/W":
                                    password = password | 0xC0000000;
                                    break;
                            }
                            _lastActionString = "autoexec PROTECTION";
                            if (remove)
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- remove DATA-L started", AppComponents.MessageColorText);
                            }
                            else
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "-set DATA-L started", AppComponents.MessageColorText);
                            }
                            AppComponents.RenrizaInterface.Protection(password);
                            if (AppComponents.RenrizaInterface.Success)
                            {
                                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- success", AppComponents.MessageColorInfo);
                            }
                            else
                            {
                                if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                                {
                                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode), AppComponents.MessageColorError);
                                }
                                else
                                {
                                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2), AppComponents.MessageColorError);
                                }
                            }
                        }
                    }
                    // cfProtection is still executing, so AutoExecRun reads Success from the last
                    // request made above. If no area box was ticked, Success is what the previous
                    // step left.
                    AutoExecRun();
                }
                else
                {
                    cfProtection.Flag = CommandField.Status.executing;
                    cfProtection.Refresh();
                    _lastActionString = "autoexec PROTECTION";
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += delegate (object s, DoWorkEventArgs args)
                    {
                        // _password was set through AskPassword when the protection box was
                        // ticked; the cast sends only its low 8 bits.
                        AppComponents.RenrizaInterface.Protection((byte)_password);
                    };
                    worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                    {
                        AutoExecRun();
                    };
                    worker.RunWorkerAsync();
                }
            }
            else
            {
                AutoExecRun();
            }
        }

        /// <summary>
        /// Closes out protection, then starts the application when Run is ticked. Every path ends
        /// in AutoExecFinished.
        /// </summary>
        private void AutoExecRun()
        {
            if (cfProtection.Flag == CommandField.Status.executing)
            {
                cfProtection.Flag = CommandField.Status.enabled;
                cfProtection.Refresh();
                if (AppComponents.RenrizaInterface.Success)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- finished", AppComponents.MessageColorText);
                }
                else
                {
                    AutoExecFinished();
                    return;
                }
            }
            if (cfRun.Flag == CommandField.Status.enabled)
            {
                cfRun.Flag = CommandField.Status.executing;
                cfRun.Refresh();
                _lastActionString = "autoexec RUN";
                // Starting the application ends the RENRIZA session, so AutoExecFinished disconnects
                // afterwards.
                _disconnectRENRIZA = true;
                AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- started", AppComponents.MessageColorText);
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate (object s, DoWorkEventArgs args)
                {
                    // The flag passed is whether the loaded file's lowest address lies at or above
                    // NvmStart, as in the manual Run.
                    AppComponents.RenrizaInterface.Run(AppComponents.CommonDataViewModel.HexFile.LowestAddress >= AppComponents.RenrizaConfiguration.NvmStart);
                };
                worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                {
                    AutoExecFinished();
                };
                worker.RunWorkerAsync();
            }
            else
            {
                AutoExecFinished();
            }
        }

        /// <summary>
        /// _autoExecCount counts the ticked auto boxes; with none ticked, or without a connection,
        /// nothing runs. Controls that could start another command or change the connection are
        /// disabled until AutoExecFinished re-enables them.
        /// </summary>
        private void AutoExec(object sender, RoutedEventArgs e)
        {
            if (_autoExecCount == 0)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("user AUTOEXEC", "- no action selected",
                                                        AppComponents.MessageColorError);
                return;
            }
            if (!AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("user AUTOEXEC", "- not connected",
                                                        AppComponents.MessageColorError);
                return;
            }
            // CommonDataViewModel.IsExecuting covers the whole chain. The auto steps themselves do
            // not set RenrizaInterface.IsExecuting.
            AppComponents.CommonDataViewModel.IsExecuting = true;
            AppComponents.CommonDataViewModel.AddApplicationMessage("user AUTOEXEC", "- started", AppComponents.MessageColorText);
            groupBoxDownload.IsEnabled = false;
            groupBoxErase.IsEnabled = false;
            groupBoxProtection.IsEnabled = false;
            groupBoxReadOut.IsEnabled = false;
            groupBoxRun.IsEnabled = false;
            buttonConnect.IsEnabled = false;
            groupBoxConnection.IsEnabled = false;
            // Start time for the duration written to the trace at the end of the chain.
            _autoExecStart = DateTime.Now;
            AutoExecErase();
        }

        /// <summary>
        /// Runs once at the end of every auto execution: after Run, after a failed step, or when no
        /// later step is enabled. It re-enables the groups disabled in AutoExec and disconnects if
        /// the Run step set _disconnectRENRIZA.
        /// </summary>
        private void AutoExecFinished()
        {
            // Run is the only step whose outcome is logged here, because it ends the chain. Each
            // earlier step was closed out by the link after it.
            if (cfRun.Flag == CommandField.Status.executing)
            {
                cfRun.Flag = CommandField.Status.enabled;
                cfRun.Refresh();
                if (AppComponents.RenrizaInterface.Success)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- finished", AppComponents.MessageColorText);
                }
                else
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage(_lastActionString, "- fail, " + (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1 ?
                            BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode) : BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2)),
                            AppComponents.MessageColorText);
                }
            }
            // Writes the duration in seconds with three decimals; for example, 12345 ms is traced
            // as 12.345s, with the separator taken from the current culture.
            Trace.WriteLine("AUTOEXEC: execution time " + (DateTime.Now.Subtract(_autoExecStart).TotalMilliseconds / 1000).ToString("N3") + "s");
            groupBoxConnection.IsEnabled = true;
            buttonConnect.IsEnabled = true;
            groupBoxDownload.IsEnabled = true;
            groupBoxErase.IsEnabled = true;
            groupBoxProtection.IsEnabled = true;
            groupBoxReadOut.IsEnabled = true;
            groupBoxRun.IsEnabled = true;
            AppComponents.CommonDataViewModel.AddApplicationMessage("user AUTOEXEC", "- finished", AppComponents.MessageColorText);
            ProgressText.Content = "";
            // Resets the progress display for the next command.
            StatusProgress.Value = 0;
            AppComponents.CommonDataViewModel.IsExecuting = false;
            labelPasswordSet.Visibility = Visibility.Hidden;
            labelPassword.Visibility = Visibility.Hidden;
            if (_disconnectRENRIZA)
            {
                AppComponents.RenrizaInterface.Disconnect();
            }
            _disconnectRENRIZA = false;
            AppComponents.CommonDataViewModel.IsExecuting = false;
        }

        /// <summary>
        /// Connects the tool or - if already connected - disconnects the tool.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void Connect(object sender, RoutedEventArgs e)
        {
            // Clears any pending disconnect flag first. The NAD is read from the text box at the
            // moment of the click. When the element list is shown, the pattern of the element
            // whose text matches the selection becomes TestData; otherwise TestData stays null.
            _disconnectRENRIZA = false;
            byte NAD = (byte)Utils.ConvertDec(tbNAD.Text);
            DebugField = comboTest.SelectedIndex;
            AppComponents.RenrizaInterface.IsExecuting = false;
            // The view model's IsConnected, kept up to date by SetConnectionStatus, decides
            // between connecting and disconnecting.
            if (AppComponents.CommonDataViewModel.IsConnected)
            {
                AppComponents.RenrizaInterface.Disconnect();
                SetConnectionStatus();
            }
            else
            {
                AppComponents.RenrizaInterface.TestData = null;
                if (this.ElementList.Visibility == Visibility.Visible)
                {
                    foreach (AppComponents.Element element in AppComponents.Elements)
                    {
                        if (ElementList.Text == element.Text)
                        {
                            AppComponents.RenrizaInterface.TestData = element.Pattern;
                            break;
                        }
                    }
                }
                // In debug mode the connect runs on a worker with IsExecuting set, and
                // ConnectFinished reports the result. Otherwise it runs on the UI thread, and its
                // boolean result decides whether the fail message is logged.
                if (AppComponents.CommonDataViewModel.DebugMode)
                {
                    AppComponents.RenrizaInterface.IsExecuting = true;
                    AppComponents.CommonDataViewModel.AddApplicationMessage("user Connect", "- started", AppComponents.MessageColorText);
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += delegate (object s, DoWorkEventArgs args)
                    {
                        AppComponents.RenrizaInterface.Connect(NAD, (byte)AppComponents.RenrizaConfiguration.VsFunction);
                    };
                    worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
                    {
                        ConnectFinished();
                    };
                    worker.RunWorkerAsync();
                }
                else
                {
                    if (!AppComponents.RenrizaInterface.Connect(NAD, (byte)AppComponents.RenrizaConfiguration.VsFunction))
                    {
                        AppComponents.CommonDataViewModel.AddApplicationMessage("user CONNECT", "- fail",
                                                                AppComponents.MessageColorError);
                    }
                    SetConnectionStatus();
                }
            }
        }
        /// <summary>
        /// Judges the background connect by IsConnected afterwards, because the worker drops
        /// Connect's return value.
        /// </summary>
        private void ConnectFinished()
        {
            AppComponents.RenrizaInterface.IsExecuting = false;
            if (!AppComponents.RenrizaInterface.IsConnected)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("user CONNECT", "- fail",
                                                        AppComponents.MessageColorError);
            }
            SetConnectionStatus();
        }
        /// <summary>
        /// Restores the stored window size and position from the user settings.
        /// </summary>
        public void LoadSettings()
        {
            // The values come from the application's user settings, which SaveSettings writes when
            // the window closes.
            this.Height = GaldaTro.Properties.Settings.Default.WindowHeight;
            this.Width = GaldaTro.Properties.Settings.Default.WindowWidth;
            this.Left = GaldaTro.Properties.Settings.Default.WindowLeft;
            this.Top = GaldaTro.Properties.Settings.Default.WindowTop;
        }

        private void SaveSettings()
        {
            if (AppComponents.CommonDataViewModel.ExpertMode)
            {   // only store expert mode window position
                GaldaTro.Properties.Settings.Default.WindowLeft = this.Left;
                GaldaTro.Properties.Settings.Default.WindowTop = this.Top;
            }
            // The size is saved in both modes, and Save writes all user settings at once.
            GaldaTro.Properties.Settings.Default.WindowHeight = this.Height;
            GaldaTro.Properties.Settings.Default.WindowWidth = this.Width;
            GaldaTro.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Keeps groupAutoExec enabled only while at least one auto box is ticked: the step from 0
        /// to 1 enables it, and DecAutoExec's step from 1 to 0 disables it. Each tick increments
        /// once and each untick decrements once, so the count follows the ticked boxes as long as
        /// both handlers run.
        /// </summary>
        private void IncAutoExec()
        {
            _autoExecCount++;
            if (_autoExecCount == 1)
            {
                groupAutoExec.IsEnabled = true;
            }
        }

        private void DecAutoExec()
        {
            _autoExecCount--;
            if (_autoExecCount == 0)
            {
                groupAutoExec.IsEnabled = false;
            }
        }

        private void CheckedVerify(object sender, RoutedEventArgs e)
        {
            CheckVerify((sender as CheckBox).IsChecked.Value);
        }

        private void CheckedDownload(object sender, RoutedEventArgs e)
        {
            CheckDownload((sender as CheckBox).IsChecked.Value);
        }

        private void CheckedErase(object sender, RoutedEventArgs e)
        {
            CheckErase((sender as CheckBox).IsChecked.Value);
        }

        private void CheckedProtection(object sender, RoutedEventArgs e)
        {
            CheckProtection((sender as CheckBox).IsChecked.Value);
        }

        private void CheckedRun(object sender, RoutedEventArgs e)
        {
            CheckRun((sender as CheckBox).IsChecked.Value);
        }
        /// <summary>
        /// Ticking Run counts toward the auto-exec total first. cfRun is marked enabled and logged
        /// only when the current erase range validates.
        /// </summary>
        private void CheckRun(bool check)
        {
            if (check)
            {
                IncAutoExec();
                if (!CheckEraseParameter())
                {
                    return;
                }
                cfRun.Flag = CommandField.Status.enabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user RUN", "- auto execution enabled", Colors.ForestGreen);
            }
            else
            {
                cfRun.Flag = CommandField.Status.disabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user RUN", "- auto execution disabled", AppComponents.MessageColorError);
                DecAutoExec();
            }
        }
        /// <summary>
        /// The erase range is stored and validated when the box is ticked. An invalid range logs
        /// and unticks the box, and the untick path then disables cfErase and decrements the count
        /// again.
        /// </summary>
        private void CheckErase(bool check)
        {
            if (check)
            {
                IncAutoExec();
                if (!CheckEraseParameter())
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage("user ERASE", "- invalid parameter set", AppComponents.MessageColorError);
                    checkBoxErase.IsChecked = false;
                    return;
                }
                cfErase.Flag = CommandField.Status.enabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user ERASE", "- auto execution enabled", Colors.ForestGreen);
            }
            else
            {
                cfErase.Flag = CommandField.Status.disabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user ERASE", "- auto execution disabled", AppComponents.MessageColorError);
                DecAutoExec();
            }
        }
        /// <summary>
        /// Needs a loaded hex file at tick time; otherwise the box is unticked again.
        /// </summary>
        private void CheckDownload(bool check)
        {
            if (check)
            {
                IncAutoExec();
                if (AppComponents.CommonDataViewModel.HexFile.IsLoaded)
                {
                    cfDownload.Flag = CommandField.Status.enabled;
                    AppComponents.CommonDataViewModel.AddApplicationMessage("user DOWNLOAD", "- auto execution enabled", Colors.ForestGreen);
                }
                else
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage("user DOWNLOAD", "- no hex file loaded", AppComponents.MessageColorError);
                    checkBoxDownload.IsChecked = false;
                }
            }
            else
            {
                cfDownload.Flag = CommandField.Status.disabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user DOWNLOAD", "- auto execution disabled", AppComponents.MessageColorError);
                DecAutoExec();
            }
        }

        /// <summary>
        /// Verify has no precondition at tick time. AutoExecVerify runs it whenever cfVerify is
        /// enabled.
        /// </summary>
        private void CheckVerify(bool check)
        {
            if (check)
            {
                cfVerify.Flag = CommandField.Status.enabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user VERIFY", "- auto execution enabled", Colors.ForestGreen);
                IncAutoExec();
            }
            else
            {
                cfVerify.Flag = CommandField.Status.disabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user VERIFY", "- auto execution disabled", AppComponents.MessageColorError);
                DecAutoExec();
            }
        }
        /// <summary>
        /// Sets the erase mode to full/used/range depending on button state.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void RadioErase(object sender, RoutedEventArgs e)
        {
            EraseMode mode = EraseMode.full;
            switch ((sender as RadioButton).Name)
            {
                case "radioFull":
                    mode = EraseMode.full;
                    // Full and used both start with the whole NVM as the range. For used,
                    // SetEraseParameter later narrows it to the hex file's extent.
                    AppComponents.RenrizaConfiguration.EraseStart = AppComponents.RenrizaConfiguration.NvmStart;
                    AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1;
                    break;
                case "radioUsed":
                    mode = EraseMode.used;
                    AppComponents.RenrizaConfiguration.EraseStart = AppComponents.RenrizaConfiguration.NvmStart;
                    AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1;
                    // Choosing used or range unticks the auto-exec protection box.
                    checkBoxProtection.IsChecked = false;
                    break;
                case "radioRange":
                    mode = EraseMode.range;
                    checkBoxProtection.IsChecked = false;
                    CheckEraseParameter();
                    break;
            }
            // The mode is stored after the switch, and the text boxes below are enabled only for
            // range mode.
            AppComponents.RenrizaConfiguration.EraseMode = mode;
            tbEraseStart.IsEnabled = mode == EraseMode.range;
            tbEraseEnd.IsEnabled = mode == EraseMode.range;
        }
        /// <summary>
        /// Second-generation targets need no password dialog at tick time, because
        /// AutoExecProtection reads each area's password box when it runs.
        /// </summary>
        private void CheckProtection2(bool check)
        {
            if (check)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("user PROTECTION", "- auto execution enabled", Colors.ForestGreen);
                cfProtection.Flag = CommandField.Status.enabled;
                IncAutoExec();
            }
            else
            {
                cfProtection.Flag = CommandField.Status.disabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user PROTECTION", "- auto execution disabled", AppComponents.MessageColorError);
                DecAutoExec();
            }
        }

        /// <summary>
        /// First-generation targets ask for the 8-bit password at tick time and keep it in
        /// _password for AutoExecProtection.
        /// </summary>
        private void CheckProtection(bool check)
        {
            if (AppComponents.RenrizaConfiguration.TargetName.Contains("984") ||
                AppComponents.RenrizaConfiguration.TargetName.Contains("985"))
            {   // 2nd generation
                CheckProtection2(check);
                return;
            }
            labelPasswordSet.Visibility = Visibility.Hidden;
            labelPassword.Visibility = Visibility.Hidden;
            if (check)
            {
                cfProtection.Flag = CommandField.Status.enabled;
                // As in CheckErase: a cancelled dialog unticks the box, and the Unchecked handler
                // balances this increment.
                IncAutoExec();
                if (!AskPassword())
                {
                    checkBoxProtection.IsChecked = false;
                    return;
                }
                AppComponents.CommonDataViewModel.AddApplicationMessage("user PROTECTION", "- auto execution enabled 0x" + _password.ToString("X2"), Colors.ForestGreen);
            }
            else
            {
                cfProtection.Flag = CommandField.Status.disabled;
                AppComponents.CommonDataViewModel.AddApplicationMessage("user PROTECTION", "- auto execution disabled", AppComponents.MessageColorError);
                DecAutoExec();
            }
        }

        /// <summary>
        /// A valid range satisfies NvmStart &lt;= EraseStart &lt; EraseEnd &lt; NvmStart + NvmSize,
        /// so a range of one byte is rejected. Example: NvmStart 0x8000 and NvmSize 0x8000 accept
        /// 0x8000..0xFFFF but not an end of 0x10000. Used mode fails when the hex file reaches
        /// below NvmStart.
        /// </summary>
        private bool CheckEraseParameter()
        {
            SetEraseParameter();
            if (AppComponents.RenrizaConfiguration.EraseStart < AppComponents.RenrizaConfiguration.NvmStart ||
                AppComponents.RenrizaConfiguration.EraseEnd <= AppComponents.RenrizaConfiguration.EraseStart ||
                AppComponents.RenrizaConfiguration.EraseEnd >= (AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The suggested log name is ePower_ followed by the current year, month, day, hour and
        /// minute, zero-padded to 4, 2, 2, 2 and 2 digits.
        /// </summary>
        private void SaveList(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                CheckFileExists = false,
                CheckPathExists = true,
                InitialDirectory = AppComponents.CommonDataViewModel.WorkingDirectory,
                Title = "Save Log File",
                FileName = string.Format("ePower_{0:D4}{1:D2}{2:D2}_{3:D2}{4:D2}",
                                          DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute),
                DefaultExt = ".txt",
                Filter = "Text (.txt)|*.txt"
            };
            if (dlg.ShowDialog() == true)
            {
                AppComponents.CommonDataViewModel.SaveLogFile(dlg.FileName);
                AppComponents.CommonDataViewModel.AddApplicationMessage("user LOG SAVE", dlg.FileName, AppComponents.MessageColorText);
            }
        }
        /// <summary>
        /// Handling switching between normal and expert mode.
        /// The window position is remembered at mode switching and restored appropriately.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible is handled. The position is copied from the basic window, so
            // the switch keeps the same place on screen, and then all target fields are rebuilt.
            if (Visibility == Visibility.Visible)
            {
                // mode has been switched to expert mode
                menuExpert.IsChecked = true;
                this.Left = AppComponents.Basic_MainWindow.Left;
                this.Top = AppComponents.Basic_MainWindow.Top;
                _RefreshFields();
            }
        }
        /// <summary>
        /// Final actions before tool closing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Disposing the timer first stops new callbacks from dispatching to a window that is
            // closing.
            _connTimer.Dispose();
            SaveSettings();
            // close expert mode always if closing last window
            if (AppComponents.CommonDataViewModel.ExpertMode)
            {
                AppComponents.Basic_MainWindow.Close();
            }
        }
        /// <summary>
        /// The element list is shown only when AppComponents provides elements, with the first one
        /// selected, and Connect reads its text to pick TestData.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            ShowProtocol();
            labelPassword.Visibility = Visibility.Collapsed;
            if (AppComponents.Elements.Count > 0)
            {
                ElementList.Visibility = Visibility.Visible;
                foreach (AppComponents.Element element in AppComponents.Elements)
                {
                    ElementList.Items.Add(element.Text);
                }
                ElementList.SelectedIndex = 0;
            }
            if (AppComponents.Basic_MainWindow.IsTestMode)
            {
                // In test mode the title is changed by string replacement; a title without the
                // searched text stays as it is.
                Title = Title.Replace("BootStrapLoader", "Test Tool");
            }
        }

        private void NextCommand(object sender, RoutedEventArgs e) => AppComponents.CommonDataViewModel.StartNextCommand = true;
        /// <summary>
        /// DebugMode decides in Connect whether connecting runs on a worker.
        /// </summary>
        private void DebugChecked(object sender, RoutedEventArgs e) => AppComponents.CommonDataViewModel.DebugMode = (sender as CheckBox).IsChecked.Value;
        /// <summary>
        /// Keeps the view model's NAD equal to the contents of tbNAD as they change, converted by
        /// Utils.ConvertDec and cast to byte.
        /// </summary>
        private void UpdateField(object sender, TextChangedEventArgs e)
        {
            if (sender.Equals(tbNAD))
            {
                AppComponents.CommonDataViewModel.NAD = (byte)Utils.ConvertDec(tbNAD.Text);
            }
        }

        private void AutoScrollList(object sender, DependencyPropertyChangedEventArgs e)
        {
            ScrollToEndHandler();
        }
        /// <summary>
        /// Dispatcher.Invoke lets MessageCollectionChanged be raised from any thread.
        /// </summary>
        private void ScrollToEndHandler()
        {
            Dispatcher.Invoke(() =>
            {
                ScrollToEnd();
            }
            );
        }
        /// <summary>
        /// Scrolls only once the list holds 10 or more items, bringing the newest one into view.
        /// </summary>
        private void ScrollToEnd()
        {
            if (listBoxLog.Items.Count >= 10)
            {
                listBoxLog.ScrollIntoView(listBoxLog.Items[listBoxLog.Items.Count - 1]);
            }
        }

        private void AutoScrollList(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ScrollToEndHandler();
        }

        /// <summary>
        /// Preloads the dialog with _password, which is -1 before the first entry. An explicit
        /// false result logs "- aborted", unticks the auto-exec protection box and returns false.
        /// Otherwise the entered password is stored and shown as hex with at least two digits; for
        /// example, 165 shows as 0xA5.
        /// </summary>
        private bool AskPassword()
        {
            PasswordDialog dlg = new PasswordDialog
            {
                Password = _password
            };
            bool? returnValue = dlg.ShowDialog();
            if (returnValue.HasValue && returnValue.Value == false)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("user PROTECTION", "- aborted",
                                                        AppComponents.MessageColorError);
                checkBoxProtection.IsChecked = false;
                return false;
            }
            _password = dlg.Password;
            labelPassword.Content = "0x" + _password.ToString("X2");
            labelPasswordSet.Visibility = Visibility.Visible;
            labelPassword.Visibility = Visibility.Visible;
            return true;
        }
        /// <summary>
        /// Rebuilds the target fields on the UI thread, blocking the raising thread until done.
        /// </summary>
        private void ConfigurationChangedCallback()
        {
            Dispatcher.Invoke(_RefreshFields);
        }

        /// <summary>
        /// Number of ticked auto boxes, kept by IncAutoExec and DecAutoExec. AutoExec refuses to
        /// start while it is 0.
        /// </summary>
        private int _autoExecCount;
        /// <summary>
        /// First-generation protection password from AskPassword, -1 until one is entered. Only its
        /// low byte is sent.
        /// </summary>
        private int _password;
        /// <summary>
        /// Polling timer created in the constructor and disposed in WindowClosing.
        /// </summary>
        private Timer _connTimer = null;
        /// <summary>
        /// Callback delegate handed to the timer, assigned once in the constructor.
        /// </summary>
        private readonly TimerCallback _tcb;
        /// <summary>
        /// Current WriteNacNad step, 0 when no V1 NAC/NAD sequence is running.
        /// </summary>
        private int _expertActionStep = 0;
        /// <summary>
        /// Image of the last 128-byte NVM page used by WriteNacNad, either read back from the
        /// target or filled with 0xFF.
        /// </summary>
        private byte[] _processData;
        /// <summary>
        /// Set by the manual Run, the auto Run and protection removal. CommandFinished or
        /// AutoExecFinished disconnects when it is set and then clears it, and Connect also clears
        /// it.
        /// </summary>
        private bool _disconnectRENRIZA;
        private DateTime _autoExecStart;
        /// <summary>
        /// Earliest time of the next readiness poll. It starts at construction time, so the first
        /// timer tick polls straight away.
        /// </summary>
        private DateTime nextCheck = DateTime.Now;


    }
}
