using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>
	/// Starts the program through start.sh on a copy of the site in a temporary folder, on free
	/// ports, and stops it (SIGTERM to start.sh, which stops all three) when the tests are done.
	/// </summary>
	public class Site : IDisposable
	{
		public static readonly string Root = FindRoot();
		private readonly Process _process;

		public Site()
		{
			Folder = Path.Combine(Path.GetTempPath(), "fenrivo-site-" + Guid.NewGuid().ToString("N"));
			CopySite(Path.Combine(Root, "002_FenrivoWebForms"), Folder);
			Port = FreePort();
			QIPort = FreePort();
			var info = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["SITE"] = Folder;
			info.EnvironmentVariables["PORT"] = Port.ToString();
			info.EnvironmentVariables["QI_PORT"] = QIPort.ToString();
			info.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
			_process = Process.Start(info);
			_process.OutputDataReceived += (s, e) => { };
			_process.ErrorDataReceived += (s, e) => { };
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
			var deadline = DateTime.UtcNow.AddSeconds(60);
			using (var http = new HttpClient())
			{
				while (!Answers(http))
				{
					if (DateTime.UtcNow > deadline || _process.HasExited)
						throw new Exception("The program did not start.");
					Thread.Sleep(500);
				}
			}
			// The first SSID makes the site's EncryptionKey, saved in WebForms.config before any Config override.
			using (var client = new Client(this))
				client.Call("GetTexts");
		}

		private bool Answers(HttpClient http)
		{
			try
			{
				return http.GetAsync(Url).Result.StatusCode == HttpStatusCode.OK;
			}
			catch (AggregateException)
			{
				return false;
			}
		}

		public string Folder { get; }
		public int Port { get; }
		public int QIPort { get; }
		public string Url => $"http://127.0.0.1:{Port}/";

		/// <summary>
		/// Sets one element of the copy's WebForms.config (added when missing) until disposed. Only
		/// controllers made afterwards, that is new clients, read it.
		/// </summary>
		public IDisposable Config(string element, string value)
		{
			var file = Path.Combine(Folder, "WebForms.config");
			var original = File.ReadAllText(file);
			var changed = Regex.Replace(original, $@"\s*<{element}>.*?</{element}>|\s*<{element} />", "", RegexOptions.Singleline);
			File.WriteAllText(file, changed.Replace("</Config>", $"  <{element}>{value}</{element}>\n</Config>"));
			return new Restore(() => File.WriteAllText(file, original));
		}

		private class Restore : IDisposable
		{
			private readonly Action _restore;
			public Restore(Action restore) => _restore = restore;
			public void Dispose() => _restore();
		}

		/// <summary>
		/// Writes a signed-in session to Sessions/&lt;session id&gt;.sav the way ControllerRegister saves it
		/// on shutdown, encrypted with the site's key.
		/// </summary>
		public void SaveSession(string sessionId, ControllerPersistenceData data)
		{
			var config = Fenrivo.WebForms.Config.LoadFromFile(Path.Combine(Folder, "WebForms.config"), false);
			Directory.CreateDirectory(Path.Combine(Folder, "Sessions"));
			using (var aes = new System.Security.Cryptography.RijndaelManaged { Key = Convert.FromBase64String(config.EncryptionKey), IV = Convert.FromBase64String(config.EncryptionIV) })
				data.SaveToFile(Path.Combine(Folder, "Sessions", sessionId + ".sav"), aes.CreateEncryptor());
		}

		/// <summary>Stops the QI server stand-in and starts a new one on the same port: tickets and changes are gone.</summary>
		public void RestartQIServer()
		{
			Process.Start("pkill", $"-f \"^mono .*QIServer.exe {QIPort} \"").WaitForExit();
			_restarted?.Kill();
			var server = Path.Combine(Root, "stubs", "QIServer", "bin");
			_restarted = Process.Start(new ProcessStartInfo("mono", $"\"{server}/QIServer.exe\" {QIPort} \"{server}/data.json\"") { UseShellExecute = false, RedirectStandardOutput = true });
			Assert.StartsWith("QI server", _restarted.StandardOutput.ReadLine());
		}

		private Process _restarted;

		public void Dispose()
		{
			_restarted?.Kill();
			Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
			_process.WaitForExit(10000);
			Directory.Delete(Folder, true);
		}

		private static string FindRoot()
		{
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "Fenrivo.WebForms.sln")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		private static void CopySite(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var file in Directory.GetFiles(from))
				if (!file.EndsWith(".log") && !file.EndsWith(".csproj"))
					File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (var dir in Directory.GetDirectories(from))
				if (!new[] { "obj", "src", "FormCache", "Sessions", "Favourites" }.Contains(Path.GetFileName(dir)))
					CopySite(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<Site>
	{
	}

	/// <summary>A browser: its own cookies (so its own ASP.NET session) and the newest SSID it was given.</summary>
	public class Client : IDisposable
	{
		private readonly HttpClient _http;
		private readonly CookieContainer _cookies = new CookieContainer();

		public Client(Site site)
		{
			_http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(site.Url) };
			Get("");
		}

		/// <summary>The ASP.NET session id that the start page gave this browser.</summary>
		public string SessionId => _cookies.GetCookies(_http.BaseAddress)["ASP.NET_SessionId"].Value;

		public string SSID { get; set; }

		public HttpResponseMessage Get(string path) => _http.GetAsync(path).Result;

		/// <summary>A POST to GetData/dataType; the SSID goes in X-WFSid when one is known.</summary>
		public HttpResponseMessage Post(string dataType, string body = "", string ssid = null) => Post(dataType, new StringContent(body, Encoding.UTF8, "application/json"), ssid);

		public HttpResponseMessage Post(string dataType, HttpContent content, string ssid = null)
		{
			var request = new HttpRequestMessage(HttpMethod.Post, "GetData/" + dataType) { Content = content };
			if ((ssid ?? SSID) != null)
				request.Headers.Add("X-WFSid", ssid ?? SSID);
			return _http.SendAsync(request).Result;
		}

		/// <summary>The JSON answer of a call; its SSID becomes the newest.</summary>
		public JObject Call(string dataType, string body = "")
		{
			var response = Post(dataType, body);
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			var text = response.Content.ReadAsStringAsync().Result;
			var json = text.Length == 0 ? new JObject() : JObject.Parse(text);
			if (json["SSID"] != null)
				SSID = (string)json["SSID"];
			return json;
		}

		/// <summary>A call whose body is JSON.</summary>
		public JObject Call(string dataType, JObject body) => Call(dataType, body.ToString());

		/// <summary>Signs in and keeps the SSID.</summary>
		public JObject Login(string login, string password) => Call("Login", $"[\"{login}\",\"{password}\"]");

		/// <summary>The message of the exception that the call answered.</summary>
		public string Error(string dataType, string body = "")
		{
			var json = Call(dataType, body);
			Assert.Equal("exception", (string)json["Type"]);
			return (string)json["Data"]["Message"];
		}

		public void Dispose() => _http.Dispose();
	}
}
