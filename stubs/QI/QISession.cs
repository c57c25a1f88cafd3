// Stand-in for the QI client library's session (the maker's; no package can be had). Every call goes
// as one JSON POST to the QI server that SetUrl names; the answer is what that server computed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CorePCL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QI.AppServerService;
using QI.DataModel;

namespace QI
{
	public class QISession
	{
		public enum ResultStatusEnum
		{
			Success = 0,
			ssOK = Success,
			ssInvalidSessionId = 1,
			ssError = 2
		}

		public class Result
		{
			public ResultStatusEnum Status { get; set; }
			public Exception Exception { get; set; }
		}

		public class FormResult : Result
		{
			public Form Form { get; set; }
		}

		/// <summary>The answer of the login and account calls.</summary>
		public class LoginResult : Result
		{
			public string Ticket { get; set; }
			public Configuration Configuration { get; set; }
			public string Login { get; set; }
			public string Password { get; set; }
			public int NewAccount { get; set; }
			public int Result { get; set; }
			public string Message { get; set; }
		}

		private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
		private static readonly object _logSync = new object();

		public QISession()
		{
			AttachmentManager = new AttachmentManager(this);
			LocalizationManager = new LocalizationManager(this);
		}

		/// <summary>Whether awaits inside the session resume on the caller's context.</summary>
		public bool ContinueWithCapturedContext { get; set; }
		public AppConfiguration Configuration { get; private set; } = new AppConfiguration();
		public FormCache FormCache { get; } = new FormCache();
		public AttachmentManager AttachmentManager { get; }
		public LocalizationManager LocalizationManager { get; }
		public string QIUrl { get; private set; }
		/// <summary>When set, every request and answer is appended to this file.</summary>
		public string CommunicationLogFileName { get; set; }
		public bool IsLogged => !string.IsNullOrEmpty(Configuration.SessionTicket);

		public void SetUrl(string url) => QIUrl = url;

		/// <summary>Reads the application configuration that the platform's storage keeps under "appConfig".</summary>
		public async Task InitConfiguration()
		{
			var storage = ServiceLocator.Instance.Resolve<IIsolatedStorage>();
			if (storage == null || !await storage.Exists("appConfig").ConfigureAwait(ContinueWithCapturedContext))
				return;
			using (var reader = new StreamReader(await storage.OpenRead("appConfig").ConfigureAwait(ContinueWithCapturedContext)))
				Configuration = JsonConvert.DeserializeObject<AppConfiguration>(reader.ReadToEnd()) ?? new AppConfiguration();
		}

		public async Task<LoginResult> LoginAsync(string login, string password, string extAppId, string extra)
		{
			var res = await CallAsync<LoginResult>("Login", new { Login = login, Password = password, ExtAppId = extAppId, Extra = extra });
			if (res.Status == ResultStatusEnum.Success)
			{
				Configuration.SessionTicket = res.Ticket;
				Configuration.SessionUserName = login;
				Configuration.SessionPassword = password;
				Configuration.SessionConfiguration = res.Configuration;
			}
			return res;
		}

		public Task<LoginResult> LoginNiaAsync(string wsLogin, string wsPassword, string extAppId, string loginId, string tokenXml) =>
			CallAsync<LoginResult>("LoginNia", new { WsLogin = wsLogin, WsPassword = wsPassword, ExtAppId = extAppId, LoginId = loginId, Token = tokenXml });

		public Task<LoginResult> LoginRegistrationRequest(string wsLogin, string wsPassword, string sex, string firstName, string surname, string login,
			string password, string mobile, string email, string partnerName, string contractNumber, string note) =>
			CallAsync<LoginResult>("LoginRegistration", new
			{
				WsLogin = wsLogin, WsPassword = wsPassword, Sex = sex, FirstName = firstName, Surname = surname, Login = login, Password = password,
				Mobile = mobile, Email = email, PartnerName = partnerName, ContractNumber = contractNumber, Note = note
			});

		public Task<LoginResult> LoginPasswordCheckRequest(string wsLogin, string wsPassword, string email) =>
			CallAsync<LoginResult>("LoginPasswordCheck", new { WsLogin = wsLogin, WsPassword = wsPassword, Email = email });

		public Task<LoginResult> LoginPasswordNewRequest(string wsLogin, string wsPassword, string email, string newPassword) =>
			CallAsync<LoginResult>("LoginPasswordNew", new { WsLogin = wsLogin, WsPassword = wsPassword, Email = email, NewPassword = newPassword });

		public Task<LoginResult> LoginPasswordRecoveryRequest(string wsLogin, string wsPassword, string email, string contractNumber) =>
			CallAsync<LoginResult>("LoginPasswordRecovery", new { WsLogin = wsLogin, WsPassword = wsPassword, Email = email, ContractNumber = contractNumber });

		/// <summary>Ends the ticket on the server; with clearUserCredentials the stored login and password go too.</summary>
		public async Task LogoutAsync(bool clearUserCredentials)
		{
			if (IsLogged)
				await CallAsync<Result>("Logout", null).ConfigureAwait(ContinueWithCapturedContext);
			Configuration.SessionTicket = null;
			if (clearUserCredentials)
			{
				Configuration.SessionUserName = null;
				Configuration.SessionPassword = null;
			}
		}

		public Task<FormResult> GetFormAsync(string pfpfid, string masterId, bool definition, bool data, string textFilter = null, string activeFilter = null) =>
			CallAsync<FormResult>("GetForm", new { PFPFID = pfpfid, MasterID = masterId, Definition = definition, Data = data, TextFilter = textFilter, ActiveFilter = activeFilter });

		public Task<FormResult> GetSelectFunctionAsync(string dspfid, string fieldName, Form form, Record record, string dataFilter, string activeFilter) =>
			CallAsync<FormResult>("GetSelectFunction", new { DSPFID = dspfid, FieldName = fieldName, Form = form, Record = record, DataFilter = dataFilter, ActiveFilter = activeFilter });

		public Task<FormResult> ExecuteSelectFunctionAsync(string dspfid, string fieldName, Form formData, Form selectionForm, string currentDSPFID,
			Record currentRecord, Record originalRecord) =>
			CallAsync<FormResult>("ExecuteSelectFunction", new
			{
				DSPFID = dspfid, FieldName = fieldName, Form = formData, SelectionForm = selectionForm, CurrentDSPFID = currentDSPFID,
				CurrentRecord = currentRecord, OriginalRecord = originalRecord
			});

		public Task<FormResult> ExecuteFunctionAsync(string pfpfid, Form formData, string dspfid, Record record) =>
			CallAsync<FormResult>("ExecuteFunction", new { PFPFID = pfpfid, Form = formData, DSPFID = dspfid, Record = record });

		public Task<FormResult> SetDataAsync(Form formData, bool silent) =>
			CallAsync<FormResult>("SetData", new { Form = formData, Silent = silent });

		public Task<FormResult> ProcessDataAsync(Form formData) =>
			CallAsync<FormResult>("ProcessData", new { Form = formData });

		/// <summary>
		/// Posts {Method, Ticket, Args} and reads {Result} or {Fault}. A fault comes back as a
		/// SoapException; the fault code InvalidSessionId gives ssInvalidSessionId.
		/// </summary>
		internal async Task<T> CallAsync<T>(string method, object args) where T : Result, new()
		{
			var request = JsonConvert.SerializeObject(new { Method = method, Ticket = Configuration.SessionTicket, Args = args });
			string answer;
			try
			{
				var response = await _http.PostAsync(QIUrl, new StringContent(request, Encoding.UTF8, "application/json")).ConfigureAwait(ContinueWithCapturedContext);
				answer = await response.Content.ReadAsStringAsync().ConfigureAwait(ContinueWithCapturedContext);
				WriteCommunicationLog(request, answer);
				if (!response.IsSuccessStatusCode)
					throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {answer}");
			}
			catch (Exception ex) when (!(ex is SoapException))
			{
				WriteCommunicationLog(request, ex.Message);
				return new T { Status = ResultStatusEnum.ssError, Exception = ex };
			}

			var json = JObject.Parse(answer);
			if (json["Fault"] is JObject fault)
			{
				var ex = new SoapException((string)fault["FaultString"], (string)fault["MainMsg"], (string)fault["DetailMsg"], (string)fault["LoginError"]);
				var status = "InvalidSessionId".Equals((string)fault["Code"]) ? ResultStatusEnum.ssInvalidSessionId : ResultStatusEnum.ssError;
				return new T { Status = status, Exception = ex };
			}
			var result = (json["Result"] as JObject)?.ToObject<T>() ?? new T();
			result.Status = ResultStatusEnum.Success;
			return result;
		}

		private void WriteCommunicationLog(string request, string answer)
		{
			var file = CommunicationLogFileName;
			if (string.IsNullOrEmpty(file))
				return;
			lock (_logSync)
				File.AppendAllText(file, $"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {QIUrl}{Environment.NewLine}>> {request}{Environment.NewLine}<< {answer}{Environment.NewLine}");
		}
	}

	/// <summary>The session's settings: who is signed in, with which ticket, and the configuration the server gave.</summary>
	public class AppConfiguration
	{
		public string SessionUserName { get; set; }
		public string SessionPassword { get; set; }
		public string SessionTicket { get; set; }
		public Configuration SessionConfiguration { get; set; }
		public bool DebugMode { get; set; }
	}

	/// <summary>The signed-in user's configuration, as the QI server answers it at login.</summary>
	public class Configuration
	{
		public string MainMenuID { get; set; }
		public string Language { get; set; }
		public string UserName { get; set; }
		public string OrganizationName { get; set; }
		public bool IsAIEnabled { get; set; }
		public List<LocalizedText> Texts { get; set; }
	}

	public class LocalizedText
	{
		[XmlAttribute]
		public string ID { get; set; }

		[XmlAttribute]
		public string Text { get; set; }
	}

	/// <summary>Texts of the user's session configuration, overridden by the application's own.</summary>
	public class LocalizationManager
	{
		private readonly QISession _session;
		private readonly Dictionary<string, string> _redefinitions = new Dictionary<string, string>();

		public LocalizationManager(QISession session) => _session = session;

		public void UpdateLocalizations(IEnumerable<LocalizedText> texts)
		{
			lock (_redefinitions)
				foreach (var text in texts)
					_redefinitions[text.ID] = text.Text;
		}

		public Dictionary<string, string> GetItems()
		{
			var items = new Dictionary<string, string>();
			foreach (var text in _session.Configuration.SessionConfiguration?.Texts ?? new List<LocalizedText>())
				items[text.ID] = text.Text;
			lock (_redefinitions)
				foreach (var text in _redefinitions)
					items[text.Key] = text.Value;
			return items;
		}

		public string GetText(string id) => GetItems().TryGetValue(id, out var text) ? text : null;
	}

	/// <summary>
	/// Form definitions kept in the platform's IIsolatedStorage (ServiceLocator), keyed by form and
	/// TimeStamp; each read hands out a fresh copy. Does nothing while IsEnabled is false.
	/// </summary>
	public class FormCache
	{
		private const string Folder = "Forms";
		public bool IsEnabled { get; set; } = true;

		private static IIsolatedStorage Storage => ServiceLocator.Instance.Resolve<IIsolatedStorage>();
		private static string Prefix(string pfpfid) => Regex.Replace(pfpfid ?? "", @"[^\w]", "_") + "@";
		private static string Name(string pfpfid, string timeStamp) => Prefix(pfpfid) + Regex.Replace(timeStamp ?? "", @"[^\w]", "_") + ".json";

		public async Task<Form> GetForm(string pfpfid, string timeStamp)
		{
			var key = Folder + "/" + Name(pfpfid, timeStamp);
			if (!IsEnabled || !await Storage.Exists(key))
				return null;
			using (var reader = new StreamReader(await Storage.OpenRead(key)))
				return JsonConvert.DeserializeObject<Form>(reader.ReadToEnd());
		}

		public async Task UpdateForm(string pfpfid, string timeStamp, Form form)
		{
			if (!IsEnabled)
				return;
			using (var writer = new StreamWriter(await Storage.Create(Folder + "/" + Name(pfpfid, timeStamp))))
				writer.Write(JsonConvert.SerializeObject(form));
		}

		/// <summary>Fresh data names the definition's current TimeStamp: definitions of other TimeStamps are dropped.</summary>
		public async Task UpdateFormData(string pfpfid, string masterId, Form data)
		{
			if (!IsEnabled || data == null)
				return;
			var current = Name(pfpfid, data.TimeStamp);
			foreach (var name in await Storage.GetNames(Folder) ?? new string[0])
				if (name.StartsWith(Prefix(pfpfid)) && name != current)
					await Storage.Delete(Folder + "/" + name);
		}
	}

	/// <summary>Files kept in Storage under a key until they are uploaded to the QI server.</summary>
	public class AttachmentManager
	{
		private readonly QISession _session;

		public AttachmentManager(QISession session) => _session = session;

		public IIsolatedStorage Storage { get; set; }

		public string CreateKey(string name, string id, string extension) => $"{name}_{id}{extension}";

		public async Task AddAttachmentByKey(Stream data, string key)
		{
			using (var stream = await Storage.Create(key))
				await data.CopyToAsync(stream);
		}

		public async Task<bool> UploadAttachment(string key)
		{
			byte[] data;
			using (var stream = await Storage.OpenRead(key))
			using (var ms = new MemoryStream())
			{
				await stream.CopyToAsync(ms);
				data = ms.ToArray();
			}
			var res = await _session.CallAsync<QISession.Result>("UploadAttachment", new { Key = key, Data = Convert.ToBase64String(data) });
			return res.Status == QISession.ResultStatusEnum.Success;
		}

		public Task<bool> DeleteAttachment(string key) => Storage.Delete(key);
	}
}

namespace QI.AppServerService
{
	/// <summary>A fault of the QI server.</summary>
	[Serializable]
	public class SoapException : Exception
	{
		public SoapException(string faultString, string mainMsg, string detailMsg, string loginError) : base(faultString ?? mainMsg)
		{
			FaultString = faultString;
			MainMsg = mainMsg;
			DetailMsg = detailMsg;
			Fault = new SoapFault { Detail = new SoapFaultDetail { LoginError = loginError } };
		}

		public string FaultString { get; }
		public string MainMsg { get; }
		public string DetailMsg { get; }
		public SoapFault Fault { get; }
	}

	public class SoapFault
	{
		public SoapFaultDetail Detail { get; set; }
	}

	public class SoapFaultDetail
	{
		public string LoginError { get; set; }
	}
}

namespace QI.ControlsSupport
{
	/// <summary>How HtmlFilter treats font styles (the FontFilterType setting).</summary>
	public enum HtmlFontFilterType
	{
		None = 0,
		Remove = 1,
		ReplaceWithStyles = 2
	}
}
