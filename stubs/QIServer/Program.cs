// Stand-in for the QI information-system server (a whole information system would outgrow its
// callers): a console program on loopback. It answers the QI client's JSON calls (POST ?act=soap),
// serves documents and pages by token, takes signature posts and attachment uploads, all computed
// from the request and the data file beside it. Tickets and changes live in memory.
// Usage: mono QIServer.exe <port> [data.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QIServer
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
			var server = new Server(JObject.Parse(File.ReadAllText(dataFile)));
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
			listener.Start();
			Console.WriteLine("QI server stand-in listening on " + listener.Prefixes.First());
			while (true)
			{
				var ctx = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => server.Handle(ctx));
			}
		}
	}

	/// <summary>A fault answered to the client: Code InvalidSessionId for an unknown ticket, else Error.</summary>
	internal class Fault : Exception
	{
		public Fault(string message, string loginError = null, string code = "Error") : base(message)
		{
			LoginError = loginError;
			Code = code;
		}

		public string LoginError { get; }
		public string Code { get; }
	}

	internal partial class Server
	{
		private readonly JObject _data;
		private readonly Dictionary<string, JObject> _tickets = new Dictionary<string, JObject>();

		public Server(JObject data) => _data = data;

		private IEnumerable<JObject> Users => _data["users"].Children<JObject>();

		public void Handle(HttpListenerContext ctx)
		{
			var query = ctx.Request.QueryString;
			string body;
			using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			try
			{
				lock (_data)
				{
					switch (query["act"])
					{
						case "soap":
							Answer(ctx, "application/json", Encoding.UTF8.GetBytes(Call(JObject.Parse(body)).ToString(Formatting.None)));
							break;
						case "doc":
							var doc = Document(query["token"]);
							Answer(ctx, (string)doc["contentType"], DocumentBytes(doc), (string)doc["fileName"]);
							break;
						case "page":
							UserOfTicket(query["cid"]);
							Answer(ctx, "text/html; charset=utf-8", DocumentBytes(Document(query["token"])));
							break;
						case "sign":
							Sign(query["token"], body);
							Answer(ctx, "text/plain", Encoding.UTF8.GetBytes("OK"));
							break;
						default:
							throw new Fault("Unknown act: " + query["act"]);
					}
				}
			}
			catch (Exception ex)
			{
				ctx.Response.StatusCode = 400;
				Answer(ctx, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
			}
		}

		private static void Answer(HttpListenerContext ctx, string contentType, byte[] body, string fileName = null)
		{
			ctx.Response.ContentType = contentType;
			if (fileName != null)
				ctx.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{fileName}\"");
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}

		/// <summary>{Method, Ticket, Args} gives {Result} or {Fault}.</summary>
		private JObject Call(JObject request)
		{
			var args = request["Args"] as JObject ?? new JObject();
			var ticket = (string)request["Ticket"];
			try
			{
				return new JObject { ["Result"] = Dispatch((string)request["Method"], ticket, args) };
			}
			catch (Fault fault)
			{
				return new JObject { ["Fault"] = new JObject { ["Code"] = fault.Code, ["FaultString"] = fault.Message, ["MainMsg"] = fault.Message, ["LoginError"] = fault.LoginError } };
			}
		}

		private JToken Dispatch(string method, string ticket, JObject args)
		{
			switch (method)
			{
				case "Login": return Login(args);
				case "Logout": _tickets.Remove(ticket ?? ""); return new JObject();
				case "LoginNia": return LoginNia(args);
				case "LoginRegistration": return LoginRegistration(args);
				case "LoginPasswordCheck": return LoginPasswordCheck(args);
				case "LoginPasswordNew": return LoginPasswordNew(args);
				case "LoginPasswordRecovery": return LoginPasswordRecovery(args);
			}
			UserOfTicket(ticket);
			switch (method)
			{
				case "GetForm": return GetForm(args);
				case "GetSelectFunction": return GetSelectFunction(args);
				case "ExecuteSelectFunction": return ExecuteSelectFunction(args);
				case "ExecuteFunction": return ExecuteFunction(args);
				case "SetData": return SetData(args);
				case "ProcessData": return ProcessData(args);
				case "UploadAttachment": return UploadAttachment(args);
				case "GetAIConfig": return new JObject { ["Areas"] = _data["aiAreas"]?.DeepClone() };
			}
			throw new Fault("Unknown method: " + method);
		}

		private JObject UserOfTicket(string ticket)
		{
			if (ticket == null || !_tickets.TryGetValue(ticket, out var user))
				throw new Fault("Invalid session id.", null, "InvalidSessionId");
			return user;
		}

		private JObject UserByLogin(string login) => Users.FirstOrDefault(u =>
			string.Equals((string)u["login"], login, StringComparison.OrdinalIgnoreCase) || string.Equals((string)u["email"], login, StringComparison.OrdinalIgnoreCase));

		private JObject UserByEmail(string email) => Users.FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));

		/// <summary>An account whose password is not set signs in with an empty one.</summary>
		private JObject Login(JObject args)
		{
			var user = UserByLogin((string)args["Login"]) ?? throw new Fault("Login failed: unknown user.", "UnknownUser");
			if (((string)user["password"] ?? "") != ((string)args["Password"] ?? ""))
				throw new Fault("Login failed: incorrect password.", "IncorrectPassword");
			var ticket = Guid.NewGuid().ToString("N");
			_tickets[ticket] = user;
			var configuration = (JObject)user["configuration"].DeepClone();
			configuration["Texts"] = _data["texts"]?.DeepClone();
			return new JObject { ["Ticket"] = ticket, ["Configuration"] = configuration };
		}

		/// <summary>The account calls are made with the registration account.</summary>
		private void CheckRegistrationAccount(JObject args)
		{
			var account = _data["registration"];
			if ((string)args["WsLogin"] != (string)account["login"] || (string)args["WsPassword"] != (string)account["password"])
				throw new Fault("Access denied: invalid registration account.", "InvalidAccount");
		}

		private JObject AccountResult(int result, string message) => new JObject { ["Result"] = result, ["Message"] = message };

		private JObject LoginNia(JObject args)
		{
			CheckRegistrationAccount(args);
			var user = Users.FirstOrDefault(u => (string)u["niaId"] == (string)args["LoginId"]) ?? throw new Fault("No account for this NIA identity.", "UnknownUser");
			return new JObject { ["Login"] = user["login"], ["Password"] = user["password"] };
		}

		private JObject LoginPasswordCheck(JObject args)
		{
			CheckRegistrationAccount(args);
			var user = UserByEmail((string)args["Email"]);
			if (user == null)
				return AccountResult(0, "Účet s tímto e-mailem neexistuje.");
			return string.IsNullOrEmpty((string)user["password"]) ? AccountResult(1, "Nastavte si heslo.") : AccountResult(0, "Heslo je nastaveno.");
		}

		private JObject LoginPasswordNew(JObject args)
		{
			CheckRegistrationAccount(args);
			var user = UserByEmail((string)args["Email"]);
			if (user == null || !string.IsNullOrEmpty((string)user["password"]))
				return AccountResult(0, "Heslo nelze nastavit.");
			user["password"] = (string)args["NewPassword"];
			return AccountResult(1, "Heslo bylo nastaveno.");
		}

		private JObject LoginPasswordRecovery(JObject args)
		{
			CheckRegistrationAccount(args);
			var user = UserByEmail((string)args["Email"]);
			if (user == null || (string)user["contractNumber"] != (string)args["ContractNumber"])
				return AccountResult(0, "E-mail a číslo smlouvy nepatří k jednomu účtu.");
			user["password"] = null;
			return AccountResult(1, "Heslo bylo zrušeno, nastavte si nové.");
		}

		private JObject LoginRegistration(JObject args)
		{
			CheckRegistrationAccount(args);
			var login = (string)args["Login"] ?? (string)args["Email"];
			if (UserByLogin(login) != null || UserByEmail((string)args["Email"]) != null)
				return new JObject { ["NewAccount"] = 0, ["Message"] = "Účet s tímto přihlašovacím jménem nebo e-mailem již existuje." };
			var configuration = (JObject)_data["newUserConfiguration"].DeepClone();
			configuration["UserName"] = $"{args["FirstName"]} {args["Surname"]}";
			((JArray)_data["users"]).Add(new JObject
			{
				["login"] = login, ["password"] = args["Password"], ["email"] = args["Email"], ["contractNumber"] = args["ContractNumber"],
				["mobile"] = args["Mobile"], ["configuration"] = configuration
			});
			return new JObject { ["NewAccount"] = 1, ["Message"] = "Účet byl vytvořen, můžete se přihlásit." };
		}
	}
}
