/*
 * A WPF text box that accepts only hexadecimal digits. Both typed and pasted text are checked by
 * IsValidChars against the text left after the current selection is removed, and rejected input is
 * blocked before it is inserted.
 */
namespace GaldaTro.UserControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Linq;
    using System;

    [Localizability(LocalizationCategory.Text), ContentProperty("Text")]
	public class TextBoxHex : TextBox
	{
		private int _maxAllowedLength = 16;  // "FFFFFFFFFFFFFFFF" 	

		public int MaxAllowedLength
		{
			get { return _maxAllowedLength; }
			set { _maxAllowedLength = value; }
		}

		public TextBoxHex()
		{
			// Pasted text gets the same check as typed text.
			DataObject.AddPastingHandler(this, OnPasting);
		}

		private void OnPasting(object sender, DataObjectPastingEventArgs e)
		{
			string text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
			// ToUpper lets lowercase a–f through. Text that cannot be read as Unicode text cancels
			// the paste.
			if (text == null || !IsValidChars(text.ToUpper(), Text.Remove(SelectionStart, SelectionLength)))
			{
				e.CancelCommand();
			}
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			e.Handled = !IsValidChars(e.Text.ToString(System.Globalization.CultureInfo.InvariantCulture).ToUpper(), Text.Remove(SelectionStart, SelectionLength));
			base.OnPreviewTextInput(e);
		}

		/// <summary>
		/// Only the remaining text's length is compared with the limit. For example, 16 characters
		/// with 2 selected leave 14, so the input passes.
		/// </summary>
		private bool IsValidChars(string str, string current)
		{
			//No more than maximum allowed length
			if (current.Length >= _maxAllowedLength) return false;
			//Only hexadecimal symbols
			return str.All(t => (t >= '0' && t <= '9') || (t >= 'A' && t <= 'F'));
		}
	}
}
