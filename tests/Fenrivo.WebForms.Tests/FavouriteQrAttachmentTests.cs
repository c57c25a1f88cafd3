/*
 * Tests three site calls made through a signed-in Client: favourite items, QR code images and
 * attachment upload. Items builds the JSON that the favourite calls take. Favourites reads the
 * stored list back as "FormID/MasterID" strings, so one comparison checks order, removal and a
 * null MasterID together. The favourite test also checks that the list outlives a logout and is
 * not seen by another account. The attachment test must call GetAttachmentKey before
 * UploadAttachment, because the upload names its file by that key and the file is then fetched
 * back through the QI port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>
	/// Every test class in the "site" collection shares one Site fixture, and xUnit does not run
	/// tests of one collection in parallel.
	/// </summary>
	[Collection("site")]
	public class FavouriteQrAttachmentTests
	{
		private readonly Site _site;

		public FavouriteQrAttachmentTests(Site site) => _site = site;

		/// <summary>
		/// FormCaption is derived as "F " plus the form id, so callers give only the FormID and
		/// MasterID pair of each item.
		/// </summary>
		private static JObject Items(params (string form, string master)[] items) =>
			new JObject { ["FavouriteItems"] = new JArray(items.Select(i => new JObject { ["FormID"] = i.form, ["FormCaption"] = "F " + i.form, ["MasterID"] = i.master })) };

		private static string[] Favourites(Client client)
		{
			var json = client.Call("GetFavouriteItems");
			Assert.Equal("GetFavouriteItemsResult", (string)json["Type"]);
			// A null MasterID casts to null and concatenates as nothing, which is why an item
			// without a master reads as "A/".
			return json["FavouriteItems"].Select(i => (string)i["FormID"] + "/" + (string)i["MasterID"]).ToArray();
		}

		[Fact]
		public void FavouritesAreTheUsersOwnAndOutliveTheSignIn()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				client.Call("SetFavouriteItems", Items(("A", null), ("B", "1,2")));
				client.Call("AddFavouriteItem", Items(("C", "5,6")));
				// A is already in the list; the expectation below holds it only once.
				client.Call("AddFavouriteItem", Items(("A", null)));
				client.Call("RemoveFavouriteItem", Items(("B", "1,2")));
				Assert.Equal(new[] { "A/", "C/5,6" }, Favourites(client));

				client.Call("Logout");
				// The second sign-in must see the same list, so favourites are kept beyond the
				// session.
				client.Login("jnovak", "Heslo-123");
				Assert.Equal(new[] { "A/", "C/5,6" }, Favourites(client));
			}
			using (var other = new Client(_site))
			{
				other.Login("psvoboda", "");
				Assert.DoesNotContain("C/5,6", Favourites(other));
			}
		}

		[Fact]
		public void GetQrCodeAnswersAPngOfTheText()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				var fromData = client.Post("GetQrCode", "{\"Data\":\"https://fenrivo.example/zakazka/1\"}");
				Assert.Equal("image/png", fromData.Content.Headers.ContentType.MediaType);
				var png = fromData.Content.ReadAsByteArrayAsync().Result;
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));

				// The same text sent as the qrText query with an empty body must give
				// byte-for-byte the same PNG; an empty body with no text gives an empty answer.
				var fromQuery = client.Post("GetQrCode?qrText=" + Uri.EscapeDataString("https://fenrivo.example/zakazka/1"), "");
				Assert.Equal(png, fromQuery.Content.ReadAsByteArrayAsync().Result);
				Assert.Empty(client.Post("GetQrCode", "").Content.ReadAsByteArrayAsync().Result);
			}
		}

		[Fact]
		public void UploadedAttachmentReachesTheServerUnderItsKey()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				var key = (string)client.Call("GetAttachmentKey?FileName=faktura.pdf")["Data"];
				// The key is the base name, an underscore, a 36-character hex-and-hyphen id and
				// the original extension.
				Assert.Matches("^faktura_[0-9a-f-]{36}\\.pdf$", key);

				var content = new MultipartFormDataContent
				{
					{ new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.4 faktura")), "file", "faktura.pdf" },
					{ new StringContent(key), "fileName" }
				};
				client.Post("UploadAttachment", content);
				// No copy of the upload may remain in FormCache under the key.
				Assert.False(File.Exists(Path.Combine(_site.Folder, "FormCache", key)));
				using (var http = new HttpClient())
				{
					// The stored file is read from the QI port's icdisp.exe with the key as the
					// escaped token.
					var stored = http.GetByteArrayAsync($"http://127.0.0.1:{_site.QIPort}/cgi-bin/icdisp.exe?act=doc&token={Uri.EscapeDataString(key)}").Result;
					Assert.Equal("%PDF-1.4 faktura", Encoding.ASCII.GetString(stored));
				}
			}
		}
	}
}
