/*
 * A WPF TextBox that accepts only the digits 0 to 9 up to a length limit, checking typed and
 * pasted input against the text left after the current selection is removed.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Globalization;

namespace GaldaTro
{
    public class TextBoxDec : TextBox
    {
        private int _maxAllowedLength = 16;

        public int MaxAllowedLength
        { get => _maxAllowedLength;
          set => _maxAllowedLength = value;
        }

        public TextBoxDec()
        {
            // Pasted text gets the same check as typed text.
            DataObject.AddPastingHandler(this, OnPasting);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            // A null here, such as a paste that offers no Unicode text, cancels the paste.
            if (text == null || !IsValidChars(text.ToUpper(), this.Text.Remove(this.SelectionStart, this.SelectionLength)))
            {
                e.CancelCommand();
            }
        }
        
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !IsValidChars(e.Text.ToString(CultureInfo.InvariantCulture).ToUpper(), this.Text.Remove(this.SelectionStart, this.SelectionLength));

            base.OnPreviewTextInput(e);
        }

        private bool IsValidChars(string str, string current)
        {
            // Only the remaining text's length is compared, not that length plus the new input.
            // With the default 16, 15 remaining characters still accept a pasted string of any
            // number of digits.
            if (current.Length >= _maxAllowedLength)
            {
                return false;
            }
            return str.All(t => t >= '0' && t <= '9');
        }
    }
}
