/*
 * A text box for Chilean RUT numbers. Typed or pasted text is reduced to digits with an optional
 * trailing K, and Value reads the text with dots and hyphens removed. Every text change and focus
 * change runs UseMask, which shows the bare value while focused and a grouped form such as
 * 12.345.678-5 otherwise. IsValid recomputes the modulus 11 check digit from all but the last
 * character and compares it with the last.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CustomControls
{
	public class RutBox : TextBox
	{
		private const string ComponentSeparator = "-";
		private const string CultureName = "es-CL";
		private const string GroupSeparator = ".";
		/// <summary>
		/// Limits typed input to nine characters; the masked text set programmatically when
		/// unfocused can be longer.
		/// </summary>
		private const int MaxLengthAllowed = 9;
		private const int MinLengthAllowed = 7;
		private const string Pattern = "^[0-9]+K?$";
		private const RegexOptions RegexPatternOption = RegexOptions.IgnoreCase;

		private readonly CultureInfo RutCulture;

		public RutBox()
		{
			DataObject.AddPastingHandler(this, RutBox_OnPaste);
            CharacterCasing = CharacterCasing.Upper;
			MaxLength = MaxLengthAllowed;
			RutCulture = new CultureInfo(CultureName);
            // The handler is subscribed after RutCulture is created because UseMask formats with
            // it.
            TextChanged += RutBox_TextChanged;
			Value = string.Empty;
		}

		[Description("Indicates whether the value is a valid chilean RUT using modulus 11.")]
		[Category("Data")]
		public bool IsValid
		{
			get
			{
				if (Regex.IsMatch(Value, Pattern, RegexPatternOption)
					&& Value.Length >= MinLengthAllowed
					&& Value.Length <= MaxLengthAllowed)
				{
					// All characters but the last form the body; the pattern guarantees they are
					// digits, and the nine-character limit keeps them within a long.
					long number = long.Parse(Value.Substring(0, Value.Length - 1));
					string checkDigit = Value.Substring(Value.Length - 1, 1);
					return checkDigit.ToUpper() == GetModulus11CheckDigit(number);
				}
				else
				{
					return false;
				}
			}
		}

		[Description("Value of chilean RUT without dots or hyphen.")]
		[Category("Appearance")]
		public string Value
		{
			set
			{
				// Null clears the box, and any non-empty value not matching the pattern is
				// rejected; length is not checked here.
				value = value ?? string.Empty;

				if (!Regex.IsMatch(value, Pattern, RegexPatternOption)
					&& value != string.Empty)
				{
					throw new ArgumentException("Value is not valid.", "Value");
				}

				Text = value;
			}

			get
			{
				return GetRutWithoutSeparators(Text);
			}
		}

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			base.OnGotFocus(e);
			UseMask();
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			UseMask();
		}

		protected override void OnPreviewTextInput(TextCompositionEventArgs e)
		{
			base.OnPreviewTextInput(e);

			// Input that is not exactly one character (IME composition, a surrogate pair) is refused.
			if (e.Text.Length != 1)
			{
				e.Handled = true;
				return;
			}

			var c = Convert.ToChar(e.Text);

			if (!char.IsDigit(c)
				&& !char.ToUpper(c).Equals('K')
				&& !char.IsControl(c))
			{
				e.Handled = true;
			}
			else if (SelectionStart != Text.Length
				&& char.ToUpper(c).Equals('K'))
			{
				// K is refused unless the caret is at the end of the text.
				e.Handled = true;
			}
			else if (SelectionStart == Text.Length
				&& Text.ToUpper().Contains("K")
				&& (char.IsDigit(c) || char.ToUpper(c).Equals('K')))
			{
				// Once the text holds a K, digits and K can no longer be appended at the end;
				// control characters still pass.
				e.Handled = true;
			}
		}

		private void RutBox_OnPaste(object sender, DataObjectPastingEventArgs e)
		{
			var isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);

			if (isText)
			{
				var pastedText = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
				// The default paste is cancelled for all text. Only a value that matches the
				// pattern after stripping separators and fits in nine characters replaces the
				// whole text; otherwise nothing is pasted.
				e.CancelCommand();
				pastedText = GetRutWithoutSeparators(pastedText);

				if (Regex.IsMatch(pastedText, Pattern, RegexPatternOption)
					&& pastedText.Length <= MaxLengthAllowed)
				{
					Text = pastedText;
					SelectionStart = Text.Length;
				}
			}
		}

		private void RutBox_TextChanged(object sender, EventArgs e)
		{
			UseMask();
		}

		private string GetModulus11CheckDigit(long number)
		{
			long sum = 0;
			int weight = 2;

			// Weights 2 to 7 repeat from the rightmost digit. For 12345678 the products 8×2, 7×3,
			// 6×4, 5×5, 4×6, 3×7, 2×2 and 1×3 sum to 138; 138 % 11 is 6, and 11 − 6 gives check
			// digit 5.
			while (number != 0)
			{
				weight = weight > 7 ? 2 : weight;
				sum += number % 10 * weight;
				number /= 10;
				weight += 1;
			}

			sum = 11 - sum % 11;

			// A remainder of 1 yields 10, written K, and a remainder of 0 yields 11, written 0.
			switch (sum)
			{
				case 10:
					return "K";

				case 11:
					return "0";

				default:
					return sum.ToString();
			}
		}

		private string GetRutWithoutSeparators(string rutWithSeparators)
		{
			return rutWithSeparators.Replace(GroupSeparator, string.Empty).Replace(ComponentSeparator, string.Empty);
		}

		private void UseMask()
		{
			// Detached while Text is rewritten so the assignments below do not re-enter UseMask.
			TextChanged -= RutBox_TextChanged;

			if (IsFocused)
			{
				Text = Value;
			}
			else
			{
				// A single character is left as typed, since formatting needs a body before the
				// check digit.
				if (Value.Length > 1)
				{
					long parsedNumber;
					var couldParse = long.TryParse(Value.Substring(0, Value.Length - 1), NumberStyles.Any, RutCulture, out parsedNumber);

					if (couldParse)
					{
						string checkDigit = Value.Substring(Value.Length - 1, 1);
						// es-CL N0 formatting groups with dots, so a Value of 123456785 becomes
						// 12.345.678-5.
						Text = String.Join(ComponentSeparator, String.Format(RutCulture, "{0:N0}", parsedNumber), checkDigit);
						SelectionStart = Text.Length;
					}
					else
					{
						Text = string.Empty;
					}
				}
			}

			TextChanged += RutBox_TextChanged;
		}
	}
}
