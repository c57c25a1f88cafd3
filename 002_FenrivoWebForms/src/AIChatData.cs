/*
 * Wraps an AIChatEngine for a WebForms chat and turns each reply into HTML for the page. The
 * constructor connects the engine to an AIWebformsBridge, which the engine calls back for tools,
 * and waits for engine initialization to finish. SendMessageAsync gets a reply from the engine and
 * then checks the bridge for queued tool results. With no tool results, the reply is rendered from
 * Markdown and passed to ProcessLinks, which rewrites record references into javascript: links
 * built by GenerateRecordLink. Otherwise the tool entries replace the reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Markdig;
using QI.Services;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Minimal AI chat data manager for WebForms.
    /// Thin wrapper around AIChatEngine — delegates all AI logic to QI.Services.AIChatEngine.
    /// </summary>
    public class AIChatData
    {
        /// <summary>
        /// Resets chat to initial state
        /// </summary>
        public void ClearChat()
        {
            _engine.Clear();
        }

        /// <summary>
        /// The engine reads this through a lambda, so it sees the configuration flag as it is at
        /// each call rather than a value fixed at construction.
        /// </summary>
        private bool IsDebugMode => _controller.QISession.Configuration.DebugMode;

        private QI.Controller _controller;
        private AIWebformsBridge _bridge;
        private AIChatEngine _engine;

         /// <summary>
         /// This is shared by all instances and is built the first time SendMessageAsync needs it.
         /// </summary>
         private static MarkdownPipeline _markdownPipeline;

        /// <summary>
        /// Creates a new instance of AIChatData
        /// </summary>
        public AIChatData(QI.Controller controller)
        {
            this._controller = controller;
            _bridge = new AIWebformsBridge(this, controller);
            _engine = new AIChatEngine(controller.QISession, _bridge, () => IsDebugMode, new MarkdownLinkBuilder("https://qimobile.example/form", "Otevřít záznam"));
            // Initialization must finish before the constructor returns. When a synchronization
            // context is present, AsyncContext.Run runs the task on its own context instead of
            // blocking on the current one.
            if (System.Threading.SynchronizationContext.Current == null)
                _engine.InitializeAsync().GetAwaiter().GetResult();
            else
                Nito.AsyncEx.AsyncContext.Run(() => _engine.InitializeAsync());
        }


        /// <summary>
        /// Tool event handler - can be set to receive tool execution notifications.
        /// Delegates to the bridge for backwards compatibility.
        /// </summary>
        public Action<JsonNode> ToolHandler
        {
            get => _bridge.ToolHandler;
            set => _bridge.ToolHandler = value;
        }

        /// <summary>Sets form context enriching the next outgoing message.</summary>
        public void SetPendingFormContext(string context) => _engine.SetPendingFormContext(context);

        /// <summary>
        /// Sends a message to the AI and returns the processed response.
        /// </summary>
        public async Task<string> SendMessageAsync(string message)
        {
            // Null or empty input returns null without calling the engine.
            if (string.IsNullOrEmpty(message))
                return null;

            string modelMessage = "";
            try
            {
                var response = await _engine.SendMessageAsync(message);

                // Reading the results also empties the bridge's queue, so entries from this
                // message don't carry into the next one.
                List<string> toolResults = _bridge.GetToolResults();

                if (toolResults.Count == 0)
                {
                    if (_markdownPipeline == null)
                        _markdownPipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                    // A null reply renders as empty. Links are rewritten in the rendered HTML, not
                    // in the Markdown source.
                    modelMessage = ProcessLinks(Markdown.ToHtml(response ?? "", _markdownPipeline));
                }
                else if (toolResults.Count == 1)
                    modelMessage = toolResults[0];
                else
                {
                    var sb = new StringBuilder();
                    // Each entry goes through TranslateTool, which yields an empty paragraph for
                    // an unknown prefix.
                    foreach (var t in toolResults) { sb.Append("<p>"); sb.Append(TranslateTool(t)); sb.Append("</p>"); }
                    modelMessage = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether from the engine or from rendering, becomes the message text
                // instead of propagating.
                modelMessage = "❌ " + ex.Message;
            }
            return modelMessage;
        }

        private string ProcessLinks(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Example: "(MasterId: 15,7)" captures "15,7". The last part, "7", selects the first
            // configured area whose FunctionId ends with ",7". That area's ViewFunctionId, or else
            // its FunctionId, replaces the engine's last view or function id.
            const string MasterPattern = @"\(Master[Ii][Dd]:\s*([0-9,]+)\)";
            text = Regex.Replace(text, MasterPattern, match =>
            {
                var extractedData = match.Groups[1].Value.Trim();
                var parts = extractedData.Split(',');

                var viewFunctionId = _engine.LastViewFunctionId ?? _engine.LastFunctionId;

                if (parts.Length >= 2)
                {
                    if (_engine.Config?.Areas != null)
                    {
                        var areaId = parts[parts.Length - 1];
                        var area = System.Linq.Enumerable.FirstOrDefault(_engine.Config.Areas, a => a.FunctionId != null && a.FunctionId.EndsWith("," + areaId));
                        if (area != null)
                            viewFunctionId = area.ViewFunctionId ?? area.FunctionId;
                    }
                }

                if (!string.IsNullOrEmpty(viewFunctionId))
                {
                    // The regex lets the capture hold only digits and commas, so it is quoted into
                    // the script call without further encoding.
                    var js = GenerateRecordLink(viewFunctionId, "'" + extractedData + "'");
                    return $"[Otevřít záznam]({js})";
                }

                return match.Value;
            });

            // Pattern matches formatted record URLs with functionId, masterId and an optional pfpfid
            const string UrlPattern = @"https?:\d*//.*/form\?functionId=([^&""]+)&amp;masterId=([^&""]+)(?:&amp;pfpfid=([^""]*))?(?=\"")";

            // This matches an href value that ends at a double quote. Query separators appear as
            // &amp; because the text is already HTML. The pfpfid group is captured but not used.
            text = Regex.Replace(text, UrlPattern, match =>
            {
                var functionId = Uri.UnescapeDataString(match.Groups[1].Value);
                var masterId = Uri.UnescapeDataString(match.Groups[2].Value);

                // An empty masterId becomes the script literal null; any other value is encoded
                // and quoted.
                if (string.IsNullOrEmpty(masterId))
                    masterId = "null";
                else masterId = "'"+ EncodeScriptString(masterId) + "'";

                if (!string.IsNullOrEmpty(functionId) && !string.IsNullOrEmpty(masterId))
                    return GenerateRecordLink(functionId, masterId);


                return match.Value;
            });

            // This strips a bracketed label, the following "(" and a whole anchor, when no ")"
            // comes right after that anchor.
            text = Regex.Replace(text, @"\[[^\]]*\]\(<a[^>]*>.*?</a>(?!\))", "");

            return text;
        }

        public string GenerateRecordLink(string functionId, string masterId)
        {
            // masterId is inserted as given, so callers pass a ready script literal such as null
            // or a quoted string. Only functionId is encoded here.
            return $"javascript:Fenrivo.WebForms.WebApp.WebFormsApp.GetForm('{EncodeScriptString(functionId)}', {masterId}, Fenrivo.WebForms.WebApp.WebFormsApp.CurrentForm)";
        }

        /// <summary>A quoted JavaScript string inside a javascript: URL in an HTML attribute.</summary>
        private static string EncodeScriptString(string value)
        {
            return System.Web.HttpUtility.HtmlAttributeEncode(System.Web.HttpUtility.JavaScriptStringEncode(value ?? string.Empty).Replace("%", "\\u0025"));
        }

        internal static string TranslateTool(string toolItem)
        {
            var retVal = "";
            // Example: "#tel:123" gives an anchor with href "tel:123". An entry without one of the
            // three prefixes gives an empty string.
            if (toolItem.StartsWith("#mailto:"))
                retVal = "<a href=\"" + toolItem.Substring(1) + "\">Klikněte pro odeslání mailu</a>";
            else if (toolItem.StartsWith("#sms:"))
                retVal = "<a href=\"" + toolItem.Substring(1) + "\">Klikněte pro odeslání sms</a>";
            else if (toolItem.StartsWith("#tel:"))
                retVal = "<a href=\"" + toolItem.Substring(1) + "\">Klikněte pro volání</a>";
            return retVal;
        }
    }
}
