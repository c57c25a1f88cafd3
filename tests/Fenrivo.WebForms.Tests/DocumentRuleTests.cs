/*
 * Unit tests that need no site. They check RSA SHA-256 signature verification, the XML built from
 * a signature, parsing, comparing and family removal in FontCss, TryToBool's readings, and the AES
 * helpers of SecurityTools with ISO 7816-4 padding.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>The rules that signatures, HtmlFilter and the portal's token rest on.</summary>
	public class DocumentRuleTests
	{
		[Fact]
		public void VerifySignatureChecksRsaSha256OverTheDataWithTheCertificatesKey()
		{
			var cert = DocumentTests.Signer;
			using (var rsa = cert.GetRSAPrivateKey())
			{
				// PKCS#1 v1.5 over SHA-256 of "abc"; changing one byte to "abd" must fail
				// verification.
				var signature = rsa.SignData(Encoding.ASCII.GetBytes("abc"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				Assert.True(DataSignature.VerifySignature(Encoding.ASCII.GetBytes("abc"), signature, cert.RawData));
				Assert.False(DataSignature.VerifySignature(Encoding.ASCII.GetBytes("abd"), signature, cert.RawData));
			}
		}

		[Fact]
		public void SignedDataStringTakesOnePairOfQuotesOffTheFileName()
		{
			// A file name written as ""a.pdf"" loses one outer pair of quotes, leaving "a.pdf".
			// The elements come in the order Data, FileName, Hash, Signature, PublicCert, and a
			// lone quote is kept.
			var xml = XElement.Parse(DataSignature.GetSignedDataString(new GetData.SignatureDto { data = "D", fileName = "\"\"a.pdf\"\"", hash = "H", signature = "S", publicCert = "C" }));
			Assert.Equal("\"a.pdf\"", (string)xml.Element("FileName"));
			Assert.Equal(new[] { "Data", "FileName", "Hash", "Signature", "PublicCert" }, Array.ConvertAll(new System.Collections.Generic.List<XElement>(xml.Elements()).ToArray(), e => e.Name.LocalName));
			Assert.Equal("\"", (string)XElement.Parse(DataSignature.GetSignedDataString(new GetData.SignatureDto { fileName = "\"" })).Element("FileName"));
		}

		[Fact]
		public void FontCssParsesTheShorthand_AndRefusesOneWithoutSize_AndUnquotesOneFamilyName()
		{
			// In the shorthand, the size is read up to the slash, so 12px stays and 30px goes. The
			// family keeps its comma list.
			var font = new FontCss("font", "italic bold 12px/30px Georgia, serif");
			Assert.Equal(new[] { "italic", "bold", "12px", "Georgia, serif" }, new[] { font.Style, font.Weight, font.Size, font.Family });
			// A shorthand with no size throws Exception with the whole value in its message.
			Assert.Equal("Invalid font style: bold Georgia", Assert.Throws<Exception>(() => new FontCss("font", "bold Georgia")).Message);
			Assert.Equal("Arial", new FontCss("font-family", "'Arial'").Family);
			Assert.Equal("\"Times New Roman\", Arial", new FontCss("font-family", "\"Times New Roman\", Arial").Family);
		}

		[Fact]
		public void FontCssEqualsIgnoresTrailingZeroesOfSizes_AndAMissingColour()
		{
			var rule = new FontCss { Size = "12px", Family = "Arial" };
			// 12.00px equals 12px, families compare without case, and a colour present on one side
			// only is ignored. Two different colours, or a different size, make the rules unequal.
			Assert.True(new FontCss { Size = "12.00px", Family = "arial", Color = "red" }.Equals(rule));
			rule.Color = "blue";
			Assert.False(new FontCss { Size = "12px", Family = "Arial", Color = "red" }.Equals(rule));
			Assert.False(new FontCss { Size = "13px", Family = "Arial" }.Equals(rule));
		}

		[Fact]
		public void FontCssRemovesAFamilyWhateverItsQuotes()
		{
			// ContainsFamily matches a family in single, double or no quotes. RemoveFontFamily
			// matches without case and drops the name with its comma.
			var font = new FontCss { Family = "Arial, 'Times New Roman', serif" };
			Assert.True(font.ContainsFamily("\"Times New Roman\""));
			font.RemoveFontFamily("times new roman");
			Assert.Equal("Arial, serif", font.Family);
			Assert.False(font.ContainsFamily("Times New Roman"));
		}

		[Theory]
		[InlineData("-1", true, true)]
		[InlineData("YES", true, true)]
		[InlineData("no", false, true)]
		[InlineData("True", true, true)]
		[InlineData("maybe", false, false)]
		[InlineData("", false, false)]
		public void TryToBoolReadsNumbersYesNoAndBooleans(string text, bool value, bool valid)
		{
			// Numbers, yes/no and true/false in any case are valid, so "-1" reads as true. Other
			// text gives false and is not valid.
			Assert.Equal(value, text.TryToBool(out var isValid));
			Assert.Equal(valid, isValid);
		}

		[Fact]
		public void SecurityToolsRoundTripStringsAndBytes_WithTheKeyMadeFromText()
		{
			using (var aes = Aes.Create())
			{
				// The key made from text is 32 bytes, an AES-256 key.
				aes.Key = SecurityTools.CreateKey("FenrivoWebForms");
				Assert.Equal(32, aes.Key.Length);
				Assert.Equal("Dobrý den", SecurityTools.DecryptStringFromBase64(aes, SecurityTools.EncryptString(aes, "Dobrý den")));
				// 40000 seeded random bytes span many AES blocks, and the seed makes every run the
				// same.
				var data = new byte[40000];
				new Random(1).NextBytes(data);
				Assert.Equal(data, SecurityTools.DecryptData(SecurityTools.EncryptByteArray(data, aes), aes));
			}
		}

		[Fact]
		public void ISO7816PaddingAddsTheMarkerAndZeroesToAWholeBlock()
		{
			// 20 bytes pad to 32: 0x80 at index 20, then 11 zero bytes. Empty input stays empty.
			var padded = SecurityTools.AddISO7816d4Padding(new byte[20]);
			Assert.Equal(32, padded.Length);
			Assert.Equal(0x80, padded[20]);
			Assert.Empty(SecurityTools.AddISO7816d4Padding(new byte[0]));
		}
	}
}
