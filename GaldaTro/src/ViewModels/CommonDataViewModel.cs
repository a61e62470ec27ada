using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GaldaTro.Settings;
using GaldaTro.Utilities;
using Microsoft.Win32;

namespace GaldaTro.ViewModels
{
    /// <summary>
    /// State shared by the windows and the loader: message log, hex file, mode and debug stepping.
    /// Works without a WPF Application too (console use).
    /// </summary>
    public class CommonDataViewModel
    {
        private volatile bool _debugMode;
        private volatile bool _startNextCommand;
        private bool _expertMode;
        private bool _refreshWindows;

        public ObservableCollection<LogMessage> Messages { get; } = new ObservableCollection<LogMessage>();
        public ICommand ClearLogCommand { get; }

        public HexFile HexFile { get; } = new HexFile();
        public string WorkingDirectory { get; set; } = Directory.GetCurrentDirectory();
        public bool IsConnected { get; set; }
        public bool IsExecuting { get; set; }
        public byte NAD { get; set; } = 0x7F;
        public RenrizaConfiguration.OutputVoltageType VoltageType { get; set; } = RenrizaConfiguration.OutputVoltageType.V50;

        public bool DebugMode { get => _debugMode; set => _debugMode = value; }
        public bool StartNextCommand { get => _startNextCommand; set => _startNextCommand = value; }

        public CommonDataViewModel()
        {
            ClearLogCommand = new RelayCommand(() =>
            {
                Messages.Clear();
                AppComponents.MessageCollectionChanged?.Invoke();
            });
        }

        /// <summary>
        /// Expert or basic window; switches the windows while RefreshWindows is set.
        /// </summary>
        public bool ExpertMode
        {
            get => _expertMode;
            set
            {
                bool changed = value != _expertMode;
                _expertMode = value;
                if (changed && _refreshWindows)
                    SwitchWindows();
            }
        }

        /// <summary>
        /// False while the configuration is filled in; setting it true shows the window of the mode.
        /// </summary>
        public bool RefreshWindows
        {
            get => _refreshWindows;
            set
            {
                _refreshWindows = value;
                if (value)
                    SwitchWindows();
            }
        }

        private void SwitchWindows()
        {
            OnUiThread(() =>
            {
                Window shown = _expertMode ? AppComponents.Expert_MainWindow : AppComponents.Basic_MainWindow;
                Window hidden = _expertMode ? AppComponents.Basic_MainWindow : AppComponents.Expert_MainWindow;
                shown.Show();
                hidden.Hide();
                AppComponents.ActiveWindow = shown;
                AppComponents.RefreshFields?.Invoke();
            });
        }

        public void AddApplicationMessage(string header, string text)
        {
            AddApplicationMessage(header, text, AppComponents.MessageColorText);
        }

        public void AddApplicationMessage(string header, string text, Color color)
        {
            OnUiThread(() =>
            {
                Messages.Add(new LogMessage(header, text, color));
                AppComponents.MessageCollectionChanged?.Invoke();
            });
        }

        /// <summary>
        /// Writes the log as text, one message a line; throws on I/O errors.
        /// </summary>
        public void SaveLogFile(string fileName)
        {
            File.WriteAllLines(fileName, Messages.ToList().Select(m => string.Format("{0,-16}{1}", m.Header, m.Text)));
        }

        /// <summary>
        /// Single-stepping: with DebugMode on, a worker thread waits here until Next is pressed.
        /// </summary>
        public void WaitForNextCommand()
        {
            // The UI thread is never blocked.
            if (!_debugMode || (Application.Current != null && Application.Current.Dispatcher.CheckAccess()))
                return;
            while (_debugMode && !_startNextCommand)
                Thread.Sleep(10);
            _startNextCommand = false;
        }

        /// <summary>
        /// True when the command line holds /NAME=1.
        /// </summary>
        public bool GetParamBool(string name)
        {
            return Application.Current is App && (App.CommandLineArgs["/" + name.ToUpper()] as string) == "1";
        }

        /// <summary>
        /// Asks for a hex file, starting in WorkingDirectory, and loads it.
        /// </summary>
        public void OpenHexFile()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                InitialDirectory = WorkingDirectory,
                DefaultExt = ".hex",
                Filter = "Hex file (.hex)|*.hex"
            };
            if (dlg.ShowDialog() == true)
                LoadHexFile(dlg.FileName);
        }

        /// <summary>
        /// Loads a hex file into HexFile, remembers its folder and announces it.
        /// </summary>
        public void LoadHexFile(string fileName)
        {
            HexFile.Type = HexFile.ContentType.NvmContentWithNacNad;
            HexFile.PlaceHolder = 0xFF;
            HexFile.Name = fileName;
            if (HexFile.Load())
                WorkingDirectory = Path.GetDirectoryName(fileName);
            else
            {
                AddApplicationMessage("load hex file", HexFile.LastErrorText, AppComponents.MessageColorError);
                HexFile.Name = null;
            }
            AppComponents.HexFileLoaded?.Invoke();
        }

        /// <summary>
        /// Runs the action on the UI thread, if there is one. BeginInvoke, not Invoke: the UI
        /// thread may be waiting for the worker that calls this.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                Application.Current.Dispatcher.BeginInvoke(action);
            else
                action();
        }
    }
}
