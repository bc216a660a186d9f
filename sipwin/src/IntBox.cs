using System;
using System.Windows.Forms;

namespace sipwin
{
	/// <summary>IntBox page control</summary>
	public class IntBox :TextBox
	{
		private int _DefaultValue;
		/// <summary>IntBox ctor</summary>
		public IntBox() :base()
		{
			this.TextChanged+=HandleTextChanged;
		}
		/// <summary>Handle text changed</summary>
		/// <param name="sender">sender</param>
		/// <param name="e">event args</param>
		private void HandleTextChanged(object sender,EventArgs e)
		{
			// Keeps only digits, so "12a3" becomes 123 and a minus sign is dropped; empty text
			// and a number too large for an int fall back to the default.
			int number;
			string txt="";
			string str=Text;
			for (int i=0;i<str.Length;i++)
			{
				char c=str[i];
				if (char.IsDigit(c)) txt+=c;
			}
			if (!int.TryParse(txt,out number)) Value=_DefaultValue;
			else Value=number;
		}
		/// <summary>default value</summary>
		public int DefaultValue
		{
			get
			{
				return _DefaultValue;
			}
			set
			{
				_DefaultValue=value;
				if (string.IsNullOrEmpty(Text))
				{
					ResetToDefault();
				}
			}
		}
		/// <summary>value</summary>
		public int Value
		{
			get
			{
				// Throws if Text is not a plain integer, e.g. empty before a default is set.
				return int.Parse(Text);
			}
			set
			{
				// Text is written only on change, otherwise setting it from TextChanged would
				// recurse.
				if (value.ToString()!=this.Text) this.Text=value.ToString();
			}
		}
		/// <summary>Set text to default string</summary>
		public void ResetToDefault()
		{
			Value=DefaultValue;
		}
	}
}
