/*
 * Reads one of eight TP100 pages into a hex file or programs a page from a hex file, depending on
 * the mode passed to the constructor. The constructor places the window, fills the page list and
 * sets the captions for the mode. ActionExecute checks the connection, then ReadPage or WritePage
 * validates its input and starts a BackgroundWorker that calls the Renriza interface. When the
 * worker completes, ActionFinished shows the error or, for a read, saves the returned bytes to the
 * file named in the text box. The execute button stays disabled until SelectFile succeeds, and the
 * _active flag allows only one transfer at a time.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GaldaTro.FrameGenerator;

namespace GaldaTro.Windows;
/// <summary>
/// Interaction logic for Tp100Window.xaml
/// </summary>
public partial class Tp100Window : Window
{
    public enum Tp100Mode
    {
        Write,
        Read
    }

    /// <summary>
    /// Fixed at construction; it decides the dialog type in SelectFile and whether ActionExecute
    /// calls WritePage or ReadPage.
    /// </summary>
    private readonly Tp100Mode _mode;
    private string _hexFileName = "";
    /// <summary>
    /// Set in ActionExecute and cleared only when the start fails or in ActionFinished, so it spans
    /// the whole background transfer.
    /// </summary>
    private bool _active = false;
    /// <summary>
    /// Set by ReadPage or WritePage and read in ActionFinished to decide whether a hex file must be
    /// written after success.
    /// </summary>
    private bool _isRead;
    /// <summary>
    /// Filled on the worker thread through the out parameter of ReadTp100Page and consumed on the
    /// UI thread in ActionFinished.
    /// </summary>
    private byte[]? _readData;


    public Tp100Window(Tp100Mode mode)
    {
        InitializeComponent();

        // Offsets the new window from the active window by 80/60, otherwise from whichever main
        // window matches the expert setting by 60/40.
        if (AppComponents.ActiveWindow != null)
        {
            Left = AppComponents.ActiveWindow.Left + 80.0;
            Top = AppComponents.ActiveWindow.Top + 60.0;
        }
        else if (AppComponents.CommonDataViewModel.ExpertMode)
        {
            Left = AppComponents.Expert_MainWindow.Left + 60.0;
            Top = AppComponents.Expert_MainWindow.Top + 40.0;
        }
        else
        {
            Left = AppComponents.Basic_MainWindow.Left + 60.0;
            Top = AppComponents.Basic_MainWindow.Top + 40.0;
        }

        _mode = mode;
        // Index 0 holds "Page 1", so the page number sent to the device is always SelectedIndex +
        // 1.
        for (int i = 1; i <= 8; i++)
        {
            comboboxPage.Items.Add("Page " + i);
        }

        labelError.Visibility = Visibility.Hidden;
        progressbarExecution.Value = 0.0;
        textboxFile.Text = "page1.hex";
        if (mode == Tp100Mode.Read)
        {
            Title = "Read TP100 Pages";
            labelProcessing.Content = "Reading Page";
            buttonExecute.Content = "Read selected\r\nTP100 page";
            buttonExecute.ToolTip = "Press to read selected page";
            textboxFile.ToolTip = "Page content will be written into this file";
            labelPage.Content = "Page to read";
        }
        else
        {
            Title = "Program TP100 Pages";
            labelProcessing.Content = "Programming Page";
            buttonExecute.Content = "Program selected\r\nTP100 page";
            buttonExecute.ToolTip = "Press to program selected page";
            textboxFile.ToolTip = "File content will be written into the selected page";
            labelPage.Content = "Page to program";
        }
        // Execution stays blocked until SelectFile returns a file.
        buttonExecute.IsEnabled = false;
        // Page 1 matches the default file name "page1.hex" set above.
        comboboxPage.SelectedIndex = 0;
    }


    private void ActionClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Runs from RunWorkerCompleted for both modes and always releases the guard and both buttons
    /// at the end, whatever the outcome.
    /// </summary>
    private void ActionFinished()
    {
        Focus();
        if (AppComponents.RenrizaInterface.Success)
        {
            progressbarExecution.Value = 100.0;

            if (_isRead)
            {
                HexFile hf = new()
                {
                    Name = textboxFile.Text,
                    Alignment = 0,
                    Type = HexFile.ContentType.RamContent,
                };
                // The file spans addresses 0 to length-1 of the bytes read; the null-forgiving
                // operator relies on ReadTp100Page filling _readData when Success is true.
                hf.CreateFile(0x0000, (uint)_readData!.Length);
                hf.PlaceHolder = 0;
                // Because of short-circuit evaluation, Save is attempted only after SetData
                // succeeds.
                if (!hf.SetData(0x0000, _readData) || !hf.Save(0x0000, _readData))
                {
                    _ = MessageBox.Show(
                        "Cannot create the hex file!\n" + hf.LastErrorText,
                        "File error", MessageBoxButton.OK, MessageBoxImage.Error
                    );
                }
            }
        }
        else
        {
            // V1 runs 100TP through RenrizaUart and reports its error through LastErrorCode, V2
            // through LastErrorCode2.
            if (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V1)
            {
                labelError.Content = "ERROR: " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode);
            }
            else
            {
                labelError.Content = "ERROR: " + BasicFrame.GetAnswer(AppComponents.RenrizaInterface.LastErrorCode2);
            }
            labelError.Visibility = Visibility.Visible;
        }
        _active = false;
        buttonExecute.IsEnabled = true;
        buttonClose.IsEnabled = true;
    }

    private void ActionExecute(object sender, RoutedEventArgs e)
    {
        // Guards against a second start while a command is still being set up or transferred.
        if (_active)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        _active =true;

        labelError.Visibility = Visibility.Hidden;
        progressbarExecution.Value = 10.0;

        // The buttons have not been disabled yet, so only the guard needs resetting on this early
        // exit.
        if (!AppComponents.RenrizaInterface.IsConnected)
        {
            _ = MessageBox.Show(
                "The " + GaldaTro.Properties.Settings.Default.ProdName +
                " is disconnected!\nCommand execution is not possible.",
                "Disconnected", MessageBoxButton.OK, MessageBoxImage.Warning
            );
            _active = false;
            return;
        }
        progressbarExecution.Value = 30.0;
        buttonExecute.IsEnabled = false;
        buttonClose.IsEnabled = false;

        bool started;
        try
        {
            if (_mode == Tp100Mode.Write)
            {
                // Both methods return true as soon as the background transfer starts; the result
                // is handled in ActionFinished, which then frees the guard and the buttons.
                started = WritePage();
            }
            else
            {
                started = ReadPage();
            }
        }
        catch (Exception)
        {
            throw;
        }
        // A validation failure means no worker was started and ActionFinished will not run, so the
        // guard and buttons are restored here.
        if (!started)
        {
            _active = false;
            buttonExecute.IsEnabled = true;
            buttonClose.IsEnabled = true;
        }
    }

    private bool ReadPage()
    {
        // With no selection, SelectedIndex is -1 and the page becomes 0, which is caught below;
        // index 2 gives page 3.
        byte page = (byte)(comboboxPage.SelectedIndex + 1);
        if (page == 0)
        {
            _ = MessageBox.Show(
                "No page selected!",
                "Select page", MessageBoxButton.OK, MessageBoxImage.Warning
            );
            return false;
        }
        _isRead = true;
        // Cleared so that a failed read cannot leave bytes from an earlier read in place.
        _readData = null;
        progressbarExecution.Value = 50.0;

        BackgroundWorker worker = new();
        worker.DoWork += (s, _) =>
            {
                // Runs on the worker thread and assigns the field directly through the out
                // parameter.
                AppComponents.RenrizaInterface.ReadTp100Page(page, out _readData);
            };
        worker.RunWorkerCompleted += (s, _) =>
            {
                ActionFinished();
            };
        worker.RunWorkerAsync();
        return true;
    }

    private bool WritePage()
    {
        byte page = (byte)(comboboxPage.SelectedIndex + 1);
        _isRead = false;
        HexFile hf = new()
        {
            Name = textboxFile.Text,
            PlaceHolder = 0xff,
            Alignment = 0,
            Type = HexFile.ContentType.RamContent,
        };
        // Load must succeed before any address checks, since LowestAddress and HighestAddress come
        // from the loaded content.
        if (!hf.Load())
        {
            _ = MessageBox.Show(
                "The selected file does not exist\nor not a valid hex file!",
                "File error", MessageBoxButton.OK, MessageBoxImage.Error
            );
            return false;
        }
        progressbarExecution.Value = 50.0;
        // One page holds 0x80 = 128 bytes, addressed 0x00 to 0x7F.
        uint pageSize = 0x80;
        // The data must begin at address 0; any offset is rejected instead of shifted.
        if (hf.LowestAddress > 0)
        {
            _ = MessageBox.Show(
                $"Invalid start address (0x{hf.LowestAddress:X2})!",
                "Address range error", MessageBoxButton.OK, MessageBoxImage.Error
            );
            return false;
        }
        // Any byte at 0x80 or above would fall outside the page, so the file is rejected.
        if (hf.HighestAddress >= pageSize)
        {
            _ = MessageBox.Show(
                $"The max. address is outside of the page (0x{hf.HighestAddress:X3})!",
                "Address range error", MessageBoxButton.OK, MessageBoxImage.Error
            );
            return false;
        }
        // After the check above the highest address is always below pageSize, so size is
        // HighestAddress + 1; for example, a highest address of 0x3F gives 64 bytes.
        uint size = (hf.HighestAddress < pageSize ? hf.HighestAddress : pageSize) + 1;
        byte[]? data = hf.GetData(0, size);

        progressbarExecution.Value = 70.0;

        BackgroundWorker worker = new();
        worker.DoWork += (s, _) =>
        {
            // The lambda captures page and data, so later UI changes do not affect the bytes being
            // written.
            AppComponents.RenrizaInterface.WriteTp100Page(page, data!);
        };
        worker.RunWorkerCompleted += (s, _) =>
        {
            ActionFinished();
        };
        worker.RunWorkerAsync();
        return true;
    }

    /// <summary>
    /// Resets the execute button and progress first, so cancelling the dialog leaves execution
    /// disabled.
    /// </summary>
    private void SelectFile(object sender, RoutedEventArgs e)
    {
        labelError.Visibility = Visibility.Hidden;
        _hexFileName = textboxFile.Text;
        buttonExecute.IsEnabled = false;
        progressbarExecution.Value = 0.0;

        FileDialog fd;
        // Writing needs an existing source file, while reading creates or overwrites the target,
        // so the check for an existing file is made only in write mode.
        if (_mode == Tp100Mode.Write)
        {
            fd = new OpenFileDialog
            {
                Title = "Load Hex File",
                CheckPathExists = true,
                CheckFileExists = true,
            };
        }
        else
        {
            fd = new SaveFileDialog
            {
                Title = "Save Hex File",
                CheckPathExists = true,
                CheckFileExists = false,
            };
        }
        fd.InitialDirectory = AppComponents.CommonDataViewModel.WorkingDirectory;
        fd.FileName = textboxFile.Text;
        fd.DefaultExt = ".hex";
        fd.Filter = "Hex file (.hex)|*.hex|All Files|*.*";

        bool? result = fd.ShowDialog();
        // The shared view-model hex file name is cleared whether or not a file was chosen.
        AppComponents.CommonDataViewModel.HexFile.Name = "";
        // ShowDialog returns false or null on cancel; only an explicit true accepts the name and
        // enables execution.
        if (result == true)
        {
            _hexFileName = fd.FileName;
            textboxFile.Text = _hexFileName;
            buttonExecute.IsEnabled = true;
        }
    }

    private void SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        labelError.Visibility = Visibility.Hidden;
        progressbarExecution.Value = 0.0;
        if (comboboxPage.SelectedIndex != -1)
        {
            // The directory part up to the last backslash is kept and only the file name is
            // replaced; for example, "C:\work\foo.hex" with index 3 becomes "C:\work\page4.hex".
            int ix = textboxFile.Text.LastIndexOf('\\');
            if (ix < 0)
            {
                // Without a backslash the whole text is replaced, so a bare name becomes
                // "pageN.hex".
                textboxFile.Text = "page" + (comboboxPage.SelectedIndex + 1) + ".hex";
                return;
            }
            textboxFile.Text = textboxFile.Text.Substring(0, ix + 1) + "page" + (comboboxPage.SelectedIndex + 1) + ".hex";
        }
    }


}
