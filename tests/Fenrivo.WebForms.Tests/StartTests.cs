/*
 * Opens the start page with a new client to check its security headers. It then calls GetTexts to
 * check the configured texts, the date format, the application root and that an SSID comes back.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	[Collection("site")]
	public class StartTests
	{
		private readonly Site _site;

		public StartTests(Site site) => _site = site;

		[Fact]
		public void StartPageSendsConfiguredHeadersAndTexts()
		{
			using (var client = new Client(_site))
			{
				var page = client.Get("");
				Assert.Equal(HttpStatusCode.OK, page.StatusCode);
				Assert.Equal("SAMEORIGIN", page.Headers.GetValues("X-Frame-Options").Single());
				Assert.Equal("nosniff", page.Headers.GetValues("X-Content-Type-Options").Single());

				var texts = client.Call("GetTexts");
				Assert.Equal("Fenrivo WebForms", (string)texts["Texts"]["SystemPageTitle"]);
				// Accepts orders such as MM/DD/YYYY or DD.MM.YYYY.
				Assert.Matches(new Regex("^(MM|DD|YYYY)[./-](MM|DD)[./-](YYYY|DD)$"), (string)texts["Texts"]["SystemDateJSFormat"]);
				Assert.Equal(_site.Url, (string)texts["Texts"]["SystemAppRoot"]);
				Assert.False(string.IsNullOrEmpty(client.SSID));
			}
		}
	}
}
