/*
 * Cleans HTML with rules taken from the current controller's HtmlFilter config. ProcessHtml
 * applies the ReplaceBefore rules to the raw text, parses it with HtmlAgilityPack, removes nodes
 * matched by XPath and rewrites inline font styles. It then serialises the document and applies
 * the ReplaceAfter rules. Font handling follows FontFilterType: None leaves styles alone,
 * ReplaceWithStyles turns font and color declarations into generated class names, and any other
 * value drops declarations equal to a configured FontCss and rewrites the rest. The rule lists are
 * instance state, filled by initialize and by the two Add methods.
 */
using Fenrivo.WebForms.QI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Web.UI;
using QI.ControlsSupport;
using System.Web.UI.WebControls;
using System.Web;
using System.IO;

namespace Fenrivo.WebForms
{
	public class HtmlFilter
	{
		private object _syncLock = new object();
		/// <summary>
		/// Each tuple holds an XPath and a deep flag: true removes the matched node with its
		/// subtree, false unwraps it and keeps its children in place.
		/// </summary>
		private List<Tuple<string, bool>> _nodesToRemove = new List<Tuple<string, bool>>();
		/// <summary>
		/// Each tuple holds whether the rule is a regex, the old text or pattern, and the new text;
		/// rules run in list order.
		/// </summary>
		private List<Tuple<bool, string, string>> _replaceBefore = new List<Tuple<bool, string, string>>();
		private List<Tuple<bool, string, string>> _replaceAfter = new List<Tuple<bool, string, string>>();
		private List<FontCss> _fontsToRemove = new List<FontCss>();
		private volatile bool _isInitialized = false;
		public HtmlFontFilterType FontFilterType { get; set; }

		public HtmlFilter()
		{
			// Remove is the default; when a config with HtmlFilter exists, its integer
			// FontFilterType is cast to the enum and replaces it.
			FontFilterType = HtmlFontFilterType.Remove;
			initialize();
			if (Controller.Current?.Config?.HtmlFilter != null)
			{
				FontFilterType = (HtmlFontFilterType)Controller.Current.Config.HtmlFilter.FontFilterType;
			}
		}

		private void initialize()
		{
			if (!_isInitialized)
			{
				lock (_syncLock)
				{
					if (Controller.Current?.Config?.HtmlFilter != null)
					{
						HtmlFilterConfig hfc = Controller.Current.Config.HtmlFilter;
						// A missing Remove, ReplaceBefore or ReplaceAfter list deserializes as
						// null and is taken as empty.
						foreach (Remove rp in hfc.Remove ?? new List<Remove>())
						{
							// Each Remove entry gives at most one rule: Path takes precedence over
							// Font, which takes precedence over FontStyle, and an entry with none
							// of them is ignored.
							if (!string.IsNullOrEmpty(rp.Path))
							{
								_nodesToRemove.Add(new Tuple<string, bool>(rp.Path, rp.Deep.ToBool()));
							}
							else if (!string.IsNullOrEmpty(rp.Font))
							{
								// Font is parsed as a CSS font shorthand, so "bold 12px Arial"
								// fills weight, size and family; a value the shorthand regex
								// rejects throws out of the constructor.
								FontCss font = new FontCss("Font", rp.Font);
								font.Color = rp.Color;
								_fontsToRemove.Add(font);
							}
							else if (!string.IsNullOrEmpty(rp.FontStyle))
							{
								// FontStyle is a declaration list such as
								// "font-size:12px;color:red"; only font-* and color declarations
								// go into the FontCss.
								IDictionary<string, string> styles = parseStyles(rp.FontStyle);
								FontCss fs = new FontCss();
								foreach (KeyValuePair<string, string> item in styles)
								{
									if ( item.Key.StartsWith("font", StringComparison.InvariantCultureIgnoreCase))
									{
										fs.SetValue(item.Key, item.Value);
									}
									else if ( "color".Equals(item.Key, StringComparison.InvariantCultureIgnoreCase))
									{
										fs.Color = item.Value;
									}
								}
								_fontsToRemove.Add(fs);
							}
						}
						foreach (ReplaceBefore rb in hfc.ReplaceBefore ?? new List<ReplaceBefore>())
						{
							_replaceBefore.Add(new Tuple<bool, string, string>(rb.RegEx.ToBool(), rb.OldValue, rb.NewValue));
						}
						foreach (ReplaceAfter rb in hfc.ReplaceAfter ?? new List<ReplaceAfter>())
						{
							_replaceAfter.Add(new Tuple<bool, string, string>(rb.RegEx.ToBool(), rb.OldValue, rb.NewValue));
						}
					}
					_isInitialized = true;
				}
			}
		}

		public void AddFontDefinitionToRemove(FontCss font)
		{
			_fontsToRemove.Add(font);
		}

		public void AddNodeToRemove(string path, bool deep)
		{
			_nodesToRemove.Add(new Tuple<string, bool>(path, deep));
		}

		public static HtmlNode RemoveChild(HtmlNode node, HtmlNode oldChild, bool keepGrandChildren)
		{
			if (oldChild == null)
			{
				throw new ArgumentNullException("oldChild");
			}

			if ((null != oldChild.ChildNodes) && keepGrandChildren)
			{ // returns all child nodes with a copy
				// Children are moved after oldChild from last to first, so each one lands before
				// the one moved earlier and the original order is kept where oldChild was.
				for (int i = oldChild.ChildNodes.Count - 1; i >= 0; i--)
				{
					HtmlNode grandChild = oldChild.ChildNodes[i];
					node.InsertAfter(grandChild, oldChild);
				}
			}

			node.RemoveChild(oldChild);

			return oldChild;
		}

		/// <summary>
		/// Eliminates or replac font's html code defined in style and class attribute by given 
		/// <c>fontFilterType</c>.
		/// </summary>
		/// <param name="html">Takes HTML document.</param>
		/// <returns>Html code with replaced or removed font's tags.</returns>
		public string ProcessHtml(string html)
		{
			// Null or empty input is returned as it is, and no rules are applied.
			if (string.IsNullOrEmpty(html))
			{
				return html;
			}
			foreach (Tuple<bool, string, string> item in _replaceBefore)
			{
				if (item.Item1)
				{
					html = Regex.Replace(html, item.Item2, item.Item3);
				}
				else
				{
					// A plain rule replaces every ordinal, case-sensitive occurrence; a regex rule
					// uses Regex.Replace pattern and substitution syntax.
					html = html.Replace(item.Item2, item.Item3);
				}
			}
			var doc = new HtmlDocument();
			doc.OptionFixNestedTags = true;
			doc.LoadHtml(html);

			// Nodes are removed before fonts are processed, so style attributes inside removed
			// subtrees are never rewritten, while the children of unwrapped nodes still are.
			removeNodes(doc);
			processFonts(doc);
			html = doc.DocumentNode.OuterHtml;

			foreach (Tuple<bool, string, string> item in _replaceAfter)
			{
				if (item.Item1)
				{
					html = Regex.Replace(html, item.Item2, item.Item3);
				}
				else
				{
					html = html.Replace(item.Item2, item.Item3);
				}
			}
			return html;
		}

		private void removeNodes(HtmlDocument doc)
		{
			foreach (Tuple<string, bool> item in _nodesToRemove)
			{
				string nodePath = item.Item1;
				bool deep = item.Item2;

				// SelectNodes returns null rather than an empty collection when nothing matches.
				HtmlNodeCollection nodeCollection = doc.DocumentNode.SelectNodes(nodePath);
				if (nodeCollection != null)
				{
					foreach (HtmlNode node in nodeCollection)
					{
						// A false deep flag maps to keepGrandChildren true, which unwraps the
						// node.
						RemoveChild(node.ParentNode, node, !deep);
					}
				}
			}
		}

		private void processFonts(HtmlDocument doc)
		{
			if (FontFilterType == HtmlFontFilterType.None)
			{ // nothings to do
				return;
			}

			// get all node defnining style or class - it is not needed the information about class
			// because the style attribute has to be changed ( => it is deceasing info about style)
			HtmlNodeCollection nodes = doc.DocumentNode.SelectNodes("//*[@style]");
			if (nodes != null)
			{
				foreach (HtmlNode node in nodes)
				{
					// Declarations are sorted into font-*, color and other. Other declarations are
					// re-emitted as name:value; font and color ones are kept only when their value
					// is non-empty. An inline font shorthand that the regex rejects throws out of
					// ProcessHtml.
					IDictionary<string, string> styles = parseStyles(node.GetAttributeValue("style", string.Empty));
					FontCss fs = new FontCss();
					StringBuilder sb = new StringBuilder();
					foreach (KeyValuePair<string, string> item in styles)
					{
						if (item.Key.StartsWith("font", StringComparison.InvariantCultureIgnoreCase))
						{
							if (!string.IsNullOrEmpty(item.Value))
							{
								fs.SetValue(item.Key, item.Value);
							}
						}
						else if ("color".Equals(item.Key, StringComparison.InvariantCultureIgnoreCase))
						{
							if (!string.IsNullOrEmpty(item.Value))
							{
								fs.Color = item.Value;
							}
						} else
						{
							sb.AppendFormat("{0}:{1};", item.Key, item.Value);
						}
					}
					if (FontFilterType == HtmlFontFilterType.ReplaceWithStyles)
					{
						// Only family, size, weight and color become classes; font-style and
						// font-variant are dropped from the style with no class.
						if (!fs.IsEmpty())
						{
							string classToAdd = node.GetAttributeValue("class", string.Empty);
							StringBuilder classStyles = new StringBuilder();
							if (!string.IsNullOrEmpty(fs.Family))
							{
								// Example: font-family Arial, font-size 12.00px, and color red
								// give the classes "font-family-arial font-size-12px color-red "; a
								// family list "'Times New Roman', Arial" gives one class
								// "font-family-times-new-roman-arial".
								classStyles.AppendFormat("font-family-{0} ", Regex.Replace(fs.Family.ToLowerInvariant(), @"[\s""',]+", "-").Trim('-'));
							}
							fs.Family = null;
							if (!string.IsNullOrEmpty(fs.Size))
							{
								classStyles.AppendFormat("font-size-{0} ", fs.Size.Replace(".00", string.Empty).ToLowerInvariant());
								fs.Size = null;
							}
							if (!string.IsNullOrEmpty(fs.Weight))
							{
								classStyles.AppendFormat("font-weight-{0} ", fs.Weight.ToLowerInvariant());
							}
							if (!string.IsNullOrEmpty(fs.Color))
							{
								classStyles.AppendFormat("color-{0} ", fs.Color);
							}
							// Classes already on the node are kept after the generated ones.
							if (!string.IsNullOrEmpty(classToAdd))
							{
								classStyles.Append(" ");
								classStyles.Append(classToAdd);
							}
							node.SetAttributeValue("class", classStyles.ToString());

						}
					}
					else
					{ // remove from style list font tag or replace it by subparts
						// fs is written back once, unless it matches one of the rules.
						if (!_fontsToRemove.Any(f => fs.Equals(f)))
						{
							// ToString writes the font properties as "name: value;" in the fixed
							// order style, variant, weight, size, family; color is appended
							// separately because FontCss keeps it outside that list.
							string st = fs.ToString();
							if (!string.IsNullOrEmpty(st))
							{
								sb.Append(st);
							}
							if (!string.IsNullOrEmpty(fs.Color))
							{
								sb.AppendFormat("color:{0};", fs.Color);
							}
						}
					}
					// When no declaration remains, the style attribute is removed rather than left
					// empty.
					if (sb.Length == 0)
					{
						node.Attributes["style"].Remove();
					} else
					{
						node.SetAttributeValue("style", sb.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Returns one name-to-value entry per declaration; a repeated name keeps its last value,
		/// and input the regex does not match gives an empty dictionary.
		/// </summary>
		private IDictionary<string, string> parseStyles(string s)
		{
			IDictionary<string, string> styles = new Dictionary<string, string>();
			Match match;
			if ((match = _stylesRegex.Match(s, 0)).Success)
			{
				// The captures of the repeated named groups line up by index, so "color: red;
				// font-size:12px" gives color to red and font-size to 12px.
				var names = match.Groups["sname"].Captures;
				var values = match.Groups["svalue"].Captures;
				for (int i = 0; i < names.Count; i++)
				{
					string sname = names[i].ToString();
					string svalue = values[i].ToString();
					styles[sname] = svalue;
				}
			}
			return styles;
		}

		// see https://www.regular-expressions.info/examplesprogrammer.html
		private static readonly Regex _stylesRegex = new Regex(
			@"\G(\s*(;\s*)*(?<sname>[^:]+?)\s*:\s*(?<svalue>[^;]*))*\s*(;\s*)*$", 
			RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.ExplicitCapture);
	}
}
