/*
 * Keeps one QI session per browser session for a web forms front end, and uses it to log in, fetch
 * and cache forms, send data, keep a user's favourites and encrypt IDs sent to the client.
 * GetCurrentController finds an instance by the request's ssid, then by ASP.NET session state or
 * the session cookie, and creates and registers a new one when allowed. Every async server call
 * captures HttpContext.Current before awaiting and restores it in a finally block. A call answered
 * with ssInvalidSessionId logs in again with the stored credentials and retries itself. The static
 * encryptor and decryptor transforms are shared by all instances and used under the _sync lock.
 */
using Fenrivo.WebForms.Common.DTO;
using CorePCL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using QI;
using Nito.AsyncEx;
using Dingo.Authentication.Nia;
using System.IO;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Hosting;
using QI.DataModel;
using System.Web.Management;
using QI.AppServerService;
using System.Security.Authentication;
using System.Threading;
using System.Net;

namespace Fenrivo.WebForms.QI
{
	public class Controller : IDisposable
	{
		/// <summary>
		/// Shared by all instances: it guards creating controllers, building the crypto algorithm
		/// and every use of the shared encryptor and decryptor transforms.
		/// </summary>
		private static readonly object _sync = new object();
		/// <summary>
		/// The underlying QI session. Every server call, credential, cache and localization in this
		/// class goes through it.
		/// </summary>
		private global::QI.QISession _session;

		internal static ShutdownWatcher ShutdownWatcher { get; } = new ShutdownWatcher();

		internal static ControllerRegister Register { get; } = new ControllerRegister();
		public static bool RunningInPortal { get; set; } = false;
		public static string ExtAppId { get; set; }
		public static string ConfigFile { get; set; }
		public static string UrlWsIs { get; set; }
		/// <summary>
		/// Base virtual folder for Exception.log and Debug.log. Outside the portal it is "~/".
		/// Inside the portal it is "~/Modules/QIWebForms/" when ConfigFile is empty, and otherwise
		/// the directory part of ConfigFile with a trailing slash.
		/// </summary>
		public static string RootDir { get { return RunningInPortal ? string.IsNullOrEmpty(ConfigFile) ? "~/Modules/QIWebForms/" : VirtualPathUtility.AppendTrailingSlash(Path.GetDirectoryName(ConfigFile) ?? "") : "~/"; } }
		public static Controller Current => GetCurrentController(null, true);

		/// <summary>
		/// Lookup order is: the ssid from the request, then Session["Controller"] when session
		/// state is available, otherwise the value of the configured session cookie looked up in
		/// Register. A new instance is created only when createNewIfNotExists is true, so
		/// WriteToLog passes false to avoid creating controllers while logging. When no context is
		/// available and nothing matches, the result is null.
		/// </summary>
		public static Controller GetCurrentController(HttpContext ctx = null, bool createNewIfNotExists = true)
		{
			string sessionId = null;
			if (ctx == null)
				ctx = HttpContextAccessor.HttpContext;
			// The X-WFSid header takes precedence over the wfsid request parameter. The register
			// is searched by ssid before any session lookup.
			var ssid = ctx?.Request.Headers["X-WFSid"] ?? ctx?.Request.Params["wfsid"];
			Controller instance = null;
			if (!string.IsNullOrEmpty(ssid))
			{
				instance = Register.GetInstanceBySSID(ssid);
			}
			if (instance == null)
			{
				if (ctx?.Session != null)
				{
					sessionId = ctx.Session.SessionID;
					instance = ctx.Session["Controller"] as Controller;
				}
				else
				{
					// Handlers without session state still get a controller: the cookie name comes
					// from the sessionState config section, and the raw cookie value serves as the
					// session id.
					var sessionStateSection = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");
					var cookieName = sessionStateSection.CookieName;
					sessionId = ctx?.Request.Cookies[cookieName]?.Value;
					instance = Register.GetInstanceBySessionId(sessionId);
				}
				if (instance == null && createNewIfNotExists)
				{
					// Session is checked again under the lock, so that two concurrent requests of
					// the same session do not each create and store their own controller.
					lock (_sync)
					{
						if (ctx?.Session != null)
						{
							instance = ctx.Session["Controller"] as Controller;
						}

						if (instance == null)
						{
							instance = new Controller();

							if (ctx?.Session != null)
							{
								instance.AspNetSessionId = ctx.Session.SessionID;
								// The barrier orders the AspNetSessionId write before the instance
								// is published in session state, so other threads see it fully
								// set.
								Thread.MemoryBarrier();
								ctx.Session["Controller"] = instance;
							}
							else
							{
								instance.AspNetSessionId = sessionId;
							}
							// Seeds the ssid list with this request's ssid, which may be null, so
							// CheckSessionID can match it later.
							instance.CurrentSSID = ssid;
							Register.AddInstance(instance, true);
						}
					}
				}
			}
			// Every successful lookup stamps the access time in UTC.
			if (instance != null)
				instance.LastAccess = DateTime.UtcNow;
			return instance;
		}

		/// <summary>
		/// Runs once per process before the first use of Controller. It restricts outgoing
		/// connections process-wide to TLS 1.2 and 1.3, registers the storage and system info
		/// services the QI library resolves through ServiceLocator, and starts logging.
		/// </summary>
		static Controller()
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			ServiceLocator.Instance.Register<IIsolatedStorage>(CreateIsolatedStorage());
			ServiceLocator.Instance.Register<ISystemInfoService>(new SystemInfo());
			Log.Instance.Init(new SystemDiagnosticsDebugLogger());
		}

		/// <summary>
		/// Returns a new file system storage on each call. It is also used to fill in missing
		/// attachment storage.
		/// </summary>
		private static IIsolatedStorage CreateIsolatedStorage()
		{
			return new FileSystemStorage();
		}

		/// <summary>
		/// Ten seconds in ticks, 10 × 10,000,000 = 100,000,000. An ssid older than this is accepted
		/// only while it is the newest one.
		/// </summary>
		private long _ssidValidityTicks = new TimeSpan(0, 0, 10).Ticks;
		private object _ssidLock = new object();

		/// <summary>
		/// Pairs of ssid and creation time in UTC ticks, kept in the order they were set, so the
		/// last entry is the current ssid.
		/// </summary>
		private List<(string ssid, long)> _ssids = new List<(string ssid, long)>();
		/// <summary>
		/// Private, so controllers come only from GetCurrentController. AsyncContext.Run blocks
		/// until InitConfiguration has finished, and HttpContext.Current is put back because
		/// running the async work can leave a different context on this thread.
		/// </summary>
		private Controller()
		{
			_session = new global::QI.QISession() { ContinueWithCapturedContext = true };
			var ctx = HttpContext.Current;
			try
			{
				AsyncContext.Run(() => _session.InitConfiguration());
			}
			finally
			{
				if (HttpContext.Current != ctx)
					HttpContext.Current = ctx;
			}

			// Assigning through the Config property also sets the communication log file and the
			// text redefinitions. This must happen after _session exists, because the setter
			// writes into it.
			Config = LoadConfig();
			_session.FormCache.IsEnabled = Config.UseFormCache;
			_session.SetUrl(Config.Server);
			WriteToLog($"Controller initialized. SessionId: {HttpContext.Current?.Session?.SessionID}, Url: {HttpContextAccessor.HttpContext?.Request?.Url}", false);
		}

		/// <summary>
		/// Reads ConfigFile, or ~/WebForms.config when ConfigFile is empty. An existing file is
		/// loaded, and in the portal an empty Server is filled from UrlWsIs. A missing file gives a
		/// new config: in the portal it points at UrlWsIs and is not saved; standalone it gets the
		/// default server address and is saved, so the file exists on the next load.
		/// </summary>
		public static Config LoadConfig()
		{
			Config config;
			var filename = HostingEnvironment.MapPath(string.IsNullOrEmpty(ConfigFile) ? "~/WebForms.config" : ConfigFile);
			if (File.Exists(filename))
			{
				config = Config.LoadFromFile(filename, true);
				if (string.IsNullOrEmpty(config.Server) && RunningInPortal)
					config.Server = UrlWsIs;
			}
			else
			{
				if (RunningInPortal)
				{
					config = new Config() { Server = UrlWsIs };
				}
				else
				{
					config = new Config() { Server = "https://qi.example/demo/cgi-bin/icdisp.exe?act=soap" };
					config.Save(filename);
				}
				config.ReflectChanges = true;
			}
			return config;
		}

		public Config Config
		{
			get => _config;
			set
			{
				_config = value;
				if (value != null)
				{
					// A name without ':' is taken as a virtual or relative path and mapped to a
					// physical one; a rooted path such as "C:\logs\qi.log" is used as given. An
					// empty name is passed through unchanged.
					var logName = value.QICommunicationLog;
					if (!string.IsNullOrEmpty(logName) && logName.IndexOf(':') == -1)
						logName = HostingEnvironment.MapPath(logName);
					_session.CommunicationLogFileName =  logName;

					// Redefinitions reach the localization manager only when the list has entries.
					// A null config leaves the session settings as they were.
					if (value.TextRedefinitions != null && value.TextRedefinitions.Count > 0)
						LocalizationManager.UpdateLocalizations(value.TextRedefinitions);
				}
			}
		}
		private Config _config;

		private FavouriteItems _favouriteItems;

		/// <summary>
		/// Created on the first PrepareLoginParams call and reused for later logins of the same
		/// controller.
		/// </summary>
		private string _clientGuid;

		public string AspNetSessionId { get; private set; }
		public DateTime LastAccess { get; set; }

		/// <summary>
		/// QI username for passthrough connection (portal)
		/// </summary>
		public string PortalLogin { get; set; }
		/// <summary>
		/// QI password for passthrough connection (portal)
		/// </summary>
		public string PortalPwd { get; set; }

		/// <summary>
		/// evaluated by the last ServiceRequest call in on Page.ProcessAjaxRequest method.
		/// </summary>
		public Common.DTO.Screen ClientScreen { get; set; } = null;

		internal global::QI.QISession QISession => _session;

        /// <summary>
        /// Created lazily on first access and then kept for the life of the controller.
        /// </summary>
        internal AIChatData AIChatData => _aiChatData ?? (_aiChatData = new AIChatData(this));
		AIChatData _aiChatData;

		internal IAICommunicationHandler AICommunicationHandler
		{
			get => _aiCommunicationHandler;
			set => _aiCommunicationHandler = value;
		}
		IAICommunicationHandler _aiCommunicationHandler;

        /// <summary>
        /// The user name, password and ticket live in the session's configuration. LoginInternal
        /// reads the first two back when it logs in again.
        /// </summary>
        public string SessionUserName
		{
			get => _session.Configuration.SessionUserName;
			internal set => _session.Configuration.SessionUserName = value;
		}

		public string SessionPassword
		{
			get => _session.Configuration.SessionPassword;
			internal set => _session.Configuration.SessionPassword = value;
		}

		public string SessionTicket
		{
			get => _session.Configuration.SessionTicket;
			internal set => _session.Configuration.SessionTicket = value;
		}

		internal global::QI.Configuration SessionConfiguration
		{
			get => _session.Configuration.SessionConfiguration;
			set => _session.Configuration.SessionConfiguration = value;
		}

		internal global::QI.AppConfiguration AppConfiguration => _session.Configuration;

		public string SessionQIUrl => _session.QIUrl;

		/// <summary>
		/// When the session's attachment manager has no storage yet, file system storage is
		/// assigned before it is returned.
		/// </summary>
		public global::QI.AttachmentManager AttachmentManager
		{
			get
			{
				var manager = _session.AttachmentManager;
				if (manager.Storage == null)
					manager.Storage = CreateIsolatedStorage();
				return manager;
			}
		}

		public object NiaAuthentication { get; set; }
		public object NiaActAsToken { get; set; }

		public global::QI.LocalizationManager LocalizationManager => _session.LocalizationManager;

		/// <summary>
		/// Set to UserPassword by a successful Login; LoginNia then overwrites it with Nia.
		/// </summary>
		public LoginType LoginType { get; private set; }


		/// <summary>
		/// This method prepares login params for login to QI.
		/// - ClientGUID: needed for document viewer functionality in portal. Generated with new GUID for each controller instance.
		/// - ClientVersion from controller's config.
		/// - WFClientURL: used by WF exe for redirect after IS session expiration. Must contain host and folder of IIS application.
		/// </summary>
		public string PrepareLoginParams()
		{
			// A configured version becomes a "ClientVersion=V;" segment; with no version the
			// segment is left out.
			string clientVersion = _config?.Version;
			if(!string.IsNullOrEmpty(clientVersion))
				clientVersion = $"ClientVersion={clientVersion};";

			var ctx = HttpContext.Current;
			// A missing piece of the request is logged but does not stop the call; WFClientURL is
			// then empty.
			if (ctx == null)
				WriteToLog("PrepareLoginParams: ctx is null");
			else if (ctx.Request == null)
				WriteToLog("PrepareLoginParams: ctx.Request is null");
			else if (ctx.Request.Url == null)
				WriteToLog("PrepareLoginParams: ctx.Request.Url is null");
			else if (ctx.Request.ApplicationPath == null)
				WriteToLog("PrepareLoginParams: ctx.Request.ApplicationPath is null");
			string wfUrl = ctx?.Request?.Url == null || ctx.Request.ApplicationPath == null ? "" : ctx.Request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.AppendTrailingSlash(ctx.Request.ApplicationPath);

			if (_clientGuid == null)
				_clientGuid = Guid.NewGuid().ToString();

			return $"ClientGUID={_clientGuid};ClientType=2;" + clientVersion + $"WFClientURL={wfUrl}";
		}
		
		/// <summary>
		/// Logs in with the given credentials and returns the success flag and the exception, if any.
		/// </summary>
		/// <returns></returns>
		public async Task<(bool success, Exception exception)> Login(string username, string password)
		{
			// In the portal, UrlWsIs may be set only after this controller was built, so an empty
			// server address makes it reload the config and reapply the URL before logging in.
			if (RunningInPortal && string.IsNullOrEmpty(Config.Server))
			{
				Config = LoadConfig();
				_session.SetUrl(Config.Server);
			}
			// A static ExtAppId overrides the value in the config.
			var extAppId = ExtAppId ?? Config.ExtAppId;

			WriteToLog($"Calling Login for user: {username}, ExtAppId: {extAppId}, SessionId: {HttpContext.Current?.Session?.SessionID}");

			var ctx = HttpContext.Current;
			try
			{
				// An existing login is ended first, with its credentials cleared, before logging
				// in as the given user.
				if (_session.IsLogged)
					await Logout(true);
				SetCurrentContext(ctx);

				var extra = PrepareLoginParams();

				var loginResult = await _session.LoginAsync(username, password, extAppId, extra);

				// Only ssOK counts as success. A server exception is logged and returned, not
				// thrown.
				var res = loginResult.Status == global::QI.QISession.ResultStatusEnum.ssOK;
				if (res)
				{
					LoginType = LoginType.UserPassword;
					// Favourites are loaded per user name only after a successful login. Until
					// then _favouriteItems is null, so the favourites methods need a logged-in
					// controller.
					_favouriteItems = FavouriteItems.LoadFromFile(SessionUserName);
				}
				if (loginResult.Exception != null)
					WriteToLog(loginResult.Exception);
				return (res, loginResult.Exception);
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Logs in again with the credentials kept in the session configuration. Logout(false)
		/// keeps them, so SessionUserName is still set afterwards. With no stored user name, or
		/// when that login fails, it throws an AuthenticationException with an empty message
		/// wrapping the login exception; WriteToLog(Exception) skips such exceptions.
		/// </summary>
		public async Task LoginInternal()
		{
			var ctx = HttpContext.Current;
			if (_session.IsLogged)
				await Logout(false).ConfigureAwait(true);
			SetCurrentContext(ctx);
			(bool success, Exception exception) res = (false, null);
			if (!string.IsNullOrEmpty(SessionUserName))
			{
				res = await Login(SessionUserName, SessionPassword).ConfigureAwait(true);
				if (res.success)
					return;
			}

			throw new AuthenticationException(string.Empty, res.exception);
		}

		/// <summary>
		/// Works in two steps. The web service login maps the given token to a QI login and
		/// password, and those are then used for a normal Login. If the first step fails, its
		/// exception is returned and Login is never called.
		/// </summary>
		public async Task<(bool success, Exception exception)> LoginNia(string wsLogin, string wsPwd, string loginId, string tokenXml)
		{
			var extAppId = ExtAppId ?? Config.ExtAppId;
			var ctx = HttpContext.Current;
			try
			{
				var loginResult = await _session.LoginNiaAsync(wsLogin, wsPwd, extAppId, loginId, tokenXml);
				if (loginResult.IsOK())
				{
					Nia.Log($"_session.LoginNiaAsync OK, calling Login with UserName: {loginResult.Login}." + "\n");
					var (success, ex) = await Login(loginResult.Login, loginResult.Password);
					if (success)
					{
						LoginType = LoginType.Nia;

						Nia.Log($"Login OK." + "\n");
					}
					else
						Nia.Log($"Login failed : {ex?.Message}" + "\n");

					return (success, ex);
				}
				return (false, loginResult.Exception);

			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Success requires ssOK together with NewAccount == 1; the server message then becomes the
		/// result's Data. Any other outcome throws the server's exception if there is one, else a
		/// plain Exception carrying the server message.
		/// </summary>
		public async Task<Common.DTO.DataDTO> LoginRegistrationRequest(string wsLogin, string wsPwd, string sex, string firstName, string surname, string login, string password, string mobile, string email, string partnerName, string contractNumber)
		{
			var ctx = HttpContext.Current;
			try
			{
				var loginResult = await _session.LoginRegistrationRequest(wsLogin, wsPwd, sex, firstName, surname, login, password, mobile, email, partnerName, contractNumber, null).ConfigureAwait(true);
				Common.DTO.DataDTO res = new Common.DTO.DataDTO();
				if (loginResult.Status == QISession.ResultStatusEnum.ssOK && loginResult.NewAccount == 1)
				{
					res.Data = loginResult.Message;
				}
				else
				{
					if (loginResult.Exception != null)
						throw loginResult.Exception;
					throw new Exception(loginResult.Message);
				}
				return res;                                
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Passes the server's status, result code and message through unchanged and throws nothing
		/// itself.
		/// </summary>
		public async Task<(bool success, int result, string message)> LoginPasswordCheck(string wsLogin, string wsPwd, string email)
		{
			var ctx = HttpContext.Current;
			try
			{
				var loginResult = await _session.LoginPasswordCheckRequest(wsLogin, wsPwd, email).ConfigureAwait(true);
				return (loginResult.IsOK(), loginResult.Result, loginResult.Message);
			}
			finally
			{
				SetCurrentContext(ctx);
			}

		}

		/// <summary>
		/// Like LoginPasswordCheck, but it also returns the server exception instead of throwing
		/// it.
		/// </summary>
		public async Task<(bool success, int result, string message, Exception exception)> LoginPasswordNew(string wsLogin, string wsPwd, string email, string newPassword)
		{
			var ctx = HttpContext.Current;
			try
			{
				var res = await _session.LoginPasswordNewRequest(wsLogin, wsPwd, email, newPassword).ConfigureAwait(true);
				return (res.IsOK(), res.Result, res.Message, res.Exception);
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		public async Task<(bool success, int result, string message, Exception exception)> LoginPasswordRecovery(string wsLogin, string wsPwd, string email, string contractNumber)
		{
			var ctx = HttpContext.Current;
			try
			{
				var res = await _session.LoginPasswordRecoveryRequest(wsLogin, wsPwd, email, contractNumber).ConfigureAwait(true);
				return (res.IsOK(), res.Result, res.Message, res.Exception);
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Relogin paths pass false so the stored user name and password survive for the next
		/// login.
		/// </summary>
		public async Task Logout(bool clearUserCredentials = true)
		{
			WriteToLog($"Logout called. User: {SessionUserName ?? PortalLogin}, SessionId: {HttpContext.Current?.Session?.SessionID}");
			var ctx = HttpContext.Current;
			try
			{
				await _session.LogoutAsync(clearUserCredentials).ConfigureAwait(true);
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		public bool IsLogged()
		{
			return _session.IsLogged;
		}

		/// <summary>
		/// Returns main menu structure.
		/// </summary>
		/// <returns></returns>
		public async Task<Form> GetMainMenu()
		{
			var ctx = HttpContext.Current;
			try
			{
				if (!IsLogged())
					await LoginInternal().ConfigureAwait(true);
				var ret = await GetForm(_session.Configuration.SessionConfiguration.MainMenuID).ConfigureAwait(true);
				return ret;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Requests form from server, manages local cache and merge the results.
		/// </summary>
		/// <param name="pfpfid"></param>
		/// <param name="masterId"></param>
		/// <param name="filter"></param>
		/// <returns></returns>
		public async Task<Form> GetForm(string pfpfid, string masterId = null, string filter = null)
		{
			var ctx = HttpContext.Current;
			try
			{
				if (!IsLogged())
				{
					await LoginInternal().ConfigureAwait(true);
					SetCurrentContext(ctx);
				}

				Form result = null;
				var formDataResult = await _session.GetFormAsync(pfpfid, masterId, false, true, filter).ConfigureAwait(true);
				// Each await is followed by restoring the captured context, so the code after it
				// runs with the request's HttpContext.Current.
				SetCurrentContext(ctx);
				if (formDataResult.IsOK())
				{
					await _session.FormCache.UpdateFormData(pfpfid, masterId, formDataResult.Form).ConfigureAwait(true);
					SetCurrentContext(ctx);
					result = await _session.FormCache.GetForm(pfpfid, formDataResult.Form.TimeStamp).ConfigureAwait(true);
					SetCurrentContext(ctx);
					if (result == null)
					{
						var formResult = await _session.GetFormAsync(pfpfid, masterId, true, false, filter).ConfigureAwait(true);
						SetCurrentContext(ctx);
						if (formResult.IsOK())
						{
							await _session.FormCache.UpdateForm(pfpfid, formDataResult.Form.TimeStamp, formResult.Form).ConfigureAwait(true);
							SetCurrentContext(ctx);
							result = formResult.Form;
						}
						else CheckException(formResult);
					}

					if (result != null)
					{
						// Filters are not merged, so the filters of the definition object are
						// kept.
						FormHelper.MergeDataModules(result.DataModule, formDataResult.Form.DataModule, mergeFilters: false);
					}
				}
				else if (formDataResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					result = await GetForm(pfpfid, masterId, filter);
					SetCurrentContext(ctx);
				}
				else CheckException(formDataResult);

				return result;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Request the given form definition from the Information System.
		/// </summary>
		/// <param name="pfpfid">ID of the PF definition to get.</param>
		/// <param name="masterid">ID of the master record for detail pages.</param>
		/// <returns>Form definition.</returns>
		public async Task<Form> GetFormDefinition(string pfpfid, string masterid = null, string textFilter = null, string activeFilter = null)
		{
			return await GetFormPart(pfpfid, masterid, true, textFilter, activeFilter);
		}

		/// <summary>
		/// Requests from the Information System the given form data.
		/// </summary>
		/// <param name="pfpfid">ID of the PF defnitions to get.</param>
		/// <param name="masterid">ID of the master record for detail pages.</param>
		/// <returns>Form data.</returns>
		public async Task<Form> GetFormData(string pfpfid, string masterid = null, string textFilter = null, string activeFilter = null)
		{
			return await GetFormPart(pfpfid, masterid, false, textFilter, activeFilter);
		}

		/// <summary>
		/// Makes a single request for either the definition or the data: definition=true asks for
		/// the definition only, false for the data only. The form cache is not used. Failure
		/// handling is the same as in GetForm.
		/// </summary>
		public async Task<Form> GetFormPart(string pfpfid, string masterid = null, bool definition = true, string textFilter = null, string activeFilter = null)
		{
			var ctx = HttpContext.Current;
			try
			{
				Form result = null;

				if (!IsLogged())
					await LoginInternal();

				var formResult = await _session.GetFormAsync(pfpfid, masterid, definition, !definition, textFilter, activeFilter).ConfigureAwait(true);
				SetCurrentContext(ctx);
				if (formResult.IsOK())
					result = formResult.Form;
				else if (formResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					result = await GetFormPart(pfpfid, masterid, definition, textFilter, activeFilter).ConfigureAwait(true);
					SetCurrentContext(ctx);
				}
				else CheckException(formResult);
				return result;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Unlike GetForm and GetFormPart, this does not log in first. It relies on the
		/// invalid-session status to trigger LoginInternal and a retry.
		/// </summary>
		public async Task<Form> GetSelectFunctionAsync(string DSPFID, string fieldName, Form form, Record originalRecord, string dataFilter, string activeFilter)
		{
			var ctx = HttpContext.Current;
			try
			{
				Form result = null;
				var formResult = await _session.GetSelectFunctionAsync(DSPFID, fieldName, form, originalRecord, dataFilter, activeFilter).ConfigureAwait(true);
				SetCurrentContext(ctx);
				if (formResult.IsOK())
					result = formResult.Form;
				else if (formResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					result = await GetSelectFunctionAsync(DSPFID, fieldName, form, originalRecord, dataFilter, activeFilter).ConfigureAwait(true);
					SetCurrentContext(ctx);
				}
				else CheckException(formResult);
				return result;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Returns the server's form on success. On an invalid session it logs in again and runs
		/// the whole call once more. Other failures rethrow the server exception or return null.
		/// </summary>
		public async Task<Form> ExecuteSelectFunctionAsync(string DSPFID, string fieldName, Form formData, Form selectionForm, string currentDSPFID, Record currentSelectionRecord, Record originalRecord)
		{
			var ctx = HttpContext.Current;
			try
			{
				var formResult = await _session.ExecuteSelectFunctionAsync(DSPFID, fieldName, formData, selectionForm, currentDSPFID, currentSelectionRecord, originalRecord);
				SetCurrentContext(ctx);
				if (formResult.IsOK())
					return formResult.Form;
				if (formResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					var res = await ExecuteSelectFunctionAsync(DSPFID, fieldName, formData, selectionForm, currentDSPFID, currentSelectionRecord, originalRecord);
					SetCurrentContext(ctx);
					return res;
				}
				else CheckException(formResult);
				return null;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Calls a server funtion and updates the form fields. This method send just modified edit table fields to the server.
		/// </summary>
		/// <param name="PFPFID">ID of the form definition.</param>
		/// <param name="formData">Form.</param>
		/// <param name="DSPFID">ID of the detail form device definition to be retrieved.</param>
		/// <returns>Form data.</returns>
		public async Task<Form> ExecuteFunctionAsync(string PFPFID, Form formData, string DSPFID, Record record)
		{
			var ctx = HttpContext.Current;
			try
			{
				var formResult = await _session.ExecuteFunctionAsync(PFPFID, formData, DSPFID, record);
				SetCurrentContext(ctx);
				if (formResult.IsOK())
					return formResult.Form;
				if (formResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					return await ExecuteFunctionAsync(PFPFID, formData, DSPFID, record);
				}
				else CheckException(formResult);
				return null;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Sends the form data to the server.
		/// </summary>
		/// <param name="formData">Form.</param>
		/// <returns>Form.</returns>
		public async Task<Form> SetData(Form formData, bool silent = false)
		{
			var ctx = HttpContext.Current;
			try
			{
				var formResult = await _session.SetDataAsync(formData, silent);
				SetCurrentContext(ctx);
				if (formResult.IsOK())
					return formResult.Form;
				if (formResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					return await SetData(formData, silent);
				}
				else CheckException(formResult);
				return null;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// Follows the same success, relogin and retry, or rethrow pattern as SetData.
		/// </summary>
		public async Task<Form> ProcessData(Form formData)
		{
			var ctx = HttpContext.Current;
			try
			{
				var formResult = await _session.ProcessDataAsync(formData);
				SetCurrentContext(ctx);
				if (formResult.IsOK())
					return formResult.Form;
				if (formResult.Status == QISession.ResultStatusEnum.ssInvalidSessionId)
				{
					await LoginInternal();
					SetCurrentContext(ctx);
					return await ProcessData(formData);
				}
				else CheckException(formResult);
				return null;
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		#region Favourites
		/// <summary>
		/// Get a list of all favourite links.
		/// </summary>
		/// <returns>List of all favourite links.</returns>
		public Task<List<FavouriteItem>> GetFavouriteItems()
		{
			// Returns the live list held by the favourites object, not a copy, so changes by the
			// caller reach the stored collection.
			return Task.FromResult(_favouriteItems.Items);
		}

		/// <summary>
		/// Replaces all favourite items in the list.
		/// </summary>
		/// <param name="items"></param>
		public void SetFavouriteItems(List<FavouriteItem> items)
		{
			// Copies the given list so that later changes by the caller do not alter the stored
			// items, then saves.
			_favouriteItems.Items = new List<FavouriteItem>(items);
			_favouriteItems.Save();
		}

		/// <summary>
		/// Add a new favourite item to the collection.
		/// </summary>
		/// <param name="formID">DSPFID of the form definition.</param>
		/// <param name="formCaption">Caption of the form.</param>
		/// <param name="masterID">Specifies a master record.</param>
		/// <param name="masterCaption">Caption of the master record.</param>
		/// <returns>List of all favourite links.</returns>
		public Task<List<FavouriteItem>> AddFavouriteItem(string formID, string formCaption, string masterID, string masterCaption)
		{
			var item = new FavouriteItem { FormID = formID, FormCaption = formCaption, MasterID = masterID, MasterCaption = masterCaption };
			return AddFavouriteItem(item);
		}
		/// <summary>
		/// Add a new favourite item to the collection.
		/// </summary>
		/// <param name="item"></param>
		/// <returns>List of all favourite links.</returns>
		public Task<List<FavouriteItem>> AddFavouriteItem(FavouriteItem item)
		{
			var fi = _favouriteItems;
			// Items count as duplicates when both FormID and MasterID match; captions are not
			// compared. A duplicate is ignored and nothing is saved.
			if (!fi.Items.Exists(i => i.FormID == item.FormID && i.MasterID == item.MasterID))
			{
				fi.Items.Add(item);
				fi.Save();
			}
			return Task.FromResult(fi.Items);
		}
		/// <summary>
		/// Remove a favourite item from the collection.
		/// </summary>
		/// <param name="formID">DSPFID of the form definition.</param>
		/// <param name="masterID">Specifies a master record.</param>
		/// <returns>List of all favourite links.</returns>
		public Task<List<FavouriteItem>> RemoveFavouriteItem(string formID, string masterID)
		{
			// Only FormID and MasterID matter for removal, so the captions stay empty.
			return RemoveFavouriteItem(new FavouriteItem { FormID = formID, MasterID = masterID });
		}
		/// <summary>
		/// Remove a favourite item from the collection.
		/// </summary>
		/// <param name="item"></param>
		/// <returns>List of all favourite links.</returns>
		public Task<List<FavouriteItem>> RemoveFavouriteItem(FavouriteItem item)
		{
			var fi = _favouriteItems;
			// Removes every matching entry and saves, even when nothing matched.
			fi.Items.RemoveAll(i => i.FormID == item.FormID && i.MasterID == item.MasterID);
			fi.Save();
			return Task.FromResult(fi.Items);
		}
		#endregion

		/// <summary>
		/// Rethrows the server exception with its original stack trace preserved. With no exception
		/// it does nothing, and callers then return null.
		/// </summary>
		private void CheckException(global::QI.QISession.FormResult formResult)
		{
			if (formResult.Exception != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(formResult.Exception).Throw();
		}

		/// <summary>
		/// The getter returns the newest ssid, or null when none was set. The setter drops entries
		/// older than ten seconds, appends the new one and swaps in the new list. Example: with
		/// ssids set at 0 s and 4 s, setting one at 12 s gives a cutoff of 2 s, so the 0 s entry
		/// goes and the 4 s entry stays.
		/// </summary>
		public string CurrentSSID
		{
			get
			{
				lock (_ssidLock)
				{
					if (_ssids.Count == 0)
						return null;
					return _ssids[_ssids.Count - 1].ssid;
				}
			}
			set
			{
				lock (_ssidLock)
				{
					var now = DateTime.UtcNow.Ticks;
					var old = now - _ssidValidityTicks;
					//remove all old ssids
					var ssids = _ssids.Where(a => a.Item2 >= old).ToList();
					ssids.Add((value, now));
					_ssids = ssids;
				}
			}
		}

		/// <summary>
		/// The newest ssid is valid whatever its age. An older ssid stays valid for ten seconds
		/// after it was set, and is removed once found expired. Calling CurrentSSID here takes
		/// _ssidLock again, which works because Monitor locks are reentrant on the same thread.
		/// </summary>
		public bool CheckSessionID(string sessionID)
		{
			lock (_ssidLock)
			{
				if (_ssids.Count == 0)
					return false;
				if (sessionID == CurrentSSID)
					return true;

				var ss = _ssids.FirstOrDefault(a => a.ssid == sessionID);
				// FirstOrDefault returns the default tuple (null, 0) when nothing matches, so that
				// value means the ssid is unknown.
				if (ss == (null, 0))
					return false;

				var now = DateTime.UtcNow.Ticks;
				if (ss.Item2 < (now - _ssidValidityTicks))
				{
					_ssids.Remove(ss);
					return false;
				}

				return true;
			}
		}



		/// <summary>
		/// Writes the exception and each inner exception, with its type, the request URL, the
		/// current user and the stack trace, to Exception.log. The controller is looked up without
		/// creating one, and reading the URL is guarded because touching the request can throw.
		/// SOAP faults log their main message, detail message and fault string instead of Message.
		/// </summary>
		public static void WriteToLog(Exception ex)
		{
			// AuthenticationException is the expected failure of LoginInternal, so it is not
			// logged.
			if (ex is AuthenticationException)
				return;
			StringBuilder sb = new StringBuilder();
			string url = "";
			try
			{
				url = HttpContextAccessor.HttpContext?.Request?.Url?.ToString() ?? "";
			}
			catch (Exception)
			{
			}

			while (ex != null)
			{
				var c = GetCurrentController(null, false);
				sb.AppendLine($"Exception {ex.GetType().Name}. Url: {url}{Environment.NewLine}. User: {c?.SessionUserName ?? c?.PortalLogin}");
				if (ex is SoapException soapEx)
				{
					sb.AppendLine("MainMSG: " + soapEx.MainMsg);
					sb.AppendLine("DetailMSG: " + soapEx.DetailMsg);
					sb.AppendLine("FaultString: " + soapEx.FaultString);
				}
				else
					sb.AppendLine(ex.Message);
				sb.AppendLine(ex.StackTrace);
				ex = ex.InnerException;
				if (ex != null)
					sb.AppendLine("inner exception -------------------------------------------");
			}
			WriteToLog(sb.ToString(), true);

		}

		static object _syncLogException = new object(), _syncLogDebug = new object();
		/// <summary>
		/// Exception.log is always appended to and created if needed. Debug.log is written only
		/// when the file already exists, so creating it turns debug logging on. Each file has its
		/// own lock, so writers of one file do not wait for the other. Failures are swallowed so
		/// logging can never break a request.
		/// </summary>
		public static void WriteToLog(string contents, bool isException = false)
		{
			object syncObj = _syncLogDebug;
			try
			{
				string filepath;
				if (isException)
				{
					filepath = HostingEnvironment.MapPath(RootDir + "Exception.log");
					syncObj = _syncLogException;
				}
				else
				{
					filepath = HostingEnvironment.MapPath(RootDir + "Debug.log");
					if (!File.Exists(filepath))
						return;
				}

				lock (syncObj)
				{
					// Each entry starts with a separator line carrying the local time, followed by
					// the contents.
					File.AppendAllLines(filepath, new string[] { "------------ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), contents });
				}
			}
			//just swallow log failures
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Executes action with prepared HttpContext.Current and cleaning up afterwards.
		/// </summary>
		public static T ExecWithContext<T>(Func<T> act)
		{
			var ctx = HttpContext.Current;
			try
			{
				return act.Invoke();
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}
		/// <summary>
		/// Executes action with prepared HttpContext.Current and cleaning up afterwards.
		/// </summary>
		public static async Task ExecWithContextAsync(Func<Task> act)
		{
			var ctx = HttpContext.Current;
			try
			{
				await act.Invoke();
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}
		/// <summary>
		/// Executes action with prepared HttpContext.Current and cleaning up afterwards.
		/// </summary>
		public static async Task<T> ExecWithContextAsync<T>(Func<Task<T>> act)
		{
			var ctx = HttpContext.Current;
			try
			{
				return await act.Invoke();
			}
			finally
			{
				SetCurrentContext(ctx);
			}
		}

		/// <summary>
		/// On first use with no key in the config, it generates a key and IV, stores both as base64
		/// and saves the config, so IDs encrypted now can be decrypted after a restart. Otherwise
		/// the stored key and IV are loaded. Either way the shared transforms are replaced with
		/// fresh ones from the new algorithm.
		/// </summary>
		private static SymmetricAlgorithm CreateCryptoAlg(Config config)
		{
			SymmetricAlgorithm result = null;
			lock (_sync)
			{
				result = new RijndaelManaged();
				if (string.IsNullOrEmpty(config.EncryptionKey))
				{
					result.GenerateKey();
					result.GenerateIV();
					config.EncryptionKey = Convert.ToBase64String(result.Key);
					config.EncryptionIV = Convert.ToBase64String(result.IV);
					config.Save();
				}
				else
				{
					result.Key = Convert.FromBase64String(config.EncryptionKey);
					result.IV = Convert.FromBase64String(config.EncryptionIV);
				}
				_encryptor = result.CreateEncryptor();
				_decryptor = result.CreateDecryptor();
			}
			return result;
		}

		private static ICryptoTransform _encryptor;
		/// <summary>
		/// forceNew returns a fresh transform that is not cached. Otherwise it returns the shared
		/// transform, building one from the config when none exists. Only a reusable transform is
		/// cached, and CompareExchange leaves an already stored one in place. With no cached
		/// transform and no config, the result is null.
		/// </summary>
		internal static ICryptoTransform GetEncryptor(Config config = null, bool forceNew = false)
		{
			if (forceNew && config != null)
				return CreateCryptoAlg(config).CreateEncryptor();
			ICryptoTransform result = _encryptor;
			if (result == null && config != null)
			{
				result = CreateCryptoAlg(config).CreateEncryptor();
				if (result.CanReuseTransform)
					Interlocked.CompareExchange(ref _encryptor, result, null);
			}
			return result;
		}

		private static ICryptoTransform _decryptor;
		internal static ICryptoTransform GetDecryptor(Config config = null, bool forceNew = false)
		{
			if (forceNew && config != null)
				return CreateCryptoAlg(config).CreateDecryptor();
			ICryptoTransform result = _decryptor;
			if (result == null && config != null)
			{
				result = CreateCryptoAlg(config).CreateDecryptor();
				if (result.CanReuseTransform)
					Interlocked.CompareExchange(ref _decryptor, result, null);
			}
			return result;
		}

		/// <summary>
		/// Encrypt ID
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public string EncryptID(string data)
		{
			if (string.IsNullOrEmpty(data))
				return data;
			string[] ids = data.Split(',');
			if (ids.Length == 1)
				return Encrypt(data);
			return Encrypt(Config, ids[0]) + "," + Encrypt(Config, ids[1]);
		}

		/// <summary>
		/// This function will encrypt the original string according to the key stored on server
		/// </summary>
		/// <param name="data">string to be encrypted</param>
		/// <returns>encrypted string</returns>
		public string Encrypt(string data)
		{
			return Encrypt(Config, data);
		}
		/// <summary>
		/// This function will encrypt the original string according to the key stored on server
		/// </summary>
		/// <param name="data">string to be encrypted</param>
		/// <returns>encrypted string</returns>
		public static string Encrypt(Config config, string data)
		{
			if (!(config?.EncryptIDs ?? true))
				return data;

			if (string.IsNullOrEmpty(data))
				return data;

			string result;
			while (true)
			{
				var encryptor = GetEncryptor(config);
				try
				{
					// The shared transform serves one thread at a time.
					lock (_sync)
					using (var ms = new MemoryStream())
					using (var stream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
					{
						using (var sw = new StreamWriter(stream, Encoding.UTF8))
						{
							sw.Write(data);
						}
						result = Convert.ToBase64String(ms.ToArray());
					}
				}
				catch (NullReferenceException)
				{
					_encryptor = null;
					result = null;
					continue;
				}
				catch (CryptographicException)
				{
					_encryptor = null;
					result = null;
					continue;
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Dencrypt ID
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public string DecryptID(string data)
		{
			if (string.IsNullOrEmpty(data) || data.IsID())
				return data;
			string[] ids = data.Split(',');
			if (ids.Length == 1)
				return Decrypt(data);
			var ids0 = Decrypt(Config, ids[0]);
			if (ids0 == null)
				return null;
			var ids1 = Decrypt(Config, ids[1]);
			if (ids1 == null)
				return null;
			return ids0 + "," + ids1;
		}

		/// <summary>
		/// This function will decrypt the encrypted string according to the key stored on server
		/// </summary>
		/// <param name="data">string to be decrypted</param>
		/// <returns>decrypted string</returns>
		public string Decrypt(string data)
		{
			if (string.IsNullOrEmpty(data) || data.IsID())
				return data;
			if (data.IndexOf(',') > -1)
				return DecryptID(data);
			return Decrypt(Config, data);
		}

		/// <summary>
		/// This function will decrypt the encrypted string according to the key stored on server
		/// </summary>
		/// <param name="data">string to be decrypted</param>
		/// <returns>decrypted string</returns>
		public static string Decrypt(Config config, string data)
		{
			if (!(config?.EncryptIDs ?? true))
				return data;

			if (string.IsNullOrEmpty(data) || data.IsID())
				return data;

			string result = null;
			byte[] buff;
			try
			{
				buff = Convert.FromBase64String(data);
			}
			catch (FormatException)
			{
				return data;
			}

			bool origKey = false;
			while (true)
			{
				var decryptor = GetDecryptor(config);
				try
				{
					// The shared transform serves one thread at a time.
					lock (_sync)
					using (var ms = new MemoryStream(buff))
					using (var stream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
					using (var sr = new StreamReader(stream, Encoding.UTF8))
					{
						result = sr.ReadToEnd();
					}
				}
				catch (NullReferenceException)
				{
					if (origKey)
						break;
					_decryptor = null;
					origKey = true;
					continue;
				}
				catch (CryptographicException)
				{
					if (origKey)
						break;
					_decryptor = null;
					origKey = true;
					continue;
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Restores old context
		/// </summary>
		/// <param name="ctx"></param>
		private static void SetCurrentContext(HttpContext ctx)
		{
			if (HttpContext.Current != ctx)
				HttpContext.Current = ctx;
		}


		/// <summary>
		/// Set to 1 by the first Dispose call; CompareExchange makes every later call, including
		/// the finalizer, return at once.
		/// </summary>
		private int _isDisposed = 0;
		/// <summary>
		/// Waits at most 100 ms for the logout. The finally block still disposes the config and
		/// removes this instance from Register, even when the logout throws or has not finished.
		/// The disposing flag does not change what is done.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// Ensure dispose logic is done only once
			if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) != 0)
				return;

			try
			{
				Logout(true).Wait(100);
			}
			finally
			{
				var cfg = _config;
				if (cfg != null)
					cfg.Dispose();
				Register.RemoveInstance(this);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~Controller()
		{
			Dispose(false);
		}

    }

}
