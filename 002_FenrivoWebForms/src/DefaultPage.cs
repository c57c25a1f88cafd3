/*
 * On every page load, reads the config file and copies each pipe-separated name=value pair of
 * HttpHeaders into the response headers, trimmed; entries without '=' are skipped.
 */
using System;
using System.Web.UI;

namespace Fenrivo.WebForms
{
	public class DefaultPage : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			using (Config config = Config.LoadFromFile())
			{
				if (!string.IsNullOrEmpty(config.HttpHeaders))
				{
					foreach (string item in config.HttpHeaders.Split('|'))
					{
						int index = item.IndexOf('=');
						if (index < 0)
						{
							continue;
						}
						Response.Headers[item.Substring(0, index).Trim()] = item.Substring(index + 1).Trim();
					}
				}
			}
		}
	}
}
