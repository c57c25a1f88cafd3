/*
 * Unit tests, without the site, for three NIA-related pieces: reading a portal's login token with
 * SafeEncryptor, writing the signed-data XML with DataSignature, and saving and loading
 * ControllerPersistenceData with and without encryption.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Dingo.Authentication.Nia;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>The rules that the NIA sign-in, the portal's login token and saved sessions rest on.</summary>
	public class NiaRuleTests
	{
		[Fact]
		public void SafeEncryptorReadsAPortalsTokenWithTheIVBeforeTheCiphertext()
		{
			// The token is the 16-byte IV followed by the ciphertext, with the key derived by
			// CreateKey from an application name.
			using (var aes = Aes.Create())
			{
				aes.Key = SecurityTools.CreateKey("FenrivoWebForms");
				aes.IV = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
				var json = Encoding.UTF8.GetBytes("{\"Login\":\"jnovak\",\"Password\":\"Heslo-123\"}");
				var token = aes.IV.Concat(SecurityTools.EncryptByteArray(json, aes)).ToArray();

				Assert.Equal(json, SafeEncryptor.Decrypt(SecurityTools.CreateKey("FenrivoWebForms"), token));
				// A key derived from another name must fail to read the token.
				Assert.ThrowsAny<Exception>(() => SafeEncryptor.Decrypt(SecurityTools.CreateKey("JinaAplikace"), token));
			}
		}

		/// <summary>
		/// The file name is given in quotes; the written XML carries it without them.
		/// </summary>
		private static GetData.NiaSignatureDto Dto() => new GetData.NiaSignatureDto
		{
			data = "Smlouva", fileName = "\"smlouva.txt\"", hash = "abc",
			nia = new GetData.NiaSignatureDtoNia { status = "OK", idUkonu = "ukon-9", loA = "High" }
		};

		[Fact]
		public void SignedDataStringNiaWritesTheUserOnlyWithAttributes()
		{
			// Each attribute pairs a URI with the element name to write and its values; several
			// values are joined by commas.
			var attributes = new List<(string, string, Collection<string>)>
			{
				("http://eidas.europa.eu/attributes/naturalperson/CurrentGivenName", "Jmeno", new Collection<string> { "Jan" }),
				("http://www.stork.gov.eu/1.0/eMail", "Email", new Collection<string> { "jan@example.cz", "jn@example.cz" })
			};
			var user = XElement.Parse(DataSignature.GetSignedDataStringNia(Dto(), new NiaAuthResult(null, null, "_s", "NIA-7001", DateTime.UtcNow, DateTime.UtcNow, attributes, "<t/>")))
				.Element("Nia").Element("User");
			Assert.Equal("Jan", (string)user.Element("Jmeno"));
			Assert.Equal("jan@example.cz,jn@example.cz", (string)user.Element("Email"));

			// With no attributes, no User element is written, while the Nia children keep a fixed
			// order.
			var xml = XElement.Parse(DataSignature.GetSignedDataStringNia(Dto(), new NiaAuthResult(null, null, "_s", "NIA-7001", DateTime.UtcNow, DateTime.UtcNow, null, "<t/>")));
			Assert.Null(xml.Element("Nia").Element("User"));
			Assert.Equal("smlouva.txt", (string)xml.Element("FileName"));
			Assert.Equal(new[] { "Status", "Detail", "IdUkonu", "SePP", "LoA", "Cas" }, xml.Element("Nia").Elements().Select(e => e.Name.LocalName));
		}

		[Fact]
		public void ControllerPersistenceDataKeepsTheNiaFields_PlainAndEncrypted()
		{
			var data = new ControllerPersistenceData
			{
				LastAccess = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), SessionTicket = "T-1", SessionUserName = "jnovak", SessionPassword = "Heslo-123",
				SessionConfiguration = new global::QI.Configuration { MainMenuID = "100,11241" },
				NiaSaml2Token = "<Assertion/>", NiaSessionIndex = "_session-1", NiaPersonalId = "NIA-7001", ActAsToken = "<ActAs/>"
			};
			var file = Path.GetTempFileName();
			try
			{
				using (var aes = Aes.Create())
				{
					// The plain pass runs first, then an AES pass; the personal id is readable in
					// the file only when no encryptor is given.
					foreach (var (encryptor, decryptor) in new[] { (null, null), (aes.CreateEncryptor(), aes.CreateDecryptor()) })
					{
						data.SaveToFile(file, encryptor);
						Assert.Equal(encryptor == null, File.ReadAllText(file).Contains("NIA-7001"));
						var read = ControllerPersistenceData.LoadFromFile(file, decryptor);
						Assert.Equal(new[] { "T-1", "jnovak", "Heslo-123", "<Assertion/>", "_session-1", "NIA-7001", "<ActAs/>", "100,11241" },
							new[] { read.SessionTicket, read.SessionUserName, read.SessionPassword, read.NiaSaml2Token, read.NiaSessionIndex, read.NiaPersonalId, read.ActAsToken, read.SessionConfiguration.MainMenuID });
						// The loaded LastAccess is converted to UTC before comparing, so its kind
						// may differ from the saved one.
						Assert.Equal(data.LastAccess, read.LastAccess.ToUniversalTime());
					}
				}
			}
			finally { File.Delete(file); }
		}
	}
}
