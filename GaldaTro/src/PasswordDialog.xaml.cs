using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GaldaTro.Settings;

namespace GaldaTro
{
  /// <summary>
  /// Interaction logic for Password dialog: allow the user to define the password
  /// </summary>
  public partial class PasswordDialog : Window
  {
    /// <summary>
    /// After Set this holds a value from 1 to 254.
    /// </summary>
    public int Password { get; set; }

    public PasswordDialog()
    {
      this.Password = 0;
      InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
      uint passw = 0;
      if (cbDecimal.IsChecked.Value == true)
      {
        uint.TryParse(tbPasswordDec.Text, out passw);
      }
      else
      {
        uint.TryParse(tbPasswordHex.Text, System.Globalization.NumberStyles.HexNumber, null, out passw);
      }

      // For a uint only 0 fails the lower bound; empty or unreadable text leaves 0 too.
      // Out-of-range input keeps the dialog open.
      if ((passw < 0x01) || (passw > 0xFE))
      {
        tbPasswordDec.Focus();
        MessageBox.Show("The password value is out of range! Please correct it before close the window.", "Value error", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }
      this.Password = (int)passw;
      this.DialogResult = true;
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      Left = Application.Current.MainWindow.Left + 100;
      Top = Application.Current.MainWindow.Top + 60;
      // Values that are negative or above 254 become 254. A value of 0 passes here and is later
      // raised to 1.
      if ((Password < 0) || (Password > 0xFE))
      {
        Password = 0xFE;
      }
      tbPasswordDec.Text = Password.ToString();
      tbPasswordDec.MaxAllowedLength = 3;
      tbPasswordHex.Text = Password.ToString("X2");
      tbPasswordHex.MaxAllowedLength = 2;
      // Checking raises Checked, which runs ChangeNumberBase to clamp the value and show the
      // decimal box.
      cbDecimal.IsChecked = true;
    }

    /// <summary>
    /// Copies the visible box into the other base, clamped to 1..254, so hex "FF" gives 254 and "0"
    /// or an empty box gives 1.
    /// </summary>
    private void ChangeNumberBase(object sender, RoutedEventArgs e)
    {
      if (cbDecimal.IsChecked == true)
      {
        uint.TryParse(tbPasswordHex.Text, System.Globalization.NumberStyles.HexNumber, null, out uint passw);
        if (passw > 0xFE)
        {
          passw = 0xFE;
        }
        else if (passw == 0x00)
        {
          passw = 0x01;
        }
        tbPasswordDec.Text = passw.ToString();
        tbPasswordHex.Text = passw.ToString("X2");
        tbPasswordDec.Visibility = Visibility.Visible;
        tbPasswordHex.Visibility = Visibility.Collapsed;
      }
      else
      {
        uint.TryParse(tbPasswordDec.Text, out uint passw);
        if (passw > 0xFE)
        {
          passw = 0xFE;
        }
        else if (passw == 0x00)
        {
          passw = 0x01;
        }
        tbPasswordDec.Text = passw.ToString();
        tbPasswordHex.Text = passw.ToString("X2");
        tbPasswordDec.Visibility = Visibility.Collapsed;
        tbPasswordHex.Visibility = Visibility.Visible;
      }
    }
  }
}
