// Stand-in for Dingo.Authentication.Nia, the client of the Czech NIA sign-in service, which cannot be
// reached here. It builds the redirection URLs, parses a SAMLResponse into NiaAuthResult, keeps ADU acts
// in memory, carries tokens as GenericXmlSecurityToken and logs to Nia.log in the site.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Linq;
using Dingo.Authentication.Nia.messages;

namespace Dingo.Authentication.Nia
{
	public static class Nia
	{
		private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
		private static readonly XNamespace Samlp = "urn:oasis:names:tc:SAML:2.0:protocol";
		private static readonly ConcurrentDictionary<string, (string hash, string personalId)> _acts = new ConcurrentDictionary<string, (string, string)>();
		private static readonly object _logSync = new object();

		public static Uri AuthServiceUrl { get; set; }
		public static string Issuer { get; set; }
		public static X509Certificate2 SigningCertificate { get; set; }
		public static X509Certificate2 SignatureVerificationCertificate { get; set; }
		public static X509Certificate2 PublicADUCertificate { get; set; }

		/// <summary>The certificate at the site path, or null when there is no such file.</summary>
		public static X509Certificate2 LoadCertificateIfExist(string path, string password = null)
		{
			var file = HostingEnvironment.MapPath(path) ?? path;
			return File.Exists(file) ? new X509Certificate2(file, password) : null;
		}

		/// <summary>The sign-in service URL carrying an AuthnRequest whose ID is "{prefix}_{state}_{unique}".</summary>
		public static string GetLoginRedirectionUrl(string prefix, string state)
		{
			var request = new XElement(Samlp + "AuthnRequest",
				new XAttribute("ID", $"{prefix}_{state}_{Guid.NewGuid():N}"),
				new XAttribute("Version", "2.0"),
				new XAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
				new XElement(Saml + "Issuer", Issuer));
			return RedirectUrl(request);
		}

		/// <summary>The sign-in service URL carrying a LogoutRequest for that sign-in.</summary>
		public static string GetLogoutRedirectionUrl(NiaAuthResult auth)
		{
			var request = new XElement(Samlp + "LogoutRequest",
				new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")),
				new XAttribute("Version", "2.0"),
				new XAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
				new XElement(Saml + "Issuer", Issuer),
				new XElement(Saml + "NameID", auth?.PersonalId),
				new XElement(Samlp + "SessionIndex", auth?.SessionIndex));
			return RedirectUrl(request);
		}

		private static string RedirectUrl(XElement request) =>
			AuthServiceUrl + "?SAMLRequest=" + HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting))));

		/// <summary>Reads the posted SAMLResponse; null when the request carries none.</summary>
		public static NiaAuthResult Authenticate(HttpRequest request)
		{
			var posted = request.Form["SAMLResponse"];
			if (string.IsNullOrEmpty(posted))
				return null;
			var response = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(posted)));
			var success = ((string)response.Element(Samlp + "Status")?.Element(Samlp + "StatusCode")?.Attribute("Value"))?.EndsWith(":Success") == true;
			var assertion = response.Element(Saml + "Assertion");
			var attributes = assertion?.Descendants(Saml + "Attribute")
				.Select(a => ((string)a.Attribute("Name"), (string)a.Attribute("FriendlyName") ?? (string)a.Attribute("Name"),
					new Collection<string>(a.Elements(Saml + "AttributeValue").Select(v => v.Value).ToList())))
				.ToList();
			var personalId = attributes?.FirstOrDefault(a => a.Item1.EndsWith("PersonIdentifier")).Item3?.FirstOrDefault()
				?? (string)assertion?.Descendants(Saml + "NameID").FirstOrDefault();
			var saml2Token = assertion?.ToString(SaveOptions.DisableFormatting);
			return new NiaAuthResult(saml2Token?.ToSecurityToken(), (string)response.Attribute("InResponseTo"),
				(string)assertion?.Descendants(Saml + "AuthnStatement").FirstOrDefault()?.Attribute("SessionIndex"),
				success ? personalId : null,
				DateTime.UtcNow, DateTime.UtcNow, attributes, saml2Token);
		}

		/// <summary>Registers an act (ADU) over the hash for the signed-in person.</summary>
		public static ADUStartResponse ADUStart(string hash, string name, string description, NiaAuthResult auth, out SecurityToken actAsToken)
		{
			var id = Guid.NewGuid().ToString();
			_acts[id] = (hash, auth?.PersonalId);
			actAsToken = GetActAsToken(auth);
			Log($"ADUStart {id}: {name} - {description}, hash {hash}");
			return new ADUStartResponse { IdUkonu = id };
		}

		public static void ADUSubmissionRedirect(string idUkonu, string returnUrl) =>
			HttpContext.Current.Response.Redirect(returnUrl + "?regId=" + HttpUtility.UrlEncode(idUkonu), false);

		/// <summary>The act-as token of a sign-in: its assertion.</summary>
		public static SecurityToken GetActAsToken(NiaAuthResult auth) => auth?.SecurityToken ?? auth?.Saml2Token?.ToSecurityToken();

		public static ADUStatusResponse ADUCheckStatus(string idUkonu) => ADUCheckStatus(idUkonu, null, null);

		/// <summary>An act is verified when it was started, by the same person where a sign-in is given.</summary>
		public static ADUStatusResponse ADUCheckStatus(string idUkonu, NiaAuthResult auth, SecurityToken actAsToken)
		{
			var known = idUkonu != null && _acts.TryGetValue(idUkonu, out var act) && (auth == null || act.personalId == auth.PersonalId);
			return new ADUStatusResponse
			{
				Status = known ? "OK" : "NotFound",
				Detail = known ? null : "Úkon nebyl nalezen.",
				IdUkonu = idUkonu,
				LoA = known ? "High" : null,
				Cas = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
				VysledekOvereni = known
			};
		}

		/// <summary>Appends to Nia.log in the site.</summary>
		public static void Log(string text)
		{
			var file = HostingEnvironment.MapPath("~/Nia.log");
			if (file == null)
				return;
			lock (_logSync)
				File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
		}
	}

	public class NiaAuthResult
	{
		public NiaAuthResult(SecurityToken securityToken, string inResponseTo, string sessionIndex, string personalId, DateTime validFrom, DateTime validTo,
			IList<(string claim, string displayName, Collection<string> values)> attributes, string saml2Token)
		{
			SecurityToken = securityToken;
			InResponseTo = inResponseTo;
			SessionIndex = sessionIndex;
			PersonalId = personalId;
			Attributes = attributes;
			Saml2Token = saml2Token;
		}

		public SecurityToken SecurityToken { get; }
		public string InResponseTo { get; }
		public string SessionIndex { get; }
		public string PersonalId { get; }
		public IList<(string claim, string displayName, Collection<string> values)> Attributes { get; }
		public string Saml2Token { get; }
		public bool IsValidLogin => !string.IsNullOrEmpty(PersonalId);
	}

	public static class SecurityTokenExtensions
	{
		public static SecurityToken ToSecurityToken(this string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return new GenericXmlSecurityToken(doc.DocumentElement, null, DateTime.UtcNow, DateTime.UtcNow.AddHours(1), null, null, null);
		}

		public static string ToXmlString(this SecurityToken token) =>
			(token as GenericXmlSecurityToken)?.TokenXml.OuterXml ?? throw new NotSupportedException("Not an XML token: " + token?.GetType().Name);
	}
}

namespace Dingo.Authentication.Nia.messages
{
	public class ADUStartResponse
	{
		public string IdUkonu { get; set; }
	}

	public class ADUStatusResponse
	{
		public string Status { get; set; }
		public string Detail { get; set; }
		public string IdUkonu { get; set; }
		public string SePP { get; set; }
		public string LoA { get; set; }
		public string Cas { get; set; }
		public bool VysledekOvereni { get; set; }
	}
}
