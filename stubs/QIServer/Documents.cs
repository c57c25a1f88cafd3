// Stand-in for the QI information-system server: documents by token ("documents" of the data file,
// each with contentType, fileName and its content as "text" or "base64"), pages for a signed-in
// ticket, signatures posted for a document, and attachments uploaded as documents.
using System;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace QIServer
{
	internal partial class Server
	{
		private JArray Documents => (JArray)(_data["documents"] ?? (_data["documents"] = new JArray()));

		private JObject Document(string token) =>
			Documents.Children<JObject>().FirstOrDefault(d => (string)d["token"] == token) ?? throw new Fault($"Dokument {token} neexistuje.");

		private static byte[] DocumentBytes(JObject doc) =>
			doc["base64"] != null ? Convert.FromBase64String((string)doc["base64"]) : Encoding.UTF8.GetBytes((string)doc["text"] ?? "");

		/// <summary>Keeps the posted signatureXml with the document; a document that wants none refuses it.</summary>
		private void Sign(string token, string body)
		{
			var doc = Document(token);
			if (doc["signable"]?.Value<bool>() == false)
				throw new Fault($"Dokument {token} nelze podepsat.");
			var xml = HttpUtility.ParseQueryString(body)["signatureXml"];
			if (string.IsNullOrEmpty(xml))
				throw new Fault("Chybí podpis.");
			doc["signatureXml"] = xml;
		}

		/// <summary>The attachment becomes a document under its key.</summary>
		private JObject UploadAttachment(JObject args)
		{
			var key = (string)args["Key"];
			Documents.Children<JObject>().FirstOrDefault(d => (string)d["token"] == key)?.Remove();
			Documents.Add(new JObject { ["token"] = key, ["fileName"] = key, ["contentType"] = "application/octet-stream", ["base64"] = args["Data"] });
			return new JObject();
		}
	}
}
