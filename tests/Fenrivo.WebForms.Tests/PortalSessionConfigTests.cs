/*
 * Drives the started site over HTTP through a shared Site and per-test Client objects to check
 * portal sign-in, restoring and pruning of saved sessions, the key written to WebForms.config,
 * pickup of a changed server, the default configuration, Redirect.aspx targets and Config file
 * round trips. Every test in the "site" collection uses the same running program and folder. Tests
 * that change WebForms.config, copy pages in or switch portal mode undo that in finally blocks or
 * by disposing the value Config returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>Portal embedding, saved sessions, configuration and Redirect.aspx through the started program.</summary>
	[Collection("site")]
	public class PortalSessionConfigTests
	{
		private readonly Site _site;

		public PortalSessionConfigTests(Site site) => _site = site;

		/// <summary>
		/// Blocks on the response and returns its body as text, whatever the status code.
		/// </summary>
		private string Page(Client client, string path) => client.Get(path).Content.ReadAsStringAsync().Result;

		/// <summary>
		/// The first segments are relative to the repository root. The file lands directly in the
		/// site folder under its last segment's name, overwriting an earlier copy.
		/// </summary>
		private void CopyIntoSite(params string[] path) => File.Copy(Path.Combine(new[] { Site.Root }.Concat(path).ToArray()), Path.Combine(_site.Folder, path.Last()), true);

		[Fact]
		public void ThePortalExampleSignsTheUserIn_SoGetDataNeedsNoLogin()
		{
			CopyIntoSite("examples", "Portal.aspx");
			using (var client = new Client(_site))
			{
				try
				{
					var page = Page(client, $"Portal.aspx?login=jnovak&password=Heslo-123&urlWsIs=http://127.0.0.1:{_site.QIPort}/?act=soap");
					Assert.Contains("CredentialsSet: True, SessionUserName: jnovak", page);
					Assert.Contains("RunningInPortal: True", page);
					Assert.True((bool)client.Call("MainMenu")["FormData"]["IsMainMenu"]);
					// a failed Login signs in again with the portal's credentials (HandleLoginError)
					Assert.Equal(HttpStatusCode.OK, client.Post("Login", "[\"jnovak\",\"spatne\"]").StatusCode);
					Assert.NotNull(client.Call("LoginPortal")["FavouriteItems"]);
				}
				finally
				{
					// This runs even when an assertion fails, so later tests on the shared site do
					// not start in portal mode.
					Assert.Contains("RunningInPortal: False", Page(client, "Portal.aspx?reset=1"));
				}
			}
		}

		private static ControllerPersistenceData Saved(DateTime lastAccess) => new ControllerPersistenceData
		{
			LastAccess = lastAccess, SessionTicket = "ticket-from-before", SessionUserName = "jnovak", SessionPassword = "Heslo-123",
			SessionConfiguration = new global::QI.Configuration { MainMenuID = "100,11241" }
		};

		[Fact]
		public void AnExpiredSavedSessionIsNotRestored_AndRemoveInvalidSessionsDeletesOnlyExpiredFiles()
		{
			var sessions = Path.Combine(_site.Folder, "Sessions");
			using (var client = new Client(_site))
			{
				// The site treats a LastAccess 21 minutes back as expired and one 19 minutes back
				// as current, so its limit lies between the two.
				_site.SaveSession(client.SessionId, Saved(DateTime.UtcNow.AddMinutes(-21)));
				Assert.Equal(HttpStatusCode.Unauthorized, client.Post("SessionState", "{}").StatusCode);
				Assert.False(File.Exists(Path.Combine(sessions, client.SessionId + ".sav")));

				_site.SaveSession("expired", Saved(DateTime.UtcNow.AddMinutes(-21)));
				_site.SaveSession("current", Saved(DateTime.UtcNow.AddMinutes(-19)));
				// A file that cannot be read as a session must survive the cleanup, as the
				// expected listing shows.
				File.WriteAllText(Path.Combine(sessions, "unreadable.sav"), "?");
				CopyIntoSite("tests", "Fenrivo.WebForms.Tests", "RemoveInvalidSessions.aspx");
				Assert.Equal(HttpStatusCode.OK, client.Get("RemoveInvalidSessions.aspx").StatusCode);
				Assert.Equal(new[] { "current.sav", "unreadable.sav" }, Directory.GetFiles(sessions).Select(Path.GetFileName).OrderBy(f => f));
			}
		}

		[Fact]
		public void TheKeyThatTheFirstSsidGeneratedIsSavedInWebFormsConfig()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				// PFPFID holds comma-separated encrypted IDs, and only the first is checked.
				var id = ((string)client.Call("MainMenu")["FormData"]["PFPFID"]).Split(',')[0];
				var config = Config.LoadFromFile(Path.Combine(_site.Folder, "WebForms.config"), false);
				using (var aes = new RijndaelManaged { Key = Convert.FromBase64String(config.EncryptionKey), IV = Convert.FromBase64String(config.EncryptionIV) })
				using (var decryptor = aes.CreateDecryptor())
				{
					var bytes = Convert.FromBase64String(id);
					// The decrypted text is a UTF-8 byte order mark followed by 100, so the ID was
					// encrypted with the key and IV stored in the config.
					Assert.Equal("\uFEFF100", Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length)));
				}
			}
		}

		private static bool Eventually(Func<bool> condition)
		{
			// Checks up to 50 times with 100 ms pauses, about five seconds in all, then checks
			// once more so the result reflects the state at the end.
			for (var i = 0; i < 50 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		[Fact]
		public void ARunningControllerTakesAChangedServer()
		{
			using (var client = new Client(_site))
			{
				Func<string> type = () => (string)client.Call("GetDataToSign", "[\"?act=doc&token=smlouva\"]")["Type"];
				Assert.Null(type());
				// FreePort returns a port whose listener is already stopped, so the server address
				// points at nothing. Calls answer an exception until disposing writes the original
				// file back.
				using (_site.Config("Server", $"http://127.0.0.1:{Site.FreePort()}/cgi-bin/icdisp.exe?act=soap"))
					Assert.True(Eventually(() => type() == "exception"));
				Assert.True(Eventually(() => type() == null));
			}
		}

		[Fact]
		public void LoadConfigWritesADefaultWebFormsConfigWhenThereIsNone()
		{
			var file = Path.Combine(_site.Folder, "WebForms.config");
			var original = File.ReadAllText(file);
			// The finally block writes the saved text back, so the shared site keeps its key and
			// settings.
			File.Delete(file);
			try
			{
				using (var client = new Client(_site))
					client.Call("GetTexts");
				Assert.Contains("<Server>https://qi.example/demo/cgi-bin/icdisp.exe?act=soap</Server>", File.ReadAllText(file));
			}
			finally { File.WriteAllText(file, original); }
		}

		[Fact]
		public void RedirectAspxRedirectsToThisSiteOrTheQIServer_AndAnyOtherAddressToTheStartPage()
		{
			using (_site.Config("Server", "https://qi.example/demo/cgi-bin/icdisp.exe?act=soap"))
			using (var client = new Client(_site))
			{
				Func<string, string> location = url =>
				{
					var response = client.Get("Redirect.aspx?Url=" + Uri.EscapeDataString(url));
					Assert.Equal(HttpStatusCode.Found, response.StatusCode);
					return response.Headers.Location.ToString();
				};
				// Addresses on the configured server's host are kept and paths on this site stay
				// relative. Any other host sends the browser to /.
				Assert.Equal("https://qi.example/doc?id=1", location("https://qi.example/doc?id=1"));
				Assert.Equal("/Default.aspx?id=1", location("/Default.aspx?id=1"));
				Assert.Equal("/", location("https://evil.example/login"));
			}
		}

		[Fact]
		public void InitFromFileWatchesTheFileWhenAskedTo()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			var file = Path.Combine(folder, "WebForms.config");
			try
			{
				new Config { Server = "http://127.0.0.1:1/" }.Save(file);
				using (var config = new Config())
				{
					config.InitFromFile(file);
					new Config { Server = "http://127.0.0.1:2/" }.Save(file);
					// The second Save changes the file after InitFromFile read it, so only
					// watching the file can bring in the new Server value.
					Assert.True(Eventually(() => config.Server == "http://127.0.0.1:2/"));
				}
			}
			finally { Directory.Delete(folder, true); }
		}

		[Fact]
		public void ConfigSaveAndLoadFromFileKeepEverySetting()
		{
			var config = new Config();
			// ReflectChanges keeps its default. Every other writable string gets characters that
			// need escaping in XML, and every writable bool becomes true.
			foreach (var property in typeof(Config).GetProperties().Where(p => p.CanWrite && p.Name != "ReflectChanges"))
				if (property.PropertyType == typeof(string))
					property.SetValue(config, property.Name + " & <hodnota>");
				else if (property.PropertyType == typeof(bool))
					property.SetValue(config, true);
			config.TextRedefinitions = new List<global::QI.LocalizedText> { new global::QI.LocalizedText { ID = "AIChatTitle", Text = "Asistent" } };
			config.HtmlFilter = new HtmlFilterConfig
			{
				FontFilterType = 2,
				ReplaceBefore = new List<ReplaceBefore> { new ReplaceBefore { RegEx = "a+", NewValue = "b" } },
				Remove = new List<Remove> { new Remove { Path = "//o:p", Deep = "1", Font = "11pt Calibri", FontStyle = "italic", Color = "#1F497D" } },
				ReplaceAfter = new List<ReplaceAfter> { new ReplaceAfter { OldValue = "&nbsp;", NewValue = " " } }
			};
			var file = Path.GetTempFileName();
			try
			{
				config.Save(file);
				using (var read = Config.LoadFromFile(file, false))
					Assert.Equal(JsonConvert.SerializeObject(config), JsonConvert.SerializeObject(read));
			}
			finally { File.Delete(file); }
		}
	}
}
