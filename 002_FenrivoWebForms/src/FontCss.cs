using Fenrivo.WebForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenrivo.WebForms
{

	/// <summary>
	/// Represents font's settings (font-style, font-size, font-family ..) used in CSS classes.
	/// This class can be also initialized from CSS'es <c>font</c> property.
	/// </summary>
	/// <remarks>
	/// Reference: <a href="https://www.w3schools.com/cssref/pr_font_font.asp">https://www.w3schools.com/cssref/pr_font_font.asp</a> 
	/// for importnat font properties.
	/// </remarks>
	public class FontCss
	{
		/// <summary>
		/// One slot for each entry in _names, in the same order. The property getters find their
		/// slot by name.
		/// </summary>
		private string[] _values = new string[_names.Length];

		/// <summary>
		/// Parses the CSS font shorthand. Groups: 1 style, 2 variant, 3 weight, 4 size, 5
		/// line-height, 6 family; size is required.
		/// </summary>
		private static readonly Regex _fontRegex = new Regex(@"^\s*(?=(?:(?:[-a-z]+\s*){0,2}(italic|oblique))?)(?=(?:(?:[-a-z]+\s*){0,2}(small-caps))?)(?=(?:(?:[-a-z]+\s*){0,2}(bold(?:er)?|lighter|[1-9]00))?)(?:(?:normal|\1|\2|\3)\s*){0,3}((?:xx?-)?(?:small|large)|medium|smaller|larger|[.\d]+(?:\%|in|[cem]m|ex|p[ctx]))(?:\s*\/\s*(normal|[.\d]+(?:\%|in|[cem]m|ex|p[ctx])))?\s*([-,\""\'\sa-zA-Z]+?)\s*$", RegexOptions.Multiline | RegexOptions.Singleline);
		private static readonly Regex _fontFamilyRegex = new Regex(@"[\""\']?([-,\sa-zA-Z]+)[\""\']?");

		private static StringComparison _invComp = StringComparison.InvariantCultureIgnoreCase;
		/// <summary>
		/// The order here sets the output order in ToCssString, which in shorthand form places
		/// font-family last as CSS requires.
		/// </summary>
		private static string [] _names = new string [] { "font-style", "font-variant", "font-weight", "font-size", "font-family" };

		public FontCss() { }

		public FontCss(string name, string fontStyle)
		{
			SetValue(name, fontStyle);
		}

		#region Properties
		public string Style
		{
			get { return _values[Array.IndexOf(_names, "font-style")]; } 
			set { _values[Array.IndexOf(_names, "font-style")] = value; }
		}

		public string Variant
		{
			get { return _values[Array.IndexOf(_names, "font-variant")]; }
			set { _values[Array.IndexOf(_names, "font-variant")] = value; }
		}

		public string Weight
		{
			get { return _values[Array.IndexOf(_names, "font-weight")]; }
			set { _values[Array.IndexOf(_names, "font-weight")] = value; }
		}

		public string Size
		{
			get { return _values[Array.IndexOf(_names, "font-size")]; }
			set { _values[Array.IndexOf(_names, "font-size")] = value; }
		}

		public string Family
		{
			get { return _values[Array.IndexOf(_names, "font-family")]; }
			set { _values[Array.IndexOf(_names, "font-family")] = value; }
		}

		public string Color { get; set; }
		#endregion

		/// <summary>
		/// Deserializes <see cref="Family"/> string value to string array by divider ','.
		/// </summary>
		public string[] FontsFamilies
		{
			get
			{
				string family = Family;
				if (string.IsNullOrEmpty(family))
				{
					return null;
				}
				// Example: "Arial, 'Times New Roman'" becomes ["Arial", "'Times New Roman'"]; the
				// quotes are kept.
				string[] ret = family.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < ret.Length; i++)
				{
					ret[i] = ret[i].Trim();
				}
				return ret;
			}
		}

		/// <summary>
		/// Removes font family from <see cref="Family"/> property.
		/// </summary>
		/// <param name="name">Sets name of font family to remove.</param>
		public void RemoveFontFamily(string name)
		{
			string[] families = FontsFamilies;
			if (families == null)
			{
				return;
			}
			// Family names are compared without surrounding quotes and ignoring case, so 'Arial'
			// matches Arial.
			string removed = _fontFamilyRegex.Match(name).Groups[1].Value.Trim();
			List<string> fonts = new List<string>(families);
			for (int i = fonts.Count - 1; i>=0; i--)
			{
				if (_fontFamilyRegex.Match(fonts[i]).Groups[1].Value.Trim().Equals(removed, _invComp))
				{
					fonts.RemoveAt(i);
				}
			}
			// Family is rewritten only when something was removed, so the original formatting is
			// kept otherwise.
			if (families.Length != fonts.Count)
			{
				Family = string.Join(", ", fonts);
			}
		}

		public bool ContainsFamily( string name)
		{
			string[] families = FontsFamilies;
			if (families == null)
			{
				return false;
			}
			string searched = _fontFamilyRegex.Match(name).Groups[1].Value.Trim();
			List<string> fonts = new List<string>(families);
			for (int i = fonts.Count - 1; i >= 0; i--)
			{
				if (_fontFamilyRegex.Match(fonts[i]).Groups[1].Value.Trim().Equals(searched, _invComp))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sets specific properties by class name "font" (defines font style class and
		/// knows all keys <c>_name</c>) or specific font's settings' name.
		/// </summary>
		/// <param name="name">Takes the style name of font category. String has to start with <c>"font"</c> and 
		/// end with  one of the <see cref="_names"/> for correct initialization.</param>
		/// <param name="value">Defines value of styles' attributes.</param>
		public void SetValue(string name, string value)
		{
			if (string.IsNullOrEmpty(name) || !name.StartsWith("font", _invComp))
			{
				return;
			}
			name = name.ToLowerInvariant().Trim();

			// Passing "font" sets all fields from the shorthand; any other name must exactly match
			// one of the _names entries.
			if ("font".Equals(name))
			{
				Match m = _fontRegex.Match(value);
				if (!m.Success)
				{
					// A shorthand that cannot be parsed throws. Loading a config Remove rule with
					// such a Font value therefore fails while HtmlFilter is initialized.
					throw new Exception("Invalid font style: " + value);
				}
				if (m.Groups.Count > 1)
				{
					Style = m.Groups[1].Value;
				}
				if (m.Groups.Count > 2)
				{
					Variant = m.Groups[2].Value;
				}
				if (m.Groups.Count > 3)
				{
					Weight = m.Groups[3].Value;
				}
				if (m.Groups.Count > 4)
				{
					Size = m.Groups[4].Value;
				}
				// Group 5, the line-height, is skipped on purpose; FontCss stores no line height.
				if (m.Groups.Count > 6)
				{
					Family = m.Groups[6].Value;
				}
			}
			else
			{
				for(int i = 0; i < _names.Length; i++) 
				{
					int ind = Array.IndexOf(_names, name);
					if (ind > -1)
					{
						// A value that is one quoted name loses its quotes, for example "'Arial'"
						// becomes "Arial"; a list such as "'Times New Roman', Arial" is kept as it is.
						if (value.Length > 1)
						{
							if ((value[0] == '\'' || value[0] == '"') && value.IndexOf(value[0], 1) == value.Length - 1)
							{
								_values[ind] = value.Substring(1, value.Length - 2);
								continue;
							}
						}
						_values[ind] = value;
					}
				}
			}
		}

		public bool Equals( FontCss font)
		{
			if (font == null)
			{
				return false;
			}
			if (!string.Equals(Family, font.Family, _invComp))
			{
				return false;
			}
			// Sizes are compared after removing ".00", so "12.00px" equals "12px".
			if (string.Equals(Size?.Replace(".00", string.Empty).ToLowerInvariant(), font.Size?.Replace(".00", string.Empty).ToLowerInvariant(), _invComp))
			{
				if ( string.Equals(Style, font.Style, _invComp) && string.Equals(Variant, font.Variant, _invComp) && string.Equals(Weight, font.Weight, _invComp))
				{
					// A missing color on either side counts as a match, so a rule without a color
					// matches any color.
					return string.Equals(Color, font.Color, _invComp) || string.IsNullOrEmpty(Color) || string.IsNullOrEmpty(font.Color);
				}
			}
			return false;
		}

		public bool IsEmpty()
		{
			return string.IsNullOrEmpty(Family) && string.IsNullOrEmpty(Size) && string.IsNullOrEmpty(Style) && string.IsNullOrEmpty(Variant) && string.IsNullOrEmpty(Weight) && string.IsNullOrEmpty(Color);
		}

		public override string ToString()
		{
			return ToCssString(false);
		}

		public virtual string ToCssString(bool asSingleFontStyle)
		{
			StringBuilder sb = new StringBuilder();
			if (asSingleFontStyle)
			{
				sb.Append("font:");
			}

			for (int i = 0; i < _names.Length; i++)
			{
				string name = _names[i];
				string value = _values[i];

				if (!string.IsNullOrEmpty(value))
				{
					// Shorthand form gives "font: italic bold 12px Arial;"; the long form gives
					// "font-style: italic;font-size: 12px;".
					sb.Append(asSingleFontStyle ? string.Format(" {0}", value) : string.Format("{0}: {1};", name, value));
				}
			}

			if (asSingleFontStyle)
			{
				sb.Append(";");
			}

			return sb.ToString();
		}
	}
}
