/*
 * Site tests of the calls that fetch data through QI server URLs given as tokens. GetDataToSign
 * answers the data, its hex hash and the quoted file name. ProcessSignedData verifies a signature
 * and answers the signed XML. GetDataByToken answers a whole page, or its body filtered by the
 * HtmlFilter setting. Signer loads the test certificate from signer.pfx beside the test assembly,
 * and DocumentRuleTests uses it as well.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>Documents, signatures and pages that GetData fetches from the QI server's own URLs.</summary>
	[Collection("site")]
	public class DocumentTests
	{
		private readonly Site _site;

		public DocumentTests(Site site) => _site = site;

		/// <summary>
		/// Each read loads a new certificate from the file.
		/// </summary>
		public static X509Certificate2 Signer => new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx"), "test", X509KeyStorageFlags.Exportable);

		/// <summary>
		/// Lowercase hex, two digits per byte: {0x0A, 0xFF} gives "0aff".
		/// </summary>
		private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

		[Fact]
		public void GetDataToSignAnswersDataHashAndFileName()
		{
			using (var client = new Client(_site))
			{
				// The token is the query of a QI server URL. For a text document, item 0 is the
				// text, item 1 is the SHA-512 hex of its UTF-8 bytes and item 2 is the file name
				// in quotes.
				var text = client.Call("GetDataToSign", "[\"?act=doc&token=smlouva\"]")["Data"];
				Assert.Equal(Hex(new SHA512Managed().ComputeHash(Encoding.UTF8.GetBytes((string)text[0]))), (string)text[1]);
				Assert.Equal("\"smlouva.txt\"", (string)text[2]);

				// A binary document comes as Base64, and its hash is taken over the decoded bytes.
				var binary = client.Call("GetDataToSign", "[\"?act=doc&token=vykres\"]")["Data"];
				Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)binary[0])));
				Assert.Equal(Hex(new SHA512Managed().ComputeHash(Convert.FromBase64String((string)binary[0]))), (string)binary[1]);

				// A document that gives only a hash answers empty data and a SHA-256 hex.
				var hashOnly = client.Call("GetDataToSign", "[\"?act=doc&token=otisk\"]")["Data"];
				Assert.Equal("", (string)hashOnly[0]);
				Assert.Equal(Hex(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("Objednávka 2026/16"))), (string)hashOnly[1]);
			}
		}

		[Fact]
		public void ProcessSignedDataPostsTheVerifiedSignature_AndRefusesOthers()
		{
			var cert = Signer;
			using (var rsa = cert.GetRSAPrivateKey())
			using (var client = new Client(_site))
			{
				var hash = Hex(new SHA512Managed().ComputeHash(Encoding.UTF8.GetBytes("Smlouva")));
				// The signature is made over the ASCII of a hex string rather than the data. The
				// second argument lets a test sign a string other than the real hash.
				Func<string, string, JObject> dto = (token, signedHash) => new JObject
				{
					["token"] = token, ["data"] = "Smlouva", ["fileName"] = "\"smlouva.txt\"", ["hash"] = hash,
					["signature"] = Convert.ToBase64String(rsa.SignData(Encoding.ASCII.GetBytes(signedHash), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
					["publicCert"] = Convert.ToBase64String(cert.RawData)
				};

				// The answered XML carries the file name with its quotes taken off and the hash
				// unchanged.
				var xml = (string)client.Call("ProcessSignedData", dto("?act=sign&token=smlouva", hash))["Data"];
				Assert.Contains("<FileName>smlouva.txt</FileName>", xml);
				Assert.Contains($"<Hash>{hash}</Hash>", xml);

				// A signature over another string fails verification on the site. A document that
				// the QI server will not sign is refused with the server's message.
				Assert.Equal("Data se nepodařilo na serveru ověřit.", client.Error("ProcessSignedData", dto("?act=sign&token=smlouva", "jiný otisk").ToString()));
				Assert.Equal("Dokument archiv nelze podepsat.", client.Error("ProcessSignedData", dto("?act=sign&token=archiv", hash).ToString()));
			}
		}

		[Fact]
		public void GetDataByTokenAnswersTheFilteredBodyForTheSessionsTicket()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				// With IsHtml=1 only the filtered body comes back: no body tag, Office o:p tags,
				// Mso styles or scripts, while text and plain paragraphs stay.
				var body = (string)client.Call("GetDataByToken?IsHtml=1&Token=" + Uri.EscapeDataString("?act=page&token=zprava"))["Data"];
				Assert.DoesNotContain("<body", body);
				Assert.DoesNotContain("<o:p>", body);
				Assert.DoesNotContain("Mso", body);
				Assert.DoesNotContain("<script", body);
				Assert.Contains("\n<b>Zakázka Alfa</b> je hotová.", body);
				Assert.Contains("<p>S pozdravem</p>", body);
				Assert.Contains("<p style=\"margin:0;font-size: 11pt;font-family: Calibri;color:red;\">Jan Novák</p>", body);
				Assert.Contains("Cena 1200 CZK<br />", body);

				// Without IsHtml the whole page is answered, doctype included.
				var page = (string)client.Call("GetDataByToken?Token=" + Uri.EscapeDataString("?act=page&token=zprava"))["Data"];
				Assert.StartsWith("<!DOCTYPE html>", page);

				client.Call("Logout");
				// After Logout the session's ticket no longer opens the page, so the request gets
				// 401.
				Assert.Equal(System.Net.HttpStatusCode.Unauthorized, client.Post("GetDataByToken?Token=" + Uri.EscapeDataString("?act=page&token=zprava"), "").StatusCode);
			}
		}

		[Fact]
		public void HtmlFilterRemovesByFontStyle_OrReplacesFontsWithClasses_OrLeavesThem()
		{
			var token = "GetDataByToken?IsHtml=1&Token=" + Uri.EscapeDataString("?act=page&token=zprava");
			// Each call signs in a new client under the given HtmlFilter setting and returns the
			// filtered body.
			Func<string, string> filtered = htmlFilter =>
			{
				using (_site.Config("HtmlFilter", htmlFilter))
				using (var client = new Client(_site))
				{
					client.Login("jnovak", "Heslo-123");
					return (string)client.Call(token)["Data"];
				}
			};
			// no ReplaceBefore or ReplaceAfter rules; a font that matches none of two rules is kept once
			var removed = filtered("<FontFilterType>1</FontFilterType><Remove FontStyle=\"font-family: Verdana; font-size: 10pt\" /><Remove Font=\"11pt Calibri\" Color=\"#1F497D\" />");
			// With type 1, a paragraph whose font matches a Remove rule loses its style. The red
			// Calibri paragraph keeps its style, because its colour differs from the rule's
			// #1F497D.
			Assert.Contains("<p>Poznámka</p>", removed);
			Assert.Contains("<p>S pozdravem</p>", removed);
			Assert.Contains("<p style=\"margin:0;font-size: 11pt;font-family: Calibri;color:red;\">Jan Novák</p>", removed);
			Assert.Contains("<p style=\"font-family: 'Times New Roman', Arial;\">Příloha</p>", removed);
			// without font rules, no font is removed
			Assert.Contains("<p style=\"font-size: 10pt;font-family: Verdana;\">Poznámka</p>", filtered("<FontFilterType>1</FontFilterType><Remove Path=\"//nothing\" />"));

			// With type 2, font declarations become lowercase hyphenated classes, so "'Times New
			// Roman', Arial" becomes font-family-times-new-roman-arial. Other declarations, such
			// as margin, stay in style.
			var replaced = filtered("<FontFilterType>2</FontFilterType><Remove Path=\"//nothing\" />");
			Assert.Contains("<p style=\"margin:0;\" class=\"font-family-calibri font-size-11pt color-red \">Jan Novák</p>", replaced);
			Assert.Contains("<p class=\"font-family-times-new-roman-arial \">Příloha</p>", replaced);

			// With type 0 the style is kept as written, with its spacing and order.
			Assert.Contains("<p style=\"font-family: Verdana; font-size: 10pt\">Poznámka</p>", filtered("<FontFilterType>0</FontFilterType><Remove Path=\"//nothing\" />"));
		}
	}
}
