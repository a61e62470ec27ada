/*
 * Shows one command's status as a label and a rectangle: setting Flag repaints both in the colours
 * for that state. A new control starts in the disabled colours.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace GaldaTro {
    /// <summary>
    /// Provides a small visual command execution status indicator.
    /// </summary>
    public partial class CommandField : UserControl {
        public enum Status { disabled, enabled, executing };
        protected Status _flag;

        public CommandField() {
            InitializeComponent();
            // Assigning through the property, not the field, applies the disabled colours at
            // construction.
            Flag = Status.disabled;
        }

        public String Text {
            get {
                return label.Content.ToString();
            }
            set {
                label.Content = value; 
            }
        }

        public Status Flag {
            get {
                return _flag;
            }
            set { 
                _flag = value;
                if (_flag == Status.disabled) {
                    label.Foreground = new SolidColorBrush(Colors.Gainsboro);
                    rectangle.Fill   = new SolidColorBrush(Colors.GhostWhite);
                } else if (_flag == Status.enabled) {
                    label.Foreground = new SolidColorBrush(Colors.LawnGreen);
                    rectangle.Fill = new SolidColorBrush(Colors.DarkGreen);
                } else {
                    label.Foreground = new SolidColorBrush(Colors.MistyRose);
                    rectangle.Fill = new SolidColorBrush(Colors.Firebrick);
                }           
            }
        }
    }
}
