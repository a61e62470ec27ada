/*
 * Lets the user pick a NAC and a NAD byte, each typed in hex or in decimal depending on its
 * checkbox. A caller sets Nac and Nad before showing the window, and WindowLoaded copies them into
 * both boxes of each pair. SwitchDisplayMode keeps each pair in step when the user flips a
 * checkbox, and ActionOk reads whichever box is in use. After the dialog closes, WriteFlag tells
 * the caller whether the values came from a successful OK.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GaldaTro.Settings;


namespace GaldaTro
{
  /// <summary>
  /// Interaction logic for NacNadWindow.xaml
  /// </summary>
  public partial class NacNadWindow : Window
  {
    /// <summary>
    /// Set only by a successful OK, so a cancelled or closed dialog leaves it false.
    /// </summary>
    private bool _writeFlag = false;
    /// <summary>
    /// Default shown when the caller sets nothing; 0x7F displays as "7F" in hex and 127 in decimal.
    /// </summary>
    private byte _nac = 0x7F;
    private byte _nad = 0x7F;

    public byte Nac
    {
      get
      {
        return _nac;
      }
      set
      {
        this._nac = value;
      }
    }
    public byte Nad
    {
      get
      {
        return _nad;
      }
      set
      {
        this._nad = value;
      }
    }
    public bool WriteFlag
    {
      get
      {
        return _writeFlag;
      }
    }

    /// <summary>
    /// Starts both values in hex mode; the texts written here are redone in WindowLoaded, which
    /// sees any values the caller set after construction.
    /// </summary>
    public NacNadWindow()
    {
      this.InitializeComponent();
      checkBoxNac.IsChecked = false;
      checkBoxNad.IsChecked = false;
      tbNacDec.Visibility = Visibility.Collapsed;
      tbNacHex.Visibility = Visibility.Visible;
      tbNadDec.Visibility = Visibility.Collapsed;
      tbNadHex.Visibility = Visibility.Visible;
      tbNacHex.Text = _nac.ToString("X2");
      tbNadHex.Text = _nad.ToString("X2");
      if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
      {
        GroupboxNacNad.Header = "Change NAC/NAD and Interface Settings";
      }
    }

    private void ActionOk(object sender, RoutedEventArgs e)
    {
      try
      {
        // A checked box means decimal mode, so the decimal text is read.
        if (checkBoxNac.IsChecked == true)
        {
          // The uint result is cut to its low byte in the default unchecked context, so decimal
          // 300 becomes 44 and hex "1FF" becomes 0xFF.
          _nac = (byte)uint.Parse(tbNacDec.Text);
        }
        else
        {
          _nac = (byte)uint.Parse(tbNacHex.Text, System.Globalization.NumberStyles.HexNumber);
        }
        if (checkBoxNad.IsChecked == true)
        {
          _nad = (byte)uint.Parse(tbNadDec.Text);
        }
        else
        {
          _nad = (byte)uint.Parse(tbNadHex.Text, System.Globalization.NumberStyles.HexNumber);
        }
        _writeFlag = true;
        this.DialogResult = true;
        this.Close();
      }
      catch (Exception)
      {
        // Empty, non-numeric or too-large text throws; both fields are zeroed and the window stays
        // open with WriteFlag still false.
        _nac = 0;
        _nad = 0;
        MessageBox.Show("Invalid NAC/NAD value defined!");
      }
    }

    private void ActionCancel(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult on a window shown with ShowDialog closes it.
      this.DialogResult = false;
    }

    private void SwitchDisplayMode(object sender, RoutedEventArgs e)
    {
      CheckBox c = sender as CheckBox;
      if (c == null)
      {
        return;
      }
      TextBox decBox = null, hexBox = null;
      Label label = null;
      // Matched by Name so one handler can serve both checkboxes.
      if (c.Name == checkBoxNac.Name)
      {
        decBox = tbNacDec;
        hexBox = tbNacHex;
        label = labelNac;
      }
      else if (c.Name == checkBoxNad.Name)
      {
        decBox = tbNadDec;
        hexBox = tbNadHex;
        label = labelNad;
      }
      else
      {
        return;
      }
      // Click fires after the toggle, so checked means switching to decimal. Both boxes are
      // rewritten, so hex "a" becomes "0A".
      // A value that does not parse gets the OK button's message, and the box stays in its mode.
      if (c.IsChecked == true)
      {
        if (!uint.TryParse(hexBox.Text, System.Globalization.NumberStyles.HexNumber, null, out uint val))
        {
          c.IsChecked = false;
          MessageBox.Show("Invalid NAC/NAD value defined!");
          return;
        }
        decBox.Text = val.ToString();
        hexBox.Text = val.ToString("X2");
        // switch to dec
        label.Visibility = Visibility.Collapsed;
        hexBox.Visibility = Visibility.Collapsed;
        decBox.Visibility = Visibility.Visible;
      }
      else
      {
        if (!uint.TryParse(decBox.Text, out uint val))
        {
          c.IsChecked = true;
          MessageBox.Show("Invalid NAC/NAD value defined!");
          return;
        }
        decBox.Text = val.ToString();
        hexBox.Text = val.ToString("X2");
        // switch to hex
        label.Visibility = Visibility.Visible;
        hexBox.Visibility = Visibility.Visible;
        decBox.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Runs after the caller's Nac and Nad assignments, so the boxes show those values; decimal
    /// boxes stay hidden to match the unchecked checkboxes.
    /// </summary>
    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      tbNacHex.Text = _nac.ToString("X2");
      tbNadHex.Text = _nad.ToString("X2");
      tbNacDec.Text = _nac.ToString();
      tbNacDec.Visibility = Visibility.Collapsed;
      tbNadDec.Text = _nad.ToString();
      tbNadDec.Visibility = Visibility.Collapsed;
    }
  }
}
