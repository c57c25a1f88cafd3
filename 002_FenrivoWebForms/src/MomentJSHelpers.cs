using System;
using System.Globalization;
using System.Text;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// Turns .NET date and time patterns into moment.js format strings for the browser.
	/// </summary>
	public static class MomentJSHelpers
	{
		/// <summary>
		/// Converts a custom .NET pattern such as "dd.MM.yyyy HH:mm:ss" into "DD.MM.YYYY HH:mm:ss".
		/// '/' and ':' become the culture's separators; quoted and escaped text becomes [text].
		/// </summary>
		public static string GenerateMomentJSFormatString(string format)
		{
			var dtf = CultureInfo.CurrentCulture.DateTimeFormat;
			var sb = new StringBuilder();
			int i = 0;
			while (i < format.Length)
			{
				char c = format[i];
				int n = 1;
				while (i + n < format.Length && format[i + n] == c)
					n++;
				switch (c)
				{
					case 'd': sb.Append(n == 1 ? "D" : n == 2 ? "DD" : n == 3 ? "ddd" : "dddd"); break;
					case 'M': sb.Append('M', Math.Min(n, 4)); break;
					case 'y': sb.Append(n <= 2 ? "YY" : "YYYY"); break;
					case 'h': case 'H': case 'm': case 's': sb.Append(c, Math.Min(n, 2)); break;
					case 'f': case 'F': sb.Append('S', n); break;
					case 't': sb.Append('A'); break;
					case 'z': case 'K': sb.Append('Z'); break;
					case 'g': break;
					case '/': sb.Append(Literal(dtf.DateSeparator)); break;
					case ':': sb.Append(Literal(dtf.TimeSeparator)); break;
					case '\'':
					case '"':
						{
							int end = format.IndexOf(c, i + 1);
							if (end < 0)
								end = format.Length;
							sb.Append(Literal(format.Substring(i + 1, end - i - 1)));
							i = end + 1;
							continue;
						}
					case '\\':
						if (i + 1 < format.Length)
							sb.Append(Literal(format[i + 1].ToString()));
						i += 2;
						continue;
					default: sb.Append(Literal(new string(c, n))); break;
				}
				i += n;
			}
			return sb.ToString();
		}

		/// <summary>Text that moment.js must not read as tokens goes in brackets.</summary>
		private static string Literal(string text)
		{
			foreach (char c in text)
			{
				if (char.IsLetter(c))
					return "[" + text + "]";
			}
			return text;
		}
	}
}
