/*
 * Holds one log entry as a header, a text and a WPF foreground color; the parameterless
 * constructor fills "?" placeholders and a violet color.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;

namespace GaldaTro
{
    public class LogMessage
    {
        public string Header { get; set; }
        public string Text { get; set; }
        public Color Fore { get; set; }

        public LogMessage()
        {   Header = "?"; Text = "?";Fore = Colors.BlueViolet; }

        public LogMessage(string h, string t, Color c)
        {   Header = h; Text = t; Fore = c; }
    }
}
