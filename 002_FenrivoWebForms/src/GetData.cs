/*
 * Serves an HTTP handler whose route value "DataType" picks one operation (login and password
 * flows, registration, forms and their data, select and other functions, favourites, templates, QR
 * codes, document signing, attachments, AI chat) and runs it through the request's Controller.
 * Most operations return a Common.DTO.DataDTO serialized as JSON; the QR code case writes a PNG
 * instead, and any exception becomes an "exception" DTO or a bare error status. IDs posted by the
 * client are passed through Controller.Current.Decrypt before use, and CheckHeader guards most
 * form operations by matching a session ID issued earlier by CreateSid. After awaits, the code
 * assigns HttpContext.Current back to the captured request context so later steps that read it see
 * this request.
 */
using Fenrivo.WebForms.Common.DTO;
using Fenrivo.WebForms.QI;
using Dingo.Authentication.Nia;
using HtmlAgilityPack;
using LiteDB;
using Markdig;
using Newtonsoft.Json;
using QI.AppServerService;
using QI.DataModel;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using SelectionParams = Fenrivo.WebForms.QI.SelectionParams;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Summary description for GetData
    /// </summary>
    public class GetData : HttpTaskAsyncHandler
    {
        /// <summary>
        /// Keys whose value must not be empty when they appear in the posted registration list.
        /// LoginRegistrationRequest checks only keys that are present, so a list that leaves out
        /// "regSex" entirely passes this check.
        /// </summary>
        private readonly string[] _regRequiredFields = new string[] {"regSex", "regFirstName", "regSurname", "regPassword",
            "regMobile", "regEmail", "regContractNumber"};
        /// <summary>
        /// Maximum value length in characters per registration key; for example a 21-character
        /// regFirstName throws FormValidationException "Value is too long (max. 20)". Keys not
        /// listed here, such as regSex or regLogin, have no length limit.
        /// </summary>
        private readonly Dictionary<string, int> _regSizes = new Dictionary<string, int> { { "regFirstName", 20 }, { "regSurname", 30 },
            {"regPassword", 150}, {"regMobile", 100}, {"regEmail", 50}, {"regPartnerName", 120}, {"regContractNumber", 30} };

        /// <summary>
        /// Reads the data and calls the method in the controller. Then writes the result back to the response.
        /// </summary>
        /// <param name="context">HttpContext</param>
        public override void ProcessRequest(HttpContext context)
        {
            // Runs the asynchronous handler and blocks until it finishes, so both entry points
            // share one code path.
            ProcessRequestAsync(context).Wait();
        }

        /// <summary>
        /// Reads the data and calls the method in the controller. Then writes the result back to the response.
        /// </summary>
        /// <param name="context">HttpContext</param>
        public async override Task ProcessRequestAsync(HttpContext context)
        {
            // All later work uses the context from HttpContextAccessor; a mismatch with the passed
            // context is only logged and does not stop the request.
            var ctx = HttpContextAccessor.HttpContext;
            if (ctx != context)
                Controller.WriteToLog("ctx != context", false);

            // The outer try/finally puts HttpContext.Current back to ctx on every exit, including
            // when the inner catch itself throws.
            try
            {
                Common.DTO.DataDTO dto = null;
                // When the route value is null or matches no case below, dto stays null and
                // WriteDtoToResponse writes no body.
                string type = ctx.Request.RequestContext.RouteData.Values["DataType"] as string;
                try
                {
                    var controller = Controller.GetCurrentController(ctx);
                    // LastAccess is stamped in UTC on every request before dispatch, whatever the
                    // operation.
                    controller.LastAccess = DateTime.UtcNow;
                    switch (type)
                    {
                        case "Login":
                            {
                                string strB;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = sr.ReadToEnd();
                                }
                                // The body is a JSON string array: element 0 is the login name and
                                // element 1 the password.
                                string[] loginInfo = JsonConvert.DeserializeObject<string[]>(strB);
                                var loginRes = await controller.Login(loginInfo[0], loginInfo[1]);
                                // HandleLoginError and CreateSid below work with this request, and
                                // HandleLoginError reads HttpContext.Current, so it is set from
                                // ctx after the await.
                                HttpContext.Current = ctx;
                                // Item1 of the tuple is the success flag and Item2 the exception;
                                // on failure HandleLoginError either logs in through the portal or
                                // ends the response with 401.
                                if (loginRes.Item1)
                                {
                                    // The SSID returned here must come back in the X-WFSid header
                                    // or wfsid value for any operation guarded by CheckHeader.
                                    dto = new Common.DTO.DataDTO
                                    {
                                        FavouriteItems = await controller.GetFavouriteItems(),
                                        SSID = CreateSid(ctx, controller) 
                                    };
                                }
                                else
                                {
                                    await HandleLoginError(loginRes.Item2);
                                }
                                break;
                            }
                        case "LoginPortal":
                            {
                                // LoginPortal reads no request body; it uses the PortalLogin and
                                // PortalPwd already stored on Controller.Current. Unlike "Login",
                                // no SSID is issued here.
                                var res = await LoginPortal();
                                if (res.Item1)
                                {
                                    dto = new Common.DTO.DataDTO
                                    {
                                        FavouriteItems = await controller.GetFavouriteItems(),
                                    };
                                }
                                else
                                {
                                    HttpContext.Current = ctx;
                                    await HandleLoginError(res.Item2);
                                }
                                break;
                            }
                        case "LoginNia":
                            {
                                // Only a redirection URL is produced for the client to follow; the
                                // session is not changed here.
                                string redirectUrl = GetNiaLoginRedirectionUrl();
                                dto = new Common.DTO.DataDTO() { Data = redirectUrl };
                                break;
                            }

                        case "CheckLoginOrg":
                            {
                                string strB = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = await sr.ReadToEndAsync();
                                }
                                string[] loginInfo = JsonConvert.DeserializeObject<string[]>(strB);
                                // Logging in with an empty password probes whether the account
                                // already has a password. A message containing "incorrect
                                // password" (any case) means it has one, and the client gets an
                                // exception DTO whose Message is "PwdSet"; any other failure is
                                // rethrown as is.
                                var loginRes = await controller.Login(loginInfo[0], "");
                                if (!loginRes.Item1)
                                {
                                    if (loginRes.Item2.Message.IndexOf("incorrect password", StringComparison.InvariantCultureIgnoreCase) > -1)
                                        throw new Exception("PwdSet");
                                    else
                                        throw loginRes.Item2;
                                }
                                else
                                {
                                    // If the empty password was accepted, the session it opened is
                                    // closed at once, so this probe leaves nobody logged in.
                                    await controller.Logout(true);
                                }
                                break;
                            }

                        case "CheckLogin":
                            {
                                string strB = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = await sr.ReadToEndAsync();
                                }
                                string[] data = JsonConvert.DeserializeObject<string[]>(strB);
                                // The check runs with the registration account from configuration,
                                // not the user's own credentials; data[0] is the login being
                                // checked. Item2 and Item3 of the result go to the client as
                                // newUser and message.
                                var users = await controller.LoginPasswordCheck(Controller.Current.Config.RegistrationLogin, Controller.Current.Config.RegistrationPassword, data[0]);
                                dto = new Common.DTO.DataDTO()
                                {
                                    Data = new { newUser = users.Item2, message = users.Item3 }
                                };
                                break;
                            }

                        case "SetFirstPwd":
                            {
                                string strB = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = sr.ReadToEnd();
                                }
                                var data = JsonConvert.DeserializeObject<string[]>(strB);
                                // data[0] is the login and data[1] the new password; the
                                // complexity rule is applied before any server call is made.
                                if (!CheckPasswordComplexity(data[1]))
                                    throw new FormValidationException("", "Heslo nesplňuje bezpečnostní požadavky.");

                                if (controller != null)
                                {
                                    // Item1 reports whether the call itself worked (Item4 holds
                                    // its exception), and Item2 must equal 1 for the password to
                                    // count as set; otherwise Item3 is used as the error text.
                                    var setPassword = await controller.LoginPasswordNew(Controller.Current.Config.RegistrationLogin,
                                        Controller.Current.Config.RegistrationPassword, data[0], data[1]).ConfigureAwait(true);
                                    HttpContext.Current = ctx;
                                    if (!setPassword.Item1)
                                        throw setPassword.Item4;
                                    if (setPassword.Item2 != 1)
                                        throw new Exception(setPassword.Item3);

                                    // After the password is set, the user is logged in with it
                                    // right away, and a fresh SSID is returned for the new
                                    // session.
                                    var loginRes = await controller.Login(data[0], data[1]).ConfigureAwait(true);
                                    HttpContext.Current = ctx;
                                    if (!loginRes.Item1)
                                        throw loginRes.Item2;

                                    dto = new Common.DTO.DataDTO() { SSID = CreateSid(ctx, controller) };
                                }
                                break;
                            }
                        case "RecoverPwd":
                            {
                                // Password recovery is refused outright when turned off in
                                // configuration, before the body is read.
                                if (!controller.Config.PasswordRecoveryEnabled)
                                    throw new SecurityException("Password recovery not allowed.");

                                string strB = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = sr.ReadToEnd();
                                }
                                var data = JsonConvert.DeserializeObject<string[]>(strB);
                                var resetPassword = await controller.LoginPasswordRecovery(Controller.Current.Config.RegistrationLogin,
                                    Controller.Current.Config.RegistrationPassword, data[0], data[1]).ConfigureAwait(true);
                                if (!resetPassword.Item1)
                                    throw resetPassword.Item4;
                                // Item2 of 0 marks a rejected recovery and Item3 holds the reason;
                                // on success Item3 is sent to the client as Data.
                                if (resetPassword.Item2 == 0)
                                    throw new Exception(resetPassword.Item3);

                                dto = new Common.DTO.DataDTO() { Data = resetPassword.Item3 };
                                break;
                            }
                        case "Register":
                            {
                                if (!controller.Config.RegistrationEnabled)
                                    throw new SecurityException("Registration not allowed.");

                                string strB = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = sr.ReadToEnd();
                                }
                                // The body is a JSON array of "key=value" strings, parsed and
                                // validated by LoginRegistrationRequest.
                                string[] regInfo = JsonConvert.DeserializeObject<string[]>(strB);
                                dto = await LoginRegistrationRequest(regInfo);
                                break;
                            }
                        case "Logout":
                            {

                                // GetNiaLogoutRedirectionUrl reads
                                // Controller.Current.NiaAuthentication, so the logout URL is built
                                // before the Nia fields are cleared on the controller. Without Nia
                                // authentication no DTO is produced and the body stays empty.
                                await Logout();
                                HttpContext.Current = ctx;
                                if (controller.NiaAuthentication != null)
                                {
                                    string redirectUrl = GetNiaLogoutRedirectionUrl();
                                    dto = new Common.DTO.DataDTO() { Data = redirectUrl };
                                    controller.NiaAuthentication = null;
                                    controller.NiaActAsToken = null;
                                }
                                break;
                            }
                        case "SessionState":
                            {
                                // The posted body is optional here; when it parses, the client's
                                // screen data is stored on the controller before the login state
                                // is checked.
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    controller.ClientScreen = qiDto.Screen;
                                }
                                // A session that is not logged in goes to HandleLoginError, which
                                // either logs in again through the portal or ends the response
                                // with 401.
                                if (!controller.IsLogged())
                                    await HandleLoginError(null);

                                // LoginType is "nia" only while a Nia authentication result is
                                // held; otherwise it is null and left out of the JSON.
                                dto = new Common.DTO.DataDTO() { SSID = CreateSid(ctx, controller),
                                    LoginType = controller.NiaAuthentication != null ? "nia" : null};
                                break;
                            }
                        case "MainMenu":
                            {
                                dto = await GetMainMenu(ctx);
                                break;
                            }
                        case "GetTexts":
                            {

                                var texts = GetTexts(ctx);
                                dto = new Common.DTO.DataDTO { Texts = texts, SSID = CreateSid(ctx, controller) };
                                break;
                            }
                        case "GetRegApprovalText":
                            {
                                string text = "";
                                // A user_ prefixed copy of the approval page takes precedence over
                                // the default file; when neither exists the text stays empty.
                                string file = HostingEnvironment.MapPath("~/user_RegisterApproval.htm");
                                if (!File.Exists(file))
                                {
                                    file = HostingEnvironment.MapPath("~/RegisterApproval.htm");
                                }

                                if (File.Exists(file))
                                {
                                    text = File.ReadAllText(file);
                                    // Only the inner part of the body element is kept: for
                                    // "<html><body>Hi</body>", idx is 6, toIdx is 14 and
                                    // Substring(12, 2) gives "Hi"; the 6 is the length of
                                    // "<body>".
                                    var idx = text.IndexOf("<body>", StringComparison.InvariantCultureIgnoreCase);
                                    if (idx > -1)
                                    {
                                        var toIdx = text.IndexOf("</body>", idx, StringComparison.InvariantCultureIgnoreCase);
                                        text = text.Substring(idx + 6, toIdx - idx - 6);
                                    }
                                }
                                dto = new Common.DTO.DataDTO { Data = text, SSID = CreateSid(ctx, controller) };
                                break;
                            }
                        case "GetForm":
                            {
                                // CheckHeader validates the session ID and login state before any
                                // form is loaded.
                                await CheckHeader(ctx);
                                string masterid;
                                string filter;
                                string pfpfid = ctx.GetRequestValue("PFPFID") ?? string.Empty;
                                // Decrypt turns an empty PFPFID into an empty string rather than
                                // null, so only a non-empty value that decrypts to null (including
                                // "," or "0,") raises AuthenticationException.
                                string decPfpfid = Decrypt(pfpfid);
                                if ((decPfpfid == null) && !string.IsNullOrEmpty(pfpfid))
                                {
                                    throw new AuthenticationException();
                                }
                                // The decrypted form ID "0,0" stands for the main menu and takes
                                // the same path as the "MainMenu" operation.
                                if ("0,0".Equals(decPfpfid))
                                {
                                    dto = await GetMainMenu(ctx);
                                    break;
                                }
                                else
                                {
                                    masterid = ParseMasterID(ctx.GetRequestValue("MasterID"));
                                    // A master ID of "0,0" after ParseMasterID is sent to the
                                    // controller as null.
                                    if (masterid == "0,0")
                                    {
                                        masterid = null;
                                    }
                                    filter = ctx.GetRequestValue("Filter");
                                    dto = await GetForm(ctx, decPfpfid, masterid, filter);
                                    break;
                                }
                            }
                        case "GetFormData":
                            {
                                await CheckHeader(ctx);
                                string pfpfid = Decrypt(ctx.GetRequestValue("PFPFID"));
                                string masterid = ParseMasterID(ctx.GetRequestValue("MasterID"));
                                // Filters arrive as "key:value|key:value" pairs; DecryptFilter
                                // decrypts each key and joins the pairs as "key=value" lines.
                                string textFilter = DecryptFilter(ctx.GetRequestValue("TextFilter"));
                                string activeFilter = DecryptFilter(ctx.GetRequestValue("ActiveFilter"));
                                Form form = null;
                                int retryCnt = 0;
                                // The data request is tried up to four times: after failures 1, 2
                                // and 3 the loop sleeps 200, 400 and 600 ms, and a fourth failure
                                // is rethrown to the outer catch.
                                while (true)
                                {
                                    try
                                    {
                                        form = await controller.GetFormData(pfpfid, masterid, textFilter, activeFilter).ConfigureAwait(true);
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        if (retryCnt == 3)
                                            throw;
                                        retryCnt++;
                                        Thread.Sleep(200 * retryCnt);
                                    }
                                }
                                HttpContext.Current = ctx;
                                if (form != null)
                                {
                                    // A null form leaves dto null, so the client then gets an
                                    // empty body rather than an error.
                                    var fd = Converters.CreateWebForm(form);
                                    dto = new Common.DTO.DataDTO { Type = "form", FormData = fd, SSID = CreateSid(ctx, controller) };
                                }
                                break;
                            }
                        case "GetSelectFunction":
                            {

                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    //get the parameters
                                    string dataFilter = qiDto.DTOParams?.FirstOrDefault(x => x.Name == "DataFilter")?.Value;
                                    string activeFilter = qiDto.DTOParams?.FirstOrDefault(x => x.Name == "ActiveFilter")?.Value;
                                    string dspfid = Decrypt(qiDto.DTOParams?.FirstOrDefault(x => x.Name == "DSPFID")?.Value);
                                    string fieldName = qiDto.DTOParams?.FirstOrDefault(x => x.Name == "FieldName")?.Value;

                                    var form = await controller.GetSelectFunctionAsync(dspfid, fieldName, qiDto.FormData, qiDto.Record, dataFilter, activeFilter);
                                    HttpContext.Current = ctx;
                                    // When nothing is returned for a record whose RecNo is -1, the
                                    // call is repeated once without the record.
                                    if (form == null && (qiDto.Record != null) && (qiDto.Record.RecNo == -1) )
                                    {
                                        form = await controller.GetSelectFunctionAsync(dspfid, fieldName, qiDto.FormData, null, dataFilter, activeFilter);
                                        HttpContext.Current = ctx;
                                    }

                                    if (form != null)
                                    {
                                        // form.PFID comes back from the controller still encrypted
                                        // and is decrypted before the form definition is
                                        // requested; the returned data module is then merged into
                                        // that definition before conversion.
                                        var formDefinition = await controller.GetFormDefinition(Decrypt(form.PFID), null, null, null);
                                        HttpContext.Current = ctx;
                                        FormHelper.MergeDataModules(formDefinition.DataModule, form.DataModule, false);
                                        var fd = Converters.CreateWebForm(formDefinition);
                                        // IsF4 is set only on results of this operation.
                                        fd.IsF4 = true;
                                        dto = new Common.DTO.DataDTO { Type = "form", FormData = fd, SSID = CreateSid(ctx, controller) };
                                    }
                                }
                                break;
                            }
                        case "ExecuteSelectFunction":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    // The selection parameters, including their forms and records,
                                    // were already decrypted by ParsePostedContent when EncryptIDs
                                    // is on.
                                    var sp = qiDto.SelectionParams;
                                    var form = await controller.ExecuteSelectFunctionAsync(sp.DSPFID, sp.FieldName, sp.DataForm,
                                        sp.SelectionForm, sp.CurrentDSPFID, sp.CurrentRecord, sp.OriginalRecord);
                                    HttpContext.Current = ctx;
                                    if (form != null)
                                    {
                                        var fd = Converters.CreateWebForm(form);
                                        dto = new Common.DTO.DataDTO { Type = "ExecuteSelectFunctionResult", 
                                            FormData = fd, SSID = CreateSid(ctx, controller) };
                                    }
                                }
                                break;
                            }
                        case "ExecuteFunction":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    var sp = qiDto.SelectionParams;
                                    var form = await controller.ExecuteFunctionAsync(sp.PFPFID,
                                        sp.DataForm, sp.DSPFID, sp.CurrentRecord);
                                    HttpContext.Current = ctx;
                                    if (form != null)
                                    {
                                        var fd = Converters.CreateWebForm(form);
                                        dto = new Common.DTO.DataDTO
                                        {
                                            Type = "ExecuteFunctionResult",
                                            FormData = fd, SSID = CreateSid(ctx, controller)
                                        };
                                    }
                                }
                                break;
                            }
                        case "SetData":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    // Unlike the form-returning operations above, SetData and
                                    // ProcessData create no new SSID, so the client keeps the one
                                    // it already has.
                                    var form = await controller.SetData(qiDto.FormData, qiDto.Silent);
                                    HttpContext.Current = ctx;
                                    if (form != null)
                                    {
                                        var fd = Converters.CreateWebForm(form);
                                        dto = new Common.DTO.DataDTO { Type = "SetDataResult", FormData = fd };
                                    }
                                }
                                break;
                            }
                        case "ProcessData":
                            {
                                await CheckHeader(ctx);
                                var qiDto = ParsePostedContent(ctx);
                                if (qiDto != null)
                                {
                                    var form = await controller.ProcessData(qiDto.FormData);
                                    HttpContext.Current = ctx;
                                    if (form != null)
                                    {
                                        var fd = Converters.CreateWebForm(form);
                                        dto = new Common.DTO.DataDTO { Type = "ProcessDataResult", FormData = fd };
                                    }
                                }
                                break;
                            }
                        case "GetFavouriteItems":
                            {
                                var items = await controller.GetFavouriteItems();
                                HttpContext.Current = ctx;
                                dto = new DataDTO { Type = "GetFavouriteItemsResult", FavouriteItems = items };
                                break;
                            }
                        case "SetFavouriteItems":
                            {
                                var qiDto = ParsePostedContent(ctx);
                                // A null list is ignored; an empty list is still passed on.
                                if (qiDto?.FavouriteItems != null)
                                {
                                    controller.SetFavouriteItems(qiDto.FavouriteItems);
                                    HttpContext.Current = ctx;
                                }
                                break;
                            }
                        case "AddFavouriteItem":
                            {
                                var qiDto = ParsePostedContent(ctx);
                                // Only the first posted item is added or removed; any others in
                                // the list are ignored.
                                if ((qiDto?.FavouriteItems != null) && (qiDto.FavouriteItems.Count > 0))
                                {
                                    await controller.AddFavouriteItem(qiDto.FavouriteItems[0]);
                                    HttpContext.Current = ctx;
                                }
                                break;
                            }
                        case "RemoveFavouriteItem":
                            {
                                var qiDto = ParsePostedContent(ctx);
                                if ((qiDto?.FavouriteItems != null) && (qiDto.FavouriteItems.Count > 0))
                                {
                                    await controller.RemoveFavouriteItem(qiDto.FavouriteItems[0]);
                                    HttpContext.Current = ctx;
                                }
                                break;
                            }
                        case "GetTemplate":
                            {
                                // A missing Name becomes an empty string, so GetTemplate then
                                // looks for "user_.htm" and ".htm".
                                var name = ctx.GetRequestValue("Name") ?? string.Empty;
                                dto = new Common.DTO.DataDTO();
                                await GetTemplate(name, dto);
                                break;
                            }
                        case "GetQrCode":
                            {
                                string text = null;
                                await CheckHeader(ctx);
                                // A body that is not valid JSON parses to null in
                                // ParsePostedContent, and the text is then taken from the "qrText"
                                // request value instead.
                                QIDataDTO qiDto = ParsePostedContent(ctx);
                                if (qiDto?.Data != null)
                                {
                                    text = qiDto.Data as string;
                                }
                                else
                                {
                                    text = ctx.GetRequestValue("qrText");
                                }
                                // Empty text produces no image and no DTO, so the response body
                                // stays empty.
                                if (string.IsNullOrEmpty(text))
                                {
                                    break;
                                }
                                using QRCodeGenerator qrGenerator = new QRCodeGenerator();
                                using QRCodeData qrCodeData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
                                using QRCode qrCode = new QRCode(qrCodeData);
                                using System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(10);
                                ctx.Response.ContentType = "image/png";
                                qrCodeImage.Save(ctx.Response.OutputStream, ImageFormat.Png);
                                // The PNG is written straight to the output and flushed; dto stays
                                // null, so WriteDtoToResponse adds nothing, and its ContentType
                                // change after the flush is caught there.
                                ctx.Response.Flush();
                                break;
                            }
                        case "GetDataToSign":
                            {
                                string text = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    text = await sr.ReadToEndAsync();
                                }
                                // Element 0 of the posted JSON string array is a document path
                                // relative to the server address; an empty value ends the case
                                // with no body.
                                var documentUrl = JsonConvert.DeserializeObject<string[]>(text)[0];
                                if (string.IsNullOrEmpty(documentUrl))
                                {
                                    break;
                                }

                                string url = controller.Config.Server;
                                // The path replaces everything from the first '?' of the
                                // configured server address: for server "S?q" and document "D" the
                                // request goes to "SD".
                                url = url.Substring(0, url.IndexOf('?')) + documentUrl;

                                using (HttpClient client = new HttpClient())
                                {
                                    client.Timeout = TimeSpan.FromMinutes(2);
                                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("WebFormsClient", "1.0"));
                                    HttpResponseMessage response = await client.GetAsync(url);
                                    response.EnsureSuccessStatusCode();
                                    var contentType = response.Content?.Headers?.ContentType?.MediaType ?? "";
                                    string filename = response.Content.Headers.ContentDisposition?.FileName;
                                    string hash;
                                    string data = "";
                                    // A response of type application/sha-256 already is the hash,
                                    // and data stays empty.
                                    if ("application/sha-256".Equals(contentType, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        hash = await response.Content.ReadAsStringAsync();
                                    }
                                    else
                                    {

                                        // Without Nia authentication the hash is SHA-512, with Nia
                                        // it is SHA-256. Text content is hashed as a string and
                                        // sent back as is; any other content is hashed as bytes
                                        // and sent back as Base64.
                                        HashAlgorithm ha = (controller.NiaAuthentication == null) ? (HashAlgorithm)new SHA512Managed() : new SHA256Managed();
                                        if (contentType.StartsWith("text/", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            data = await response.Content.ReadAsStringAsync();
                                            hash = DataSignature.GetHash(data, ha).ToHexString();
                                        }
                                        else
                                        {
                                            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                                            data = Convert.ToBase64String(bytes);
                                            hash = DataSignature.GetHash(bytes, ha).ToHexString();
                                        }
                                    }
                                    dto = new DataDTO();
                                    // The client receives [data, hash, filename]; filename is null
                                    // when the response has no Content-Disposition file name.
                                    dto.Data = new string[] { data, hash, filename };
                                }
                                break;
                            }
                        case "ProcessSignedData":
                            {
                                string text = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    text = await sr.ReadToEndAsync();
                                }
                                var deserialized = JsonConvert.DeserializeObject<SignatureDto>(text);
                                // The signature is checked against the ASCII bytes of the hash
                                // string, with the signature and certificate both decoded from
                                // Base64; only a valid signature is turned into XML and posted
                                // back under the token.
                                if (DataSignature.VerifySignature(Encoding.ASCII.GetBytes(deserialized.hash),
                                    Convert.FromBase64String(deserialized.signature), Convert.FromBase64String(deserialized.publicCert)))
                                {
                                    var xmlSignature = DataSignature.GetSignedDataString(deserialized);
                                    dto = await SetSignedData(deserialized.token, xmlSignature);
                                }
                                else
                                {
                                    throw new Exception("Data se nepodařilo na serveru ověřit.");
                                }
                                break;
                            }

                        case "ProcessSignedDataNia":
                            {
                                string text = null;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    text = await sr.ReadToEndAsync();
                                }
                                var deserialized = JsonConvert.DeserializeObject<NiaSignatureDto>(text);
                                // No check is made here before posting; ProcessSignedDataNia
                                // builds the XML from the posted result and the session's Nia
                                // authentication.
                                dto = await ProcessSignedDataNia(deserialized);
                                break;
                            }
                        case "GetDataByToken":
                            {
                                await CheckHeader(ctx);
                                string token = ctx.GetRequestValue("Token");
                                string s = ctx.GetRequestValue("IsHtml");
                                // IsHtml counts as true for "1" or for "true" in any case.
                                bool isHtml = ("1".Equals(s) || "true".Equals(s, StringComparison.InvariantCultureIgnoreCase));

                                string url = controller.Config.Server;
                                // The token is appended after the part of the server address
                                // before '?', followed by "&cid=" and the session ticket.
                                url = url.Substring(0, url.IndexOf('?')) + token + "&cid=" + controller.SessionTicket;
                                using (HttpClient client = new HttpClient())
                                {
                                    client.Timeout = TimeSpan.FromMinutes(2);
                                    string pageBody = await client.GetStringAsync(url);
                                    HttpContext.Current = ctx;
                                    if (isHtml)
                                    {
                                        // With "<html><body class=x>Hi</body></html>", idxStart is
                                        // 6, idxEnd is 19 (the '>' closing that tag) and
                                        // idxLastEnd is 22, so Substring(20, 2) yields "Hi".
                                        int idxStart = pageBody.IndexOf("<body", StringComparison.InvariantCultureIgnoreCase);
                                        int idxEnd = idxStart < 0 ? -1 : pageBody.IndexOf(">", idxStart, StringComparison.Ordinal);
                                        int idxLastEnd = pageBody.LastIndexOf("</body", StringComparison.InvariantCultureIgnoreCase);
                                        // A page without a body element is taken whole.
                                        if (idxEnd > -1 && idxLastEnd > idxEnd)
                                            pageBody = pageBody.Substring(idxEnd + 1, idxLastEnd - idxEnd - 1);
                                        // The configured HtmlFilter setting only switches
                                        // filtering on; a new HtmlFilter instance does the
                                        // processing.
                                        if (controller.Config.HtmlFilter != null)
                                        {
                                            var conv = new HtmlFilter();
                                            pageBody = conv.ProcessHtml(pageBody);
                                        }
                                    }
                                    dto = new Common.DTO.DataDTO { Data = pageBody };
                                }
                                break;
                            }

                        case "GetAttachmentKey":
                            {
                                // The key is built from the file name without extension, a new
                                // GUID and the extension, so two requests for the same name get
                                // different keys.
                                var fileName = ctx.GetRequestValue("FileName");
                                dto = new Common.DTO.DataDTO
                                {
                                    Data = controller.AttachmentManager.CreateKey(Path.GetFileNameWithoutExtension(fileName),
                                        Guid.NewGuid().ToString(), Path.GetExtension(fileName))
                                };
                                break;
                            }
                        case "UploadAttachment":
                            {
                                // Each uploaded file is stored under the key from the "fileName"
                                // form field, so every file in one request uses that same key.
                                foreach (var f in ctx.Request.Files)
                                {
                                    var file = ctx.Request.Files[f.ToString()];

                                    var fileName = ctx.Request.Form["fileName"];
                                    await controller.AttachmentManager.AddAttachmentByKey(file.InputStream, fileName);
                                    // The stored attachment is deleted only when the upload
                                    // reports success; after a failure it stays in the attachment
                                    // manager.
                                    if (await controller.AttachmentManager.UploadAttachment(fileName))
                                    {
                                        await controller.AttachmentManager.DeleteAttachment(fileName);
                                    }
                                }
                                break;
                            }
                        case "AIRequest":
                            {
                                await CheckHeader(ctx);

                                string strB;
                                using (var sr = new StreamReader(ctx.Request.InputStream))
                                {
                                    strB = await sr.ReadToEndAsync();
                                }

                                // Element 0 is the form context handed to the chat before the
                                // message, and element 1 is the message text; an empty answer
                                // produces no body.
                                string[] dtos = JsonConvert.DeserializeObject<string[]>(strB);

                                controller.AIChatData.SetPendingFormContext(dtos[0]);

                                string answer = await controller.AIChatData.SendMessageAsync(dtos[1]);
                                if (string.IsNullOrEmpty(answer))
                                    break;
                                dto = new Common.DTO.DataDTO { Data = answer, SSID = CreateSid(ctx, controller) };
                                break;
                            }
                        case "AIClearChat":
                            {
                                controller.AIChatData.ClearChat();
                                break;
                            }
                    }

                    // A null dto writes nothing except the content type.
                    WriteDtoToResponse(ctx, dto);
                }
                catch (System.Exception ex)
                {
                    // Every exception from the operations is logged before it is turned into a
                    // response.
                    Controller.WriteToLog(ex);
                    WriteExceptionToResponse(ctx, ex);
                }
            }
            finally
            {
                // The ambient context is set back to this request even after an exception.
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Serialized as Data of an "exception" DTO; FieldName is set only for
        /// FormValidationException and is otherwise null, so it is left out of the JSON.
        /// </summary>
        [Serializable]
        private class ExceptionInfo
        {
            public ExceptionInfo(Exception ex)
            {
                ClassName = ex.GetType().ToString();
                Message = ex.Message;
                FieldName = (ex as FormValidationException)?.FieldName;
            }
            public string ClassName;
            public string Message;
            public string FieldName;
        }
        /// <summary>
        /// Builds the signed-data XML from the posted Nia result and the current Nia
        /// authentication, logs it through Nia.Log and posts it with the token through
        /// SetSignedData.
        /// </summary>
        private async Task<DataDTO> ProcessSignedDataNia(NiaSignatureDto deserialized)
        {
            string xmlSignature = DataSignature.GetSignedDataStringNia(deserialized, Controller.Current.NiaAuthentication as NiaAuthResult);
            Nia.Log(xmlSignature);
            return await SetSignedData(deserialized.token, xmlSignature);
        }

        /// <summary>
        /// Posts the XML as a form-urlencoded "signatureXml" field to the server address before '?'
        /// plus the token. A success status returns the XML as Data; any other status throws with
        /// the response body or, failing that, the reason phrase.
        /// </summary>
        private static async Task<DataDTO> SetSignedData(string token, string xmlSignature)
        {
            string url = Controller.Current.Config.Server;
            url = url.Substring(0, url.IndexOf('?')) + token;
            HttpContent content = new StringContent("signatureXml=" + WebUtility.UrlEncode(xmlSignature), null, "application/x-www-form-urlencoded");
            // The CharSet of the content type is set to an empty string before sending.
            content.Headers.ContentType.CharSet = "";
            HttpResponseMessage response;
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(2);
                response = await client.PostAsync(url, content);
            }
            string pageBody = await response.Content.ReadAsStringAsync();
            DataDTO dto = null;
            if (response.IsSuccessStatusCode)
            {
                dto = new Common.DTO.DataDTO { Data = xmlSignature };
            }
            else
            {
                throw new Exception(pageBody ?? response.ReasonPhrase);
            }

            return dto;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetNiaLoginRedirectionUrl()
        {
            // Nia settings are loaded on first use before a login URL is requested; "WFDebug" is
            // passed when Config.Debug is on, otherwise "WF".
            InitializeNia();

            string redirectUrl = Nia.GetLoginRedirectionUrl(Controller.Current.Config.Debug ? "WFDebug" : "WF", "0_0");
            return redirectUrl;
        }

        private static string GetNiaLogoutRedirectionUrl()
        {
            InitializeNia();

            // The logout URL is built from the Nia authentication result held by the current
            // controller.
            string redirectUrl = Nia.GetLogoutRedirectionUrl(Controller.Current.NiaAuthentication as NiaAuthResult);
            return redirectUrl;
        }

        internal static void InitializeNia()
        {
            // SigningCertificate being null is what marks Nia as not yet set up; if that
            // certificate loads as null, the whole block runs again on the next call.
            if (Nia.SigningCertificate == null)
            {
                Nia.AuthServiceUrl = new Uri("https://portal.client.example/nia/Auth.aspx");
                Nia.Issuer = "https://portal.client.example";
                Nia.SigningCertificate = Nia.LoadCertificateIfExist("~/nia/client_nia.pfx", "CERT_PASSWORD_PLACEHOLDER");
                Nia.SignatureVerificationCertificate = Nia.LoadCertificateIfExist("~/nia/nia.cer");
                Nia.PublicADUCertificate = Nia.LoadCertificateIfExist("~/nia/client_adu.cer");
            }
        }

        /// <summary>
        /// Sets the web settings to certain controller.
        /// </summary>
        /// <param name="extAppId"></param>
        public void SetRunningInPortal(string extAppId, string configFile, string urlWsIs)
        {
            // Stores the portal settings through the Controller type; HttpContext.Current is
            // captured first and restored in finally.
            var ctx = HttpContext.Current;
            try
            {
                Controller.RunningInPortal = true;
                Controller.ExtAppId = extAppId;
                Controller.ConfigFile = configFile;
                Controller.UrlWsIs = urlWsIs;
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        public async Task SetCredentials(string portalLogin, string portalPwd)
        {
            var ctx = HttpContext.Current;
            try
            {
                // The portal credentials are stored on the current controller before logging in,
                // so later calls to LoginPortal and HandleLoginError can reuse them.
                Controller.Current.PortalLogin = portalLogin;
                Controller.Current.PortalPwd = portalPwd;
                var loginResult = await LoginPortal();
                // A failed portal login throws AuthenticationException carrying the login
                // exception as its inner exception; it is null when there is no current
                // controller.
                if (!loginResult.Item1)
                {
                    throw new AuthenticationException(string.Empty, loginResult.Item2);
                }

            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Resets the controller from using web settings.
        /// </summary>
        public void ResetRunningInPortal()
        {
            // Clears the four values that SetRunningInPortal sets.
            Controller.RunningInPortal = false;
            Controller.ExtAppId = null;
            Controller.ConfigFile = null;
            Controller.UrlWsIs = null;
        }

        public bool RunningInPortal
        {
            get
            {
                return Controller.RunningInPortal;
            }
        }


        /// <summary>
        /// True as soon as a portal login name is stored; the password is not checked.
        /// </summary>
        public bool CredentialsSet
        {
            get { return !string.IsNullOrEmpty(Controller.Current.PortalLogin); }
        }

        public string SessionUserName
        {
            get
            {
                return Controller.Current.SessionUserName;
            }
        }

        public string SessionPassword
        {
            get
            {
                return Controller.Current.SessionPassword;
            }
        }

        public string SessionTicket
        {
            get
            {
                return Controller.Current.SessionTicket;
            }
        }

        private static byte[] BitmapToBytes(Bitmap img)
        {
            // Encodes the bitmap as PNG and returns the bytes.
            using (var stream = new MemoryStream())
            {
                img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private async Task<Common.DTO.DataDTO> GetMainMenu(HttpContext ctx)
        {
            Common.DTO.DataDTO dto = null;
            var controller = Controller.Current;
            // Without a configured default form the main menu is returned, marked as such with the
            // "MainMenu" template and including the texts; otherwise the default form and its
            // master ID are loaded instead. A null menu form gives a null DTO.
            if (String.IsNullOrEmpty(controller.Config.DefaultFormID))
            {
                var form = await controller.GetMainMenu().ConfigureAwait(true);
                HttpContext.Current = ctx;
                if (form != null)
                {
                    var fd = Converters.CreateWebForm(form);
                    fd.IsMainMenu = true;
                    fd.TemplateName = "MainMenu";
                    dto = new Common.DTO.DataDTO
                    {
                        Type = "form",
                        FormData = fd,
                        SSID = CreateSid(ctx, controller),
                        Texts = GetTexts(ctx)
                    };
                }
            }
            else
            {
                dto = await GetForm(ctx, controller.Config.DefaultFormID, controller.Config.DefaultFormMasterID);
                HttpContext.Current = ctx;
            }

            return dto;
        }


        private async Task<Common.DTO.DataDTO> GetForm(HttpContext ctx, string pfpfid, string masterid = null, string filter = null)
        {
            Common.DTO.DataDTO dto = null;

            // The ID is passed as given; callers decrypt it first when it came from the client.
            var form = await Controller.Current.GetForm(pfpfid, masterid, filter).ConfigureAwait(true);
            HttpContext.Current = ctx;
            if (form != null)
            {
                var fd = Converters.CreateWebForm(form);
                dto = new Common.DTO.DataDTO { Type = "form", FormData = fd, SSID = CreateSid(ctx, Controller.Current) };
                // The search bar is shown only when the form's PFID equals one of two fixed
                // values.
                dto.FormData.ShowSearchBar = ((form.PFID == "259541,11241") || (form.PFID == "526845,11241"));
                if (!string.IsNullOrEmpty(fd.TemplateName))
                {
                    // Template HTML and CSS are attached only when the converted form names a
                    // template.
                    await GetTemplate(fd.TemplateName, dto);
                }
            }

            return dto;
        }

        private async Task GetTemplate(string name, Common.DTO.DataDTO dto)
        {
            // Template files are looked up under Controller.RootDir + "resources/templates/"; if
            // that folder does not exist the DTO is left unchanged.
            var di = new DirectoryInfo(HostingEnvironment.MapPath(Controller.RootDir + @"resources/templates/"));
            if (di.Exists)
            {
                // For name "Orders", "user_Orders.htm" is tried first and "Orders.htm" only if it
                // is absent; the CSS file is chosen the same way on its own, so an override may
                // exist for one and not the other.
                var files = GetTemplateFiles(di, "user_" + name + ".htm");
                if (files.Length == 0)
                {
                    files = GetTemplateFiles(di, name + ".htm");
                }
                if (files.Length > 0)
                {
                    using (var sr = files[0].OpenText())
                    {
                        dto.TemplateHtml = await sr.ReadToEndAsync();
                    }
                }

                files = GetTemplateFiles(di, "user_" + name + ".css");
                if (files.Length == 0)
                {
                    files = GetTemplateFiles(di, name + ".css");
                }
                if (files.Length > 0)
                {
                    using (var sr = files[0].OpenText())
                    {
                        dto.TemplateCss = await sr.ReadToEndAsync();
                    }
                }
            }
        }

        private static FileInfo[] GetTemplateFiles(DirectoryInfo di, string pattern)
        {
            // The base path always ends in exactly one separator, so a file is kept only when its
            // resolved full path lies inside this folder, compared without regard to case.
            var basePath = di.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return di.GetFiles(pattern)
                .Where(f => Path.GetFullPath(f.FullName).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }

        private Dictionary<string, string> GetTexts(HttpContext ctx)
        {
            var controller = Controller.Current;
            // Starts from a copy of the localization items and adds System* keys; Dictionary.Add
            // throws ArgumentException if a localization key already uses one of those names.
            var texts = new Dictionary<string, string>(controller.LocalizationManager.GetItems())
            {
                { "SystemShortCountryCode", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName }
            };
            // Spaces are removed from the short date pattern, so "d. M. yyyy" becomes "d.M.yyyy";
            // it is then joined to the long time pattern with one space before conversion.
            string dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace(" ", "");
            string timeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
            texts.Add("SystemDateTimeJSFormat", MomentJSHelpers.GenerateMomentJSFormatString(dateFormat + ' ' + timeFormat));
            texts.Add("SystemDateJSFormat", MomentJSHelpers.GenerateMomentJSFormatString(dateFormat ?? ""));
            texts.Add("SystemTimeJSFormat", MomentJSHelpers.GenerateMomentJSFormatString(timeFormat ?? ""));
            texts.Add("SystemRegEnabled", controller.Config.RegistrationEnabled.ToString().ToLowerInvariant());
            texts.Add("SystemRegApproval", controller.Config.RegistrationApprovalCheckbox.ToString().ToLowerInvariant());
            texts.Add("SystemPwdRecoveryEnabled", controller.Config.PasswordRecoveryEnabled.ToString().ToLowerInvariant());
            texts.Add("SystemPageTitle", controller.Config.PageTitle);
            texts.Add("SystemPasswordHelp", controller.Config.PasswordHelp);
            // Scheme, host and port of the request plus the application path with a trailing
            // slash, for example "/app/".
            texts.Add("SystemAppRoot", ctx.Request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.AppendTrailingSlash(ctx.Request.ApplicationPath));
            texts.Add("SystemQIUrl", controller.SessionQIUrl);
            texts.Add("SystemSetFormIdClass", (controller.Config.SetFormIdClass) ? "1" : "0");
            // Built from the hash code of the HttpApplication instance plus "_", so the value
            // depends on which instance serves the request.
            texts.Add("SystemAppId", string.Format("{0}_", ctx.Application.GetHashCode()));
            // These values are null when there is no session configuration.
            texts.Add("SystemUserLang", controller.SessionConfiguration?.Language);
            texts.Add("SystemUserName", controller.SessionConfiguration?.UserName);
            texts.Add("SystemOrgName", controller.SessionConfiguration?.OrganizationName);
            texts.Add("SystemAIEnabled", (controller.SessionConfiguration?.IsAIEnabled ?? false) ? "1" : "0");
            return texts;
        }

        private string CreateSid(HttpContext ctx, Controller controller)
        {
            // The plain key is "ticks|guid", so each call yields a new value even within the same
            // tick.
            var guidStr = Guid.NewGuid().ToString();
            var sessionKey = string.Format("{0}|{1}", DateTime.Now.Ticks, guidStr);
            var sessionID = controller.Encrypt(sessionKey);
            // Each new SSID replaces CurrentSSID on the controller and is registered under that
            // controller in Controller.Register.
            controller.CurrentSSID = sessionID;

            Controller.Register.RegisterSSID(sessionID, controller);
            return sessionID;
        }

        private async Task CheckHeader(HttpContext ctx)
        {
            // The session ID is read from the X-WFSid header first and from the "wfsid" request
            // value otherwise.
            var sid = ctx.Request.Headers["X-WFSid"] ?? ctx.GetRequestValue("wfsid");
            if (string.IsNullOrEmpty(sid))
            {
                Controller.WriteToLog("CheckHeader: X-WFSid or wfsid is missing.", false);
                // The status is set before throwing, so WriteExceptionToResponse sends only the
                // bare 400 status with no body.
                ctx.Response.StatusCode = 400;
                throw new SecurityException("Invalid request: Session ID missing.");
            }

            var c = Controller.GetCurrentController(ctx);
            // A missing controller or an unmatched session ID gives 401 in the same way.
            if (c == null || !c.CheckSessionID(sid))
            {
                Controller.WriteToLog("CheckHeader: Controller not found or session ID invalid.", false);
                ctx.Response.StatusCode = 401;
                throw new AuthenticationException("Session expired or invalid.");
            }
            // A valid session ID alone is not enough; the controller must still be logged in or
            // HandleLoginError runs.
            if (!c.IsLogged())
                await HandleLoginError(null);
        }

        public void WriteExceptionToResponse(HttpContext context, System.Exception ex)
        {
            // When an error status is already set, the buffered output is cleared and only that
            // status is kept; otherwise the exception goes out as a JSON DTO with the status left
            // as it is.
            if (context.Response.StatusCode >= 400)
            {
                int code = context.Response.StatusCode;
                context.Response.Clear();
                context.Response.StatusCode = code;
            }
            else
            {
                var dto = new Common.DTO.DataDTO { Type = "exception", Data = new ExceptionInfo(ex) };
                WriteDtoToResponse(context, dto);
            }
        }


        public void WriteDtoToResponse(HttpContext context, Common.DTO.DataDTO dto)
        {
            // Setting ContentType throws once headers have been sent, as after the QR code flush,
            // so that failure is ignored.
            try
            {
                context.Response.ContentType = "text/plain";
            }
            catch (Exception) { }
            if (dto != null)
            {
                // Null properties are left out of the JSON, so the client sees only the fields
                // each operation filled.
                var settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                var json = JsonConvert.SerializeObject(dto, settings);
                context.Response.Write(json);
            }
        }

        private async Task HandleLoginError(Exception exception)
        {
            var ctx = HttpContext.Current;
            try
            {
                // In portal mode a successful portal login returns quietly and the caller
                // continues as logged in; a failed one throws AuthenticationException with the
                // login error as its inner exception.
                if (RunningInPortal)
                {
                    var res = await LoginPortal();
                    if (res.Item1)
                    {
                        return;
                    }
                    else
                    {
                        throw new AuthenticationException(string.Empty, res.Item2);
                    }
                }
                string err = null;
                if (string.IsNullOrEmpty(err))
                { 
                    err = "Chybné přihlašovací údaje.";
                }
                ctx.Response.Clear();
                ctx.Response.StatusCode = 401;
                // The message is sent Base64-encoded as UTF-8 so its non-ASCII characters survive
                // in the header; the same text is written as the body.
                ctx.Response.AddHeader("X-WF-Error", Convert.ToBase64String(Encoding.UTF8.GetBytes(err)));
                // For a SOAP fault with a LoginError detail, that value is sent as an extra
                // X-WF-LoginError header.
                if (exception is SoapException ex)
                {
                    var loginError = ex.Fault?.Detail.LoginError;
                    if (!string.IsNullOrEmpty(loginError))
                    {
                        ctx.Response.AddHeader("X-WF-LoginError", loginError);
                    }
                }
                ctx.Response.Write(err);
                // The response is ended here, so nothing after the caller's call is written to the
                // client.
                ctx.Response.End();
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        public async Task<(bool, Exception)> LoginPortal()
        {
            var ctx = HttpContext.Current;
            try
            {
                // Returns (true, null) when already logged in, the result of a login with the
                // stored portal credentials otherwise, and (false, null) when there is no current
                // controller.
                if (Controller.Current != null)
                {
                    if (Controller.Current.IsLogged())
                        return (true, null);

                    var portalLogin = Controller.Current.PortalLogin;
                    var portalPwd = Controller.Current.PortalPwd;
                    return await Controller.Current.Login(portalLogin, portalPwd).ConfigureAwait(true);
                }
                return (false, null);
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        private static Regex _mailRegex = new Regex(@"^(([^<>()\[\]\\.,;:\s@""]+(\.[^<>()\[\]\\.,;:\s@""]+)*)|("".+""))@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}])|(([a-zA-Z\-0-9]+\.)+[a-zA-Z]{2,}))$");
        public async Task<Common.DTO.DataDTO> LoginRegistrationRequest(string[] regInfo)
        {
            // provest screening
            var results = new Dictionary<string, string>();
            // Each element is "key=value" and splits at the first '='; elements without '=' are
            // skipped, and a repeated key throws ArgumentException from Dictionary.Add.
            foreach (var value in regInfo)
            {
                var eqIdx = value.IndexOf('=');
                if (eqIdx != -1)
                {
                    var key = value.Substring(0, eqIdx);
                    var itemVal = eqIdx < value.Length ? value.Substring(eqIdx + 1) : "";
                    if ((Array.IndexOf(_regRequiredFields, key) > -1) && string.IsNullOrEmpty(itemVal))
                    {
                        throw new FormValidationException(key, "Field value required.");
                    }
                    if (_regSizes.TryGetValue(key, out var size) && (itemVal.Length > size))
                    {
                        throw new FormValidationException(key, $"Value is too long (max. {size}).");
                    }
                    if ("regEmail".Equals(key) && !_mailRegex.IsMatch(itemVal))
                    {
                        throw new FormValidationException(key, "Invalid email address.");
                    }
                    results.Add(key, itemVal);
                }
            }
            // The password rule is applied only after every field has passed its own checks.
            if (results.TryGetValue("regPassword", out var pwd))
            {
                if (!CheckPasswordComplexity(pwd))
                    throw new FormValidationException("regPassword", "Heslo nesplňuje bezpečnostní požadavky.");
            }


            var ctx = HttpContext.Current;
            try
            {
                // With no current controller the result is null, which leaves the response body
                // empty.
                if (Controller.Current != null)
                {
                    return await Controller.Current.LoginRegistrationRequest(Controller.Current.Config.RegistrationLogin, 
                        Controller.Current.Config.RegistrationPassword, 
                        results.GetValue("regSex"),
                        results.GetValue("regFirstName"),
                        results.GetValue("regSurname"),
                        results.GetValue("regLogin"),
                        results.GetValue("regPassword"),
                        results.GetValue("regMobile"),
                        results.GetValue("regEmail"),
                        results.GetValue("regPartnerName"),
                        results.GetValue("regContractNumber")).ConfigureAwait(true);
                }
                return null;
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        /// <summary>
        /// Kontrola složitosti hesla: min. 7 znaků, alespoň 1 velké a malé písmeno, číslo a jiný znak.
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        private bool CheckPasswordComplexity(string password)
        {
            bool isValid = true;
            var regEx = Controller.Current.Config.PasswordComplexityRexEx;
            // A configured pattern replaces the built-in rule; Regex.IsMatch accepts a match
            // anywhere in the password unless the pattern is anchored.
            if (string.IsNullOrEmpty(regEx))
            {
                int cdsUp = 0, cdsLow = 0, cdsNum = 0, cdsOth = 0;
                // Passwords of six characters or fewer are never counted, so all counts stay zero
                // and the check fails.
                if (password.Length > 6)
                {
                    foreach (var c in password)
                    {
                        if ((c >= 'A') && (c <= 'Z'))
                        {
                            cdsUp++;
                        }
                        else if ((c >= 'a') && (c <= 'z'))
                        {
                            cdsLow++;
                        }
                        else if ((c >= '0') && (c <= '9'))
                        {
                            cdsNum++;
                        }
                        else
                        {
                            // Any character outside ASCII letters and digits counts as "other":
                            // "Abcdef1é" passes, while "Abcdefg1" fails for lacking one.
                            cdsOth++;
                        }
                    }
                }
                if ((cdsUp < 1) || (cdsLow < 1) || (cdsNum < 1) || (cdsOth < 1))
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = Regex.IsMatch(password, regEx);
            }

            return isValid;
        }

        public async Task Logout()
        {
            var ctx = HttpContext.Current;
            try
            {
                if (Controller.Current != null)
                {
                    // Logout(true) is used here as well as in the CheckLoginOrg probe.
                    await Controller.Current.Logout(true).ConfigureAwait(true);
                }
            }
            finally
            {
                HttpContext.Current = ctx;
            }
        }

        private QIDataDTO ParsePostedContent(HttpContext context)
        {
            QIDataDTO result = null;
            string strB = null;
            // The whole body is read, so this can run only once per request; an empty body or JSON
            // that fails to parse gives null without an error.
            using (var sr = new StreamReader(context.Request.InputStream))
            {
                strB = sr.ReadToEnd();
            }
            if (!string.IsNullOrEmpty(strB))
            {
                try
                {
                    result = JsonConvert.DeserializeObject<QIDataDTO>(strB);
                }
                catch { }
            }

            if (result != null)
            {
                // IDs inside the parsed DTO are decrypted before any caller uses them.
                DecryptSentData(result);
            }

            return result;
        }


        private string DecryptFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return filter;

            // For "K1:abc|K2:def|x" the result is decrypted K1 "=abc", a newline, decrypted K2
            // "=def", a newline, then "x"; a key that decrypts to null leaves only "=value".
            var strs = filter.Split('|');
            var result = new StringBuilder(filter.Length);
            for (int i = 0; i < strs.Length; i++)
            {
                if (i > 0)
                    result.Append(Environment.NewLine);

                var fname = strs[i];
                var delimiter = fname.IndexOf(':');
                if (delimiter < 0)
                {
                    result.Append(fname);
                    continue;
                }
                var decr = Decrypt(fname.Substring(0, delimiter));
                if (decr != null)
                    result.Append(decr);
                result.Append('=');
                result.Append(fname.Substring(delimiter + 1));
            }
            return result.ToString();
        }

        private void DecryptSentData(QIDataDTO result)
        {
            // Posted forms, records and selection parameters are decrypted only when EncryptIDs is
            // on; otherwise they are used as sent.
            if (!Controller.Current.Config.EncryptIDs)
                return;
            Decrypt(result.FormData);
            Decrypt(result.Record);
            Decrypt(result.SelectionParams);
        }

        private void Decrypt(SelectionParams sel)
        {
            if (sel == null)
                return;
            // Each ID and each nested form and record of the selection parameters is decrypted in
            // place.
            sel.CurrentDSPFID = Decrypt(sel.CurrentDSPFID);
            sel.DSPFID = Decrypt(sel.DSPFID);
            sel.PFPFID = Decrypt(sel.PFPFID);
            Decrypt(sel.DataForm);
            Decrypt(sel.SelectionForm);
            Decrypt(sel.CurrentRecord);
            Decrypt(sel.OriginalRecord);
        }

        private void Decrypt(Record rec)
        {
            if (rec == null)
                return;
            // The record's parent master ID and record ID are decrypted in place, then only the
            // field values picked out below.
            rec.MasterIDParent = Decrypt(rec.MasterIDParent);
            rec.RecID = Decrypt(rec.RecID);
            var fvs = rec.FieldValues;
            if (fvs != null)
            {
                foreach (var fv in fvs)
                {
                    // Only ID-like fields are decrypted: names "ic" or "u", names starting "ic_"
                    // or "u_", or names ending ".ic", ".u", ".ic_a", ".u_a", ".ic_b" or ".u_b".
                    // "Customer.ic" is decrypted, "Customer.icx" is not.
                    if ("ic".Equals(fv.Name) || "u".Equals(fv.Name) || fv.Name.StartsWith("ic_") || fv.Name.StartsWith("u_") ||
                        fv.Name.EndsWith(".ic") || fv.Name.EndsWith(".u") || fv.Name.EndsWith(".ic_a") ||
                        fv.Name.EndsWith(".u_a") || fv.Name.EndsWith(".ic_b") || fv.Name.EndsWith(".u_b"))
                    {
                        fv.Value = Decrypt(fv.Value);
                    }
                }
            }
        }

        private void Decrypt(Form frm)
        {
            if (frm == null)
                return;
            // The form IDs, every dataset's IDs and every record in each dataset are decrypted in
            // place.
            frm.PFID = Decrypt(frm.PFID);
            frm.PFPFID = Decrypt(frm.PFPFID);
            var dm = frm.DataModule;
            if (dm != null)
            {
                foreach (var ds in dm.Datasets)
                {
                    ds.DSID = Decrypt(ds.DSID);
                    ds.DSPFID = Decrypt(ds.DSPFID);
                    ds.InnerDSDSID = Decrypt(ds.InnerDSDSID);
                    ds.OuterDSDSID = Decrypt(ds.OuterDSDSID);
                    ds.MasterDSPFID = Decrypt(ds.MasterDSPFID);
                    ds.MasterIDParent = Decrypt(ds.MasterIDParent);

                    var recs = ds.Records;
                    if (recs != null)
                    {
                        foreach (var rec in recs)
                        {
                            Decrypt(rec);
                        }
                    }
                }
            }
        }


        private string ParseMasterID(string masterid)
        {
            if (!string.IsNullOrEmpty(masterid))
            {
                // A value with a comma is split at the first comma and each half is decrypted and
                // rejoined; if a half decrypts to null it becomes empty, so the result can be
                // ",x".
                var idx = masterid.IndexOf(',');
                if (idx > -1)
                {
                    string l = masterid.Substring(0, idx);
                    string v = masterid.Substring(idx + 1);
                    // In development mode a plain numeric pair such as "12,34" is passed on
                    // unchanged.
                    if (Controller.Current.Config.IsDevelopment && l.IsWholeNumber() && v.IsWholeNumber())
                        return masterid;
                    else
                        masterid = Decrypt(l) + "," + Decrypt(v);
                }
                else
                {
                    // A value without a comma is decrypted as a whole; null or empty input is
                    // returned unchanged.
                    masterid = Decrypt(masterid);
                }
            }
            return masterid;

        }

        private string Decrypt(string data)
        {
            // Null or empty input comes back unchanged rather than being decrypted.
            if (string.IsNullOrEmpty(data))
                return data;
            string strDec = Controller.Current.Decrypt(data);
            // A result of "," or "0," is turned into null, and callers treat null as no ID.
            if ((strDec == ",") || (strDec == "0,"))
                strDec = null;
            return strDec;
        }

        /// <summary>
        /// Bound by Newtonsoft from the posted JSON. hash, signature and publicCert feed the
        /// signature check, with the last two Base64-encoded, and token is appended to the server
        /// address for the post.
        /// </summary>
        public class SignatureDto
        {
            public string token;
            public string data;
            public string fileName;
            public string hash;
            public string signature;
            public string publicCert;
        }

        /// <summary>
        /// Bound from the posted JSON; the whole object, with its nested nia result, goes to
        /// GetSignedDataStringNia, and token selects where the XML is posted.
        /// </summary>
        public class NiaSignatureDto
        {
            public string token;
            public string data;
            public string fileName;
            public string hash;
            public NiaSignatureDtoNia nia;
        }

        /// <summary>
        /// String fields bound from the nested "nia" JSON object; they are passed as part of
        /// NiaSignatureDto when the signed-data XML is built.
        /// </summary>
        public class NiaSignatureDtoNia
        {
            public string status;
            public string detail;
            public string idUkonu;
            public string sePP;
            public string loA;
            public string cas;
            public string vysledekOvereni;
        }

    }
}
