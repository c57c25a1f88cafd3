/*
 * Tests the NIA sign-in and signature pages and calls through the site. SamlRequest reads the
 * SAMLRequest parameter of an answered URL and parses it as UTF-8 XML after plain base64 decoding.
 * The last test saves a session file for the client's session id before its first call, so the
 * site restores a NIA sign-in from it and then answers hashes and the logout URL from that
 * session.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>The NIA sign-in and signature pages and calls, with the Dingo.Authentication.Nia stand-in.</summary>
	[Collection("site")]
	public class NiaTests
	{
		/// <summary>
		/// Used as both the SAML token and the ActAs token of the restored session.
		/// </summary>
		private const string Assertion = "<Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a1\"><Subject><NameID>NIA-7001</NameID></Subject></Assertion>";
		private readonly Site _site;

		public NiaTests(Site site) => _site = site;

		private static XElement SamlRequest(string url)
		{
			var query = HttpUtility.ParseQueryString(new Uri(url).Query);
			return XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(query["SAMLRequest"])));
		}

		[Fact]
		public void LoginNiaAnswersTheSignInServiceUrlWithAnAuthnRequest()
		{
			using (var client = new Client(_site))
			{
				// No sign-in is needed to get the sign-in URL.
				var url = (string)client.Call("LoginNia")["Data"];
				Assert.StartsWith("https://portal.client.example/nia/Auth.aspx?SAMLRequest=", url);
				var request = SamlRequest(url);
				Assert.Equal("AuthnRequest", request.Name.LocalName);
				Assert.StartsWith("WF_0_0_", (string)request.Attribute("ID"));
				Assert.Equal("https://portal.client.example", request.Elements().Single(e => e.Name.LocalName == "Issuer").Value);
			}
		}

		[Fact]
		public void NiaADUReportsAnUnknownActOrAFailedResultAsNotVerified()
		{
			using (var client = new Client(_site))
			{
				// An unknown act gives the same not-verified text whichever Result is passed.
				Assert.Equal("Ověření nebylo úspěšné.", client.Get("NiaADU.aspx?Id=neznamy-ukon&Result=1").Content.ReadAsStringAsync().Result);
				Assert.Equal("Ověření nebylo úspěšné.", client.Get("NiaADU.aspx?Id=neznamy-ukon&Result=0").Content.ReadAsStringAsync().Result);
			}
		}

		[Fact]
		public void SignatureResultHandsTheActsStatusToTheOpener()
		{
			using (var client = new Client(_site))
			{
				var page = client.Get("SignatureResult.aspx?Id=ukon-7&Result=1").Content.ReadAsStringAsync().Result;
				// With Result=1 the page hands the opener a NotFound status with the act id and a
				// false verification; with Result=0 it hands null.
				Assert.Contains("ProcessSignedDataNia({\"Status\":\"NotFound\"", page);
				Assert.Contains("\"IdUkonu\":\"ukon-7\"", page);
				Assert.Contains("\"VysledekOvereni\":false", page);
				Assert.Contains("ProcessSignedDataNia(null)", client.Get("SignatureResult.aspx?Id=ukon-7&Result=0").Content.ReadAsStringAsync().Result);
			}
		}

		[Fact]
		public void ProcessSignedDataNiaLogsAndPostsTheSignedData()
		{
			using (var client = new Client(_site))
			{
				var dto = new JObject
				{
					["token"] = "?act=sign&token=smlouva", ["data"] = "Smlouva", ["fileName"] = "\"smlouva.txt\"", ["hash"] = "abc",
					["nia"] = new JObject { ["status"] = "OK", ["idUkonu"] = "ukon-9", ["loA"] = "High", ["vysledekOvereni"] = "true" }
				};
				var xml = XElement.Parse((string)client.Call("ProcessSignedDataNia", dto)["Data"]);
				Assert.Equal("ukon-9", (string)xml.Element("Nia").Element("IdUkonu"));
				// The client has not signed in through NIA, so no User element is written; the XML
				// is also appended to Nia.log.
				Assert.Null(xml.Element("Nia").Element("User"));
				Assert.Contains("<IdUkonu>ukon-9</IdUkonu>", File.ReadAllText(Path.Combine(_site.Folder, "Nia.log")));
			}
		}

		[Fact]
		public void RestoredNiaSignInHashesWithSha256_AndLogoutAnswersTheLogoutUrl()
		{
			using (var client = new Client(_site))
			{
				_site.SaveSession(client.SessionId, new ControllerPersistenceData
				{
					LastAccess = DateTime.UtcNow, SessionTicket = "ticket-from-before", SessionUserName = "jnovak", SessionPassword = "Heslo-123",
					SessionConfiguration = new global::QI.Configuration { MainMenuID = "100,11241", UserName = "Jan Novák" },
					NiaSaml2Token = Assertion, NiaSessionIndex = "_session-1", NiaPersonalId = "NIA-7001", ActAsToken = Assertion
				});
				// The first call restores the saved session, which reports a NIA sign-in.
				Assert.Equal("nia", (string)client.Call("SessionState", "{}")["LoginType"]);
				// 64 characters is a SHA-256 hash of 32 bytes written as hex.
				Assert.Equal(64, ((string)client.Call("GetDataToSign", "[\"?act=doc&token=smlouva\"]")["Data"][1]).Length);
				// The session file is removed once it has been restored.
				Assert.False(File.Exists(Path.Combine(_site.Folder, "Sessions", client.SessionId + ".sav")));

				// Logout answers a LogoutRequest URL carrying the restored personal id and session
				// index; a second logout has no NIA session left and answers null.
				var logout = SamlRequest((string)client.Call("Logout")["Data"]);
				Assert.Equal("LogoutRequest", logout.Name.LocalName);
				Assert.Equal("NIA-7001", logout.Elements().Single(e => e.Name.LocalName == "NameID").Value);
				Assert.Equal("_session-1", logout.Elements().Single(e => e.Name.LocalName == "SessionIndex").Value);
				Assert.Null(client.Call("Logout")["Data"]);
			}
		}
	}
}
