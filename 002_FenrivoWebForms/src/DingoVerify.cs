/*
 * Builds XML SignedData envelopes from signature DTOs, stamped with the local time and returned as
 * a string whose XML declaration says UTF-8. The Nia variant also adds the DTO's status fields
 * and, when the auth result has attributes, a User element with one child per attribute.
 * VerifySignature checks an RSA PKCS#1 signature over the SHA-256 digest of raw data using a
 * certificate's public key, and the GetHash extensions hash strings or bytes, with SHA-256 as the
 * default.
 */
using Dingo.Authentication.Nia;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Fenrivo.WebForms
{
	public static class DataSignature
	{
		public static string GetSignedDataString(GetData.SignatureDto dto)
		{
			XElement xSignedData = new XElement("SignedData", new XAttribute("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

			string fileName = dto.fileName;
			// A file name wrapped in double quotes loses them, so "\"a.pdf\"" becomes "a.pdf"; the
			// length check keeps a lone quote character unchanged instead of taking a
			// negative-length substring.
			if (!string.IsNullOrEmpty(fileName) && fileName.Length > 1 && fileName.StartsWith("\"") && fileName.EndsWith("\""))
			{ // remove "
				fileName = fileName.Substring(1, fileName.Length - 2);
			}

			xSignedData.Add(new XElement("Data", dto.data));
			xSignedData.Add(new XElement("FileName", fileName));
			xSignedData.Add(new XElement("Hash", dto.hash));
			xSignedData.Add(new XElement("Signature", dto.signature));
			xSignedData.Add(new XElement("PublicCert", dto.publicCert));

			string ret;

			using (Utf8StringWriter stringWriter = new Utf8StringWriter())
			{
				xSignedData.Save(stringWriter);
				ret = stringWriter.ToString();
			}

			return ret;
		}

		public static string GetSignedDataStringNia(GetData.NiaSignatureDto dto, NiaAuthResult auth)
		{
			XElement xSignedData = new XElement("SignedData",
				new XAttribute("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));


			string fileName = dto.fileName;
			if (!string.IsNullOrEmpty(fileName) && fileName.Length > 1 && fileName.StartsWith("\"") && fileName.EndsWith("\""))
			{ // remove "
				fileName = fileName.Substring(1, fileName.Length - 2);
			}

			xSignedData.Add(new XElement("Data", dto.data));
			xSignedData.Add(new XElement("FileName", fileName));
			xSignedData.Add(new XElement("Hash", dto.hash));

			XElement xNia = new XElement("Nia");
			xNia.Add(new XElement("Status", dto.nia.status));
			xNia.Add(new XElement("Detail", dto.nia.detail));
			xNia.Add(new XElement("IdUkonu", dto.nia.idUkonu));
			xNia.Add(new XElement("SePP", dto.nia.sePP));
			xNia.Add(new XElement("LoA", dto.nia.loA));
			xNia.Add(new XElement("Cas", dto.nia.cas));

			if (auth?.Attributes != null)
			{
				XElement xUser = new XElement("User");

				// Each attribute becomes an element named by its display name, with its values
				// joined by commas, so values a and b give "a,b". Display names must therefore be
				// valid XML names.
				foreach ((string claim, string displayName, Collection<string> values) in auth.Attributes)
				{
					xUser.Add(new XElement(displayName, String.Join(",", values)));
				}

				xNia.Add(xUser);
			}

			xSignedData.Add(xNia);


			string ret;

			using (Utf8StringWriter stringWriter = new Utf8StringWriter())
			{
				xSignedData.Save(stringWriter);
				ret = stringWriter.ToString();
			}

			return ret;
		}

		public static bool VerifySignature(byte[] data, byte[] signature, byte[] certificate)
		{
			X509Certificate2 cert = new X509Certificate2(certificate);
			SHA256Managed sha256M = new SHA256Managed();
			// The deformatter only checks a digest, so the data is hashed here with SHA-256, the
			// same algorithm named on the next lines.
			byte[] dHash = sha256M.ComputeHash(data);
			RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(cert.PublicKey.Key);
			deformatter.SetHashAlgorithm("SHA256");

			return deformatter.VerifySignature(dHash, signature);
		}

		public static byte[] GetHash(this string data, HashAlgorithm hashAlgorithm = null)
		{
			return GetHash(Encoding.UTF8.GetBytes(data), hashAlgorithm);
		}

		public static byte[] GetHash(this byte[] data, HashAlgorithm hashAlgorithm = null)
		{
			// Without an algorithm a new SHA-256 instance is used; the string overload first takes
			// the UTF-8 bytes.
			return (hashAlgorithm ?? new SHA256Managed()).ComputeHash(data);
		}
	}

	public class Utf8StringWriter : System.IO.StringWriter
	{
		/// <summary>
		/// StringWriter reports UTF-16 by default; overriding Encoding makes XElement.Save write
		/// encoding="utf-8" in the declaration.
		/// </summary>
		public override Encoding Encoding => Encoding.UTF8;
	}
}
