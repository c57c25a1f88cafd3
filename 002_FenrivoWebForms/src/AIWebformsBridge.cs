/*
 * Implements the platform callbacks that AIChatEngine uses in this WebForms app: loading the
 * system prompt, supplying the culture, composing mail and SMS, dialing, confirming writes and
 * opening forms. Each communication tool either sends a JSON node to ToolHandler, when one is set,
 * or queues a "#scheme:" string in _toolResult. AIChatData drains that queue through
 * GetToolResults after each message and turns the entry into a link. Write confirmations and form
 * opening go to the controller's AICommunicationHandler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QI.Services;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Bridge between WebForms Controller and AIChatEngine.
    /// </summary>
    public class AIWebformsBridge : IAIPlatformBridge
    {                        

        private AIChatData _aiChatData;
        private Fenrivo.WebForms.QI.Controller _controller;
        /// <summary>
        /// The compose and dialer methods fill this only when ToolHandler is null, and
        /// GetToolResults empties it.
        /// </summary>
        private List<string> _toolResult = new();
        public AIWebformsBridge(AIChatData aiChatData, QI.Controller controller)
        {
            _aiChatData = aiChatData;
            _controller = controller;
        }

        /// <summary>Tool event handler - can be set to receive tool execution notifications.</summary>
        public Action<JsonNode> ToolHandler { get; set; }

 
        public async Task<string> LoadSuperSystemPromptAsync()
        {
            // The method returns an empty string when the prompt file is missing or unreadable;
            // the error is only logged.
            string retVal = "";            
            try
            {
                using FileStream stream = System.IO.File.OpenRead(System.Web.Hosting.HostingEnvironment.MapPath("~/resources/ai_super_system_prompt.txt"));
                using StreamReader reader = new StreamReader(stream);
                retVal = await reader.ReadToEndAsync();
                // The {BASE_URL} placeholder in the prompt file is replaced with the fixed site
                // address.
                retVal = retVal.Replace("{BASE_URL}", "https://qimobile.example");
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatDataContext] Super prompt load error: " + ex.Message, "LoadSuperSystemPromptAsync");                
            }
            return retVal;
        }

        public Task<AIRuntimeContext> GetRuntimeContextAsync(CancellationToken ct = default)
        {
            // Only the culture name of the current thread is supplied, for example "cs-CZ".
            return Task.FromResult(new AIRuntimeContext
            {
                SystemCulture = CultureInfo.CurrentCulture.Name,
            });
        }

        #region IAIPlatformBridge — Communication

        public Task<string> ComposeEmailAsync(IList<string> to, string subject, string body)
        {
            if (ToolHandler != null)
            {
                var toolNode = new JsonObject
                {
                    ["type"] = "tool_email",
                    ["to"] = string.Join(",", to),
                    ["subject"] = subject,
                    ["body"] = body,
                };

                ToolHandler(toolNode);
            }
            else
            {
                // Example: recipients ["a","b"] and subject "Hi there" give
                // "#mailto:a,b?subject=Hi%20there&body=...". Recipients are joined unescaped,
                // while subject and body are percent-encoded.
                _toolResult.Add($"#mailto:{string.Join(",", to)}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
            }

            // Success is reported on both routes; nothing here sends the message.
            return Task.FromResult(JsonSerializer.Serialize(new { success = true }));
        }

        public Task<string> ComposeSmsAsync(IList<string> to, string body)
        {
            if (ToolHandler != null)
            {
                var toolNode = new JsonObject
                {
                    ["type"] = "tool_sms",
                    ["to"] = string.Join(",", to),
                    ["body"] = body,
                };

                ToolHandler(toolNode);
            }
            else
            {
                _toolResult.Add($"#sms:{string.Join(",", to)}?body={Uri.EscapeDataString(body)}");
            }

            return Task.FromResult(JsonSerializer.Serialize(new { success = true }));
        }

        public string OpenPhoneDialer(string to)
        {
            if (ToolHandler != null)
            {
                var toolNode = new JsonObject
                {
                    ["type"] = "tool_tel",
                    ["to"] = to,
                };
                ToolHandler(toolNode);
            }
            else
            {
                // The number is queued unescaped.
                _toolResult.Add($"#tel:{to}");
            }
            return JsonSerializer.Serialize(new { success = true });
        }

        /// <summary>Confirms AI write action by prompting the user via the active platform UI.
        /// Descriptions are AI-generated in a localized language; translated titles and button text are here.</summary>
        public Task<bool> ConfirmWriteAsync(WriteConfirmationRequest request)
        {
            // A null request is declined without showing anything.
            if (request == null) return Task.FromResult(false);

            var locMgr = QI.Controller.Current.LocalizationManager;

            string title;
            switch (request.Operation)
            {
                case WriteOperation.Insert: title = locMgr.GetText("AIConfirmInsertTitle"); break;
                case WriteOperation.Update: title = locMgr.GetText("AIConfirmUpdateTitle"); break;
                case WriteOperation.Delete: title = locMgr.GetText("AIConfirmDeleteTitle"); break;
                // Any other operation falls back to the chat title.
                default: title = locMgr.GetText("AIChatTitle"); break;
            }

            string message;
            if (request.Operation == WriteOperation.Delete)
            {
                // The fallback template is used when the text lookup returns null. {0} takes the
                // master id and {1} the area name, and each shows "?" when missing.
                var deleteFmt = locMgr.GetText("AIConfirmDeleteMessage") ?? "Delete {0} in {1}?";
                message = string.Format(deleteFmt, request.MasterId ?? "?", request.AreaName ?? "?");
            }
            else
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(request.AreaName ?? "?");
                if (!string.IsNullOrEmpty(request.MasterId))
                    sb.Append(" (MasterId: ").Append(request.MasterId).Append(')');
                // The header line ends here, and each field then starts on its own line as "name:
                // value".
                sb.AppendLine();
                if (request.Fields != null)
                    foreach (var (js, val) in request.Fields)
                        sb.Append('\n').Append(js).Append(": ").Append(val);
                message = sb.ToString();
            }

            string accept = locMgr.GetText("AIConfirm");
            string cancel = locMgr.GetText("AICancel");

            // The user's choice in the alert becomes the result.
            return _controller.AICommunicationHandler.DisplayAlert(title, message, accept, cancel);
        }

        public List<string> GetToolResults(bool clear = true)
        {
            if(_toolResult.Count <= 0)
                return new List<string>();
            List<string> retVal = new List<string>(1);
            // Only the most recent entry is returned. If an email and then an SMS were queued,
            // only the SMS entry comes back, and with clear set both are discarded.
            retVal.Add(_toolResult[_toolResult.Count - 1]);
            if(clear)
                _toolResult.Clear();
            return retVal;
        }


        /// <summary>
        /// Forwards to the controller's handler unchanged.
        /// </summary>
        public Task<string> OpenFormAsync(string pfpfid) =>
            _controller.AICommunicationHandler.OpenForm(pfpfid);

        #endregion
    }
}
