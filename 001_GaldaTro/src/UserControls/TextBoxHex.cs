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
		/// <summary>
		/// Sixteen hex digits hold one 64-bit value.
		/// </summary>
		private int _maxAllowedLength = 16;  // "FFFFFFFFFFFFFFFF" 	

		public int MaxAllowedLength
		{
			get { return _maxAllowedLength; }
			set { _maxAllowedLength = value; }
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			// The length check uses the text with the selection removed, because typed input
			// replaces the selection. Uppercasing first lets lowercase a-f through. Handled set to
			// true drops the input.
			e.Handled = !IsValidChars(e.Text.ToString(System.Globalization.CultureInfo.InvariantCulture).ToUpper(), Text.Remove(SelectionStart, SelectionLength));
			base.OnPreviewTextInput(e);
		}

		private bool IsValidChars(string str, string current)
		{
			//No more than maximum allowed length
			if (current.Length >= _maxAllowedLength) return false;
			//Only hexadecimal symbols
			return str.Where(t => !char.IsNumber(t)).All(t => t >= 'A' && t <= 'F');
		}
	}
}
