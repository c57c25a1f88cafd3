using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Fenrivo.WebForms.WebApp;
using CorePCL;
using Markdig;
using QI;
using QI.Services;
using WebForms.Common.Json;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// Data context for AI chat.
	/// </summary>
	public class TestAIChatData
	{
		private const int MaxToolSteps = 10;
		
		private readonly QI.Controller _controller;
		private readonly OpenAIService _openAIService = null!;
		private readonly QiAiConfigService _configService = null!;
		private readonly QiSearchService _searchService = null!;
		private readonly LocalizationManager _localization = null!;
		
		public List<AIChatMessage> Messages { get; } = [];
		
		private CancellationTokenSource? _cancellationTokenSource;
		private string _superSystemPrompt = string.Empty;
		private Task? _loadSuperPromptTask;
		private Task? _loadConfigTask;
		private bool _isLoading;
		private bool _isConfigLoaded;
		
		// Token usage tracking - total tokens from last API call
		private int _totalTokensUsed = 0;
		// Approximate context window size
		private const int MaxContextTokens = 128000;
		
		/// <summary>
		/// The value is capped at 1.0. At 64,000 tokens it is 0.5, and any count at or over 128,000
		/// shows as full.
		/// </summary>
		public double TokenUsageProgress => Math.Min(1.0, (double)_totalTokensUsed / MaxContextTokens);
		public string TokenUsageText => _totalTokensUsed > 0 ? $"{_totalTokensUsed:N0} / {MaxContextTokens:N0}" : "";
		public bool ShowTokenUsage => _totalTokensUsed > 0;
		
		/// <summary>
		/// Clears the chat history.
		/// </summary>
		public void ClearChat()
		{
			// Clearing resets the usage display too, because ShowTokenUsage depends on a nonzero
			// count.
			Messages.Clear();
			_totalTokensUsed = 0; // Reset token usage
		}
		
		private QiAiConfig? _aiConfig;
		private List<ToolDefinition> _tools = null!;
		
		// Debug mode
		private bool IsDebugMode => _controller.AppConfiguration.DebugMode;
		
		private string _connectionUrl = null!;
		private string _baseUrl = null!;
		private string _sessionId = null!;
		
		// Text value for message input binding
		private string _messageText = string.Empty;
		
		// Last function ID used for queries (to generate links)
		private string? _lastFunctionId;
		private string? _lastViewFunctionId;
		
		public TestAIChatData(QI.Controller controller)
		{
			_controller = controller;
			_localization = _controller.LocalizationManager;
			_configService = new QiAiConfigService();
			_searchService = new QiSearchService();
			
			// Initialize with default message on first load
			_messageText = _localization.GetText("AIChatDefaultPrompt");
				
			var connection = _controller.AppConfiguration.GetCurrentConnection();
			// Get base URL from connection - use as escaped URL for session (like WebFormsApp)
			_connectionUrl = connection?.Url ?? string.Empty;
			_baseUrl = GetBaseUrl(_connectionUrl);
			_sessionId = _controller.SessionTicket ?? string.Empty;
			
			Log.WriteLine("[AIChatDataContext] Connection URL: " + _connectionUrl);
			Log.WriteLine("[AIChatDataContext] Base URL: " + _baseUrl);
			Log.WriteLine("[AIChatDataContext] Session ID: " + (string.IsNullOrEmpty(_sessionId) ? "(none)" : "(set)"));
			
			var config = _controller.SessionConfiguration;
			// Pass the full server URL (protocol + host) to the service
			// The service will extract the base URL for API and GPT URL for file URLs
			// Configuration.AIServerURL returns service-format URL, pass it directly
			_openAIService = new OpenAIService(
				config!.AIAPIKey!,
				config!.AIServerURL!,  // Pass service URL directly, service extracts base URL
				config!.AIModelName!
			);
			
			// Load super system prompt
			_loadSuperPromptTask = LoadSuperSystemPromptAsync();
			
			// Load config
			_loadConfigTask = LoadConfigAsync();
		}
		
		private async Task LoadConfigAsync()
		{
			try
			{
				Log.WriteLine("[AIChatDataContext] LoadConfigAsync starting, URL: " + _connectionUrl);
				_aiConfig = await _configService.LoadConfigAsync(_connectionUrl, _sessionId);
				
				// Handle 401 - session expired
				if (_aiConfig.HttpStatus == 401)
				{
					Log.WriteLine("[AIChatDataContext] Config returned 401, attempting relogin...");
					
					var session = _controller.QISession;
					var result = await session.LoginAsync();
					
					if (result.Status == QISession.ResultStatusEnum.Success)
					{
						Log.WriteLine("[AIChatDataContext] Relogin successful, retrying config load...");
						// Update session ID after relogin
						_sessionId = session.Configuration.SessionTicket;
						// Retry config load
						_aiConfig = await _configService.LoadConfigAsync(_connectionUrl, _sessionId);
					}
					else
					{
						Log.WriteLine($"[AIChatDataContext] Relogin failed: {result.Status}");
					}
				}
				
				_tools = BuildTools(_aiConfig);
				_isConfigLoaded = true;
				Log.WriteLine($"[AIChatDataContext] Config loaded: {_aiConfig.Areas.Count} areas");
			}
			catch (Exception ex)
			{
				Log.WriteLine("[AIChatDataContext] Config load error: " + ex.Message);
				// Even after a failure, the chat can still run without tools, because the model is
				// offered no search function.
				_isConfigLoaded = true; // Mark as loaded even on error
				_tools = [];
			}
		}
		
		private async Task LoadSuperSystemPromptAsync()
		{
			try
			{
				using (var stream = System.IO.File.OpenRead(
					System.Web.Hosting.HostingEnvironment.MapPath("~/resources/ai_super_system_prompt.txt")))
				using (var reader = new StreamReader(stream))
				{
					_superSystemPrompt = await reader.ReadToEndAsync();
					// Replace placeholders with actual values
					_superSystemPrompt = _superSystemPrompt.Replace("{BASE_URL}", "https://qimobile.example");
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine("[AIChatDataContext] Super prompt load error: " + ex.Message);
				// An empty prompt is skipped when the system prompt is built.
				_superSystemPrompt = string.Empty;
			}
		}
		
		private string GetBaseUrl(string connectionUrl)
		{
			if (string.IsNullOrEmpty(connectionUrl))
				return "https://qi.example/mobile";
			
			var qIdx = connectionUrl.IndexOf('?');
			if (qIdx > 0)
				connectionUrl = connectionUrl.Substring(0, qIdx);
			
			const string cgiBin = "/cgi-bin/";
			var cIdx = connectionUrl.IndexOf(cgiBin, StringComparison.Ordinal);
			if (cIdx > 0)
				connectionUrl = connectionUrl.Substring(0, cIdx);
			
			return connectionUrl.TrimEnd('/');
		}
		
		private List<ToolDefinition> BuildTools(QiAiConfig? config)
		{
			// With no areas, no tools are offered, and the model can only answer from the prompt
			// and history.
			if (config?.Areas == null || config.Areas.Count == 0)
				return [];
			
			// The enum limits the model's area argument to configured names. ExecuteQiSearchAsync
			// still checks the name and reports unknown areas.
			var areaNames = config.Areas.Select(a => a.Name).ToList();
			var areaNamesStr = string.Join(", ", areaNames);
			
			var tools = new List<ToolDefinition>();
			
			// qi_search tool - single tool for all searching
			tools.Add(new ToolDefinition
			{
				Name = "qi_search",
				Description = "Search for information in QI system. Use keywords in query, choose appropriate area.",
				Parameters = new Dictionary<string, object>
				{
					["type"] = "object",
					["properties"] = new Dictionary<string, object>
					{
						["query"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Search keywords (can be multiple words separated by space)" },
						["area"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = areaNames, ["description"] = $"Search area: {areaNamesStr}" }
					},
					["required"] = new[] { "query", "area" }
				}
			});
			
			return tools;
		}
		
		private async Task<string> BuildFullSystemPromptAsync()
		{
			var sections = new List<string>();
			
			// Add super system prompt
			if (!string.IsNullOrEmpty(_superSystemPrompt))
			{
				sections.Add(_superSystemPrompt);
				Log.WriteLine($"[AIChatDataContext] Super prompt length: {_superSystemPrompt.Length} chars");
			}
			else
			{
				Log.WriteLine("[AIChatDataContext] WARNING: Super prompt is empty!");
			}
			
			// Add runtime context - current time and user (evaluated per call, not cached)
			var contextSection = new List<string> { "RUNTIME CONTEXT (always accurate for this message):" };
			// The time is read on every call, so each message gets the current time and not the
			// time the chat opened.
			var now = DateTimeOffset.Now;
			contextSection.Add($"- Current date/time: {now:yyyy-MM-dd HH:mm} (ISO: {now:O})");
			contextSection.Add($"- Day of week: {now:dddd}");
			contextSection.Add($"- Timezone: {TimeZoneInfo.Local.DisplayName} (UTC offset {now.Offset:hh\\:mm})");
			var sessionConfig = _controller.QISession.Configuration.SessionConfiguration;
			if (sessionConfig != null)
			{
				if (!string.IsNullOrEmpty(sessionConfig.UserName))
				{
					// First name = last whitespace-separated token of the full name.
					// The full name may be given as "Last First".
					var firstName = sessionConfig.UserName.Split(' ').LastOrDefault() ?? sessionConfig.UserName;
					contextSection.Add($"- User full name: {sessionConfig.UserName}");
					contextSection.Add($"- User first name: {firstName} (address the user by first name occasionally in a friendly, familiar way)");
				}
				if (!string.IsNullOrEmpty(sessionConfig.UserEmail))
					contextSection.Add($"- User email: {sessionConfig.UserEmail}");
				if (!string.IsNullOrEmpty(sessionConfig.UserID))
					contextSection.Add($"- User ID (QI): {sessionConfig.UserID}");
				if (!string.IsNullOrEmpty(sessionConfig.LoginID))
					contextSection.Add($"- Login: {sessionConfig.LoginID}");
				if (!string.IsNullOrEmpty(sessionConfig.OrganizationName))
					contextSection.Add($"- Organization: {sessionConfig.OrganizationName}");
				if (!string.IsNullOrEmpty(sessionConfig.Version))
					contextSection.Add($"- QI server version: {sessionConfig.Version}");
			}
			// A failure here only drops the App line, and the rest of the prompt is still built.
			try
			{
				var appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name ?? "unknown";
				contextSection.Add($"- App: {appName}");
			}
			catch (Exception ex)
			{
				Log.WriteLine($"[AIChatDataContext] AppInfo read failed: {ex.Message}");
			}
			contextSection.Add($"- System culture: {System.Globalization.CultureInfo.CurrentCulture.Name}");
			sections.Add(string.Join("\n", contextSection));
			
			// Add user language instruction at the end
			var language = sessionConfig?.Language ?? "cs";
			sections.Add($"USER LANGUAGE: {language} - Always respond in this language.");
			
			var fullPrompt = string.Join("\n\n", sections);
			Log.WriteLine($"[AIChatDataContext] Full system prompt length: {fullPrompt.Length} chars");
			var aiConfigInfo = _aiConfig?.Areas != null ? $"Areas: {_aiConfig.Areas.Count}" : "No areas";
			Log.WriteLine($"[AIChatDataContext] {aiConfigInfo}");
			
			return fullPrompt;
		}
		
		public async Task<string> SendMessageAsync(string message)
		{
			// Returns null, not an empty string, for null or empty input, and nothing is added to
			// Messages.
			if (string.IsNullOrEmpty(message))
				return null;
			
			string result = string.Empty;
			
			// Wait for super prompt to load
			if (_loadSuperPromptTask != null)
				await _loadSuperPromptTask;
			// Wait for the areas and tools of the config
			if (_loadConfigTask != null)
				await _loadConfigTask;
			
			// Message is passed as parameter
			var userMessage = message.Trim();
			
			// Add user message to chat
			Messages.Add(new AIChatMessage
			{
				IsUser = true,
				Text = userMessage,
				Timestamp = DateTime.Now
			});
			
			// Create cancellation token
			_cancellationTokenSource = new CancellationTokenSource();
			
			try
			{
				// Process with tool loop
				var responseText = await ProcessWithToolsAsync(userMessage);
				
				// Debug: Log original response
				Log.WriteLine("[AIChatDataContext] === ORIGINAL AI RESPONSE ===");
				Log.WriteLine("[AIChatDataContext] " + responseText);
				Log.WriteLine("[AIChatDataContext] === END ORIGINAL RESPONSE ===");
				
				// Check if AI included our pattern
				var containsPattern = System.Text.RegularExpressions.Regex.IsMatch(responseText ?? "", @"\(Master[Ii][Dd]:\s*[0-9,]+\)");
				Log.WriteLine($"[AIChatDataContext] Contains MasterId pattern: {containsPattern}");
				
				// Response is used as-is (no suffix added)
				var processedText = responseText;
				
				// Debug: Log processed response
				Log.WriteLine("[AIChatDataContext] === PROCESSED RESPONSE ===");
				Log.WriteLine("[AIChatDataContext] " + processedText);
				Log.WriteLine("[AIChatDataContext] === END PROCESSED RESPONSE ===");
				
				// Parse markdown to HTML
				result = ProcessLinks(Markdig.Markdown.ToHtml(processedText ?? "", new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build()));
											
				// Add AI response to chat
				Messages.Add(new AIChatMessage
				{
					IsUser = false,
					Text = processedText,
					Timestamp = DateTime.Now
				});
			}
			catch (Exception ex)
			{
				result = "❌ " + ex.Message;
				Messages.Add(new AIChatMessage
				{
					IsUser = false,
					Text = result,
					Timestamp = DateTime.Now,
					IsError = true
				});
			}
			finally
			{
				// Disposed and cleared after each message, so CancelRequest does nothing between
				// messages.
				_cancellationTokenSource?.Dispose();
				_cancellationTokenSource = null;
			}

			return result;
		}
		
		private void AddDebugMessage(string text)
		{
			Log.WriteLine("[AI Debug] " + text);
		}
		
		private async Task<string> ProcessWithToolsAsync(string userMessage)
		{
			var chatMessages = new List<ChatMessage>();
			
			// Add system prompt as first message
			chatMessages.Add(new ChatMessage { Role = "system", Content = await BuildFullSystemPromptAsync() });
			
			// Add conversation history (last 5 exchanges = 10 messages)
			// but NOT the current user message (we add it separately at the end)
			var historyStart = Math.Max(0, Messages.Count - 11); // 10 messages + current user msg
			int addedHistory = 0;
			// The upper bound Count - 1 skips the current user message at the end of Messages.
			for (int i = historyStart; i < Messages.Count - 1; i++)
			{
				var msg = Messages[i];
				if (!msg.IsError && !msg.IsDebug)
				{
					chatMessages.Add(new ChatMessage
					{
						Role = msg.IsUser ? "user" : "assistant",
						Content = msg.Text
					});
					addedHistory++;
				}
			}
			Log.WriteLine($"[AI Debug] Sending {addedHistory} history messages + 1 current message");
			
			// Add current user message
			chatMessages.Add(new ChatMessage { Role = "user", Content = userMessage });
			
			var step = 0;
			
			// Each pass is one model call. After MaxToolSteps passes that all request tools, the
			// fixed error text below goes out as the reply.
			while (step < MaxToolSteps)
			{
				Log.WriteLine($"[AI Debug] 🤔 Thinking... (step {step + 1})");
				
				var response = await _openAIService.SendMessageAsync(
					chatMessages, 
					_tools,
					cancellationToken: _cancellationTokenSource.Token
				);
				
				// The exception is caught in SendMessageAsync and stored with IsError. Such
				// messages are left out of later history.
				if (!response.Success)
					throw new Exception(response.ErrorMessage);
				
				// Track token usage for context progress indicator
				// PromptTokens = total context size (including all input), CompletionTokens = new response
				if (response.Usage != null)
				{
					// This holds the total of the last call only, not a running sum, because each
					// call resends the whole context.
					_totalTokensUsed = response.Usage.TotalTokens;
					Log.WriteLine($"[AI] Token usage: {response.Usage.PromptTokens} prompt + {response.Usage.CompletionTokens} completion = {response.Usage.TotalTokens} total");
				}
				
				// Check for tool calls
				if (response.HasToolCalls && response.ToolCalls != null)
				{
					if (IsDebugMode)
					{
						foreach (var toolCall in response.ToolCalls)
						{
							AddDebugMessage($"🔧 Tool call: {toolCall.FunctionName}\n📝 Args: {toolCall.Arguments}");
						}
					}
					
					// Add assistant message with tool calls
					chatMessages.Add(new ChatMessage 
					{ 
						Role = "assistant", 
						Content = response.Message ?? "",
						ToolCalls = response.ToolCalls
					});
					
					// Execute each tool
					foreach (var toolCall in response.ToolCalls)
					{
						var toolResult = await ExecuteToolAsync(toolCall);
						
						if (IsDebugMode)
						{
							var resultPreview = toolResult.Length > 500 ? toolResult.Substring(0, 500) + "..." : toolResult;
							AddDebugMessage($"📤 Tool result ({toolCall.FunctionName}):\n{resultPreview}");
						}
						
						
						chatMessages.Add(new ChatMessage
						{
							Role = "tool",
							Content = toolResult,
							ToolCallId = toolCall.Id
						});
					}
				}
				else
				{
					// No tool calls, return final response
					Log.WriteLine($"[AI Debug] ✅ Generating final response...");
					return response.Message ?? "";
				}

				step++;
			}
			
			return "Error: Too many tool steps.";
		}
		
		/// <summary>
		/// Exceptions become a JSON error string, so one failing tool call does not end the tool
		/// loop.
		/// </summary>
		private async Task<string> ExecuteToolAsync(ToolCall toolCall)
		{
			try
			{
				// Use single tool for all searching
				if (toolCall.FunctionName == "qi_search")
				{
					return await ExecuteQiSearchAsync(toolCall);
				}
				
				// Unknown tool
				return System.Text.Json.JsonSerializer.Serialize(new { error = "Unknown tool: " + toolCall.FunctionName });
			}
			catch (Exception ex)
			{
				return System.Text.Json.JsonSerializer.Serialize(new { error = ex.Message });
			}
		}
		
		
		private async Task<string> ExecuteQiSearchAsync(ToolCall toolCall)
		{
			var args = toolCall.GetArguments();
			// Support "query" as alias for "searchTerm"
			var searchTerm = args.TryGetValue("query", out var query) ? query.GetString() : 
			                 args.TryGetValue("searchTerm", out var st) ? st.GetString() : "";
			var areaName = args.TryGetValue("area", out var a) ? a.GetString() : "";
			
			// Parse fields - can be single string or list of strings
			var fieldNames = new List<string>();
			if (args.TryGetValue("fields", out var fieldsElement))
			{
				if (fieldsElement.ValueKind == System.Text.Json.JsonValueKind.String)
					fieldNames.Add(fieldsElement.GetString() ?? "");
				else if (fieldsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
				{
					foreach (var f in fieldsElement.EnumerateArray())
					{
						var field = f.GetString();
						if (!string.IsNullOrEmpty(field))
							fieldNames.Add(field);
					}
				}
			}
			
			// Parse filter fields - can be single string or list of strings
			// These are field names from QiArea that AI wants to search within
			var filterFieldNames = new List<string>();
			if (args.TryGetValue("filterFields", out var filterFieldsElement))
			{
				if (filterFieldsElement.ValueKind == System.Text.Json.JsonValueKind.String)
					filterFieldNames.Add(filterFieldsElement.GetString() ?? "");
				else if (filterFieldsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
				{
					foreach (var f in filterFieldsElement.EnumerateArray())
					{
						var field = f.GetString();
						if (!string.IsNullOrEmpty(field))
							filterFieldNames.Add(field);
					}
				}
			}
			
			// Find area by name
			var area = _aiConfig?.Areas?.FirstOrDefault(a => a.Name == areaName);
			if (area == null)
				return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = $"Area not found: {areaName}" });
			
			// Store the function ID for generating record links
			_lastFunctionId = area.FunctionId;
			_lastViewFunctionId = area.ViewFunctionId;
			
			// Resolve field IDs from field names
			var fieldIds = fieldNames.Select(area.GetFieldId).Where(id => id != null).Cast<string>().ToList();
			
			// Resolve filter field IDs from filter field names
			var filterFieldIds = filterFieldNames.Select(area.GetFieldId).Where(id => id != null).Cast<string>().ToList();
			
			Log.WriteLine($"[AIChatDataContext] ExecuteQiSearchAsync - query: {searchTerm}, area: {areaName}");
			Log.WriteLine($"[AIChatDataContext] filterFields from AI: [{string.Join(", ", filterFieldNames)}]");
			Log.WriteLine($"[AIChatDataContext] filterFieldIds resolved: [{string.Join(", ", filterFieldIds)}]");
			Log.WriteLine($"[AIChatDataContext] fields from AI: [{string.Join(", ", fieldNames)}]");
			Log.WriteLine($"[AIChatDataContext] fieldIds resolved: [{string.Join(", ", fieldIds)}]");
			Log.WriteLine($"[AIChatDataContext] Available fields in area: {area.Fields.Count}");
			
			// Log first 20 field names in area
			var fieldNamesList = area.Fields.Values.Take(20).ToList();
			Log.WriteLine($"[AIChatDataContext] First 20 field names: [{string.Join(", ", fieldNamesList)}]");
			
			// Check if common field names exist
			var hasJmeno = area.Fields.Values.Any(v => v == "Jméno");
			var hasPrijmeni = area.Fields.Values.Any(v => v == "Příjmení");
			Log.WriteLine($"[AIChatDataContext] Has 'Jméno': {hasJmeno}, Has 'Příjmení': {hasPrijmeni}");
			
			var result = await _searchService.SearchAsync(_connectionUrl, searchTerm, area.FunctionId, 
				filterFieldIds, 
				fieldIds, 
				_sessionId);
			
			// Handle 401 - session expired
			if (result.HttpStatus == 401)
			{
				Log.WriteLine("[AIChatDataContext] Search returned 401, attempting relogin...");
				
				var session = _controller.QISession;
				var loginResult = await session.LoginAsync();
				
				if (loginResult.Status == QISession.ResultStatusEnum.Success)
				{
					Log.WriteLine("[AIChatDataContext] Relogin successful, retrying search...");
					// Update session ID after relogin
					_sessionId = session.Configuration.SessionTicket ?? throw new Exception("SessionTicket is null");
					// Retry search
					result = await _searchService.SearchAsync(_connectionUrl, searchTerm, area.FunctionId, filterFieldIds, fieldIds, _sessionId);
				}
				else
				{
					Log.WriteLine($"[AIChatDataContext] Relogin failed: {loginResult.Status}");
					// Errors go back to the model as JSON tool content, so it can answer instead
					// of the whole message failing.
					return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "Session expired and relogin failed" });
				}
			}
			
			// Add ViewFunctionId to result for proper link generation
			result.ViewFunctionId = area.ViewFunctionId ?? area.FunctionId;
			
			return result.ToJson();
		}
		
		/// <summary>
		/// Processes links in AI response text.
		/// 1. MasterID pattern: "(MasterID: 1234)" -> link to form
		/// 2. URL pattern: "https://server/mobile/cgi-bin/PublicHandler.QI/form?functionId=...&masterId=..." -> replace with javascript
		/// </summary>
		private string ProcessLinks(string text)
		{
			if (string.IsNullOrEmpty(text))
				return text;
			
			// Pattern 1: MasterID in parentheses - (MasterID: 1234)
			var masterIdPattern = @"\(Master[Ii][Dd]:\s*([0-9,]+)\)";
			
			// Pattern 2: URL in HTML attribute - capture functionId and masterId
			var urlPattern = @"https?:\d*//.*/form\?functionId=([^&""]+)&amp;masterId=([^&""]+)(?:&amp;pfpfid=([^""]*))?(?="")";
			
			// First, replace MasterID patterns
			text = Regex.Replace(text, masterIdPattern, match =>
			{
				var masterId = match.Groups[1].Value.Trim();
				
				// Split MasterIds (comma-separated)
				var ids = masterId.Split(',');
				
				// Use functionId of the last search - prefer viewFunctionId if available
				var functionId = _lastViewFunctionId ?? _lastFunctionId;
				// With several IDs, look up the function from _aiConfig.Areas based on the last ID as area ID
				if (ids.Length >= 2)
				{
					if (_aiConfig?.Areas != null)
					{
						var areaId = ids[ids.Length - 1];
						var area = _aiConfig.Areas.FirstOrDefault(a => a.FunctionId != null && a.FunctionId.EndsWith("," + areaId));
						if (area != null)
						{
							functionId = area.ViewFunctionId ?? area.FunctionId;
						}
					}
				}
				
				// If neither a view nor a function ID is known, the MasterID text is left in the
				// reply unchanged.
				if (!string.IsNullOrEmpty(functionId))
				{
					// Generate javascript link for QI forms
					var href = GenerateRecordLink(functionId, "'" + EncodeScriptString(masterId) + "'");
					return $"<a href=\"{href}\">Otevřít záznam</a>";
				}
				
				// If no functionId, keep original text
				return match.Value;
			});
			
			// Then, replace URL patterns
			text = Regex.Replace(text, urlPattern, match =>
			{
				var functionId = Uri.UnescapeDataString(match.Groups[1].Value);
				
				var masterId = Uri.UnescapeDataString(match.Groups[2].Value);
				// If masterId is empty, use "null" (for New/Empty forms)
				if (string.IsNullOrEmpty(masterId))
					masterId = "null";
				else
					masterId = "'" + EncodeScriptString(masterId) + "'";
				
				// masterId is never empty at this point, because it was replaced above, so only
				// functionId decides.
				if (!string.IsNullOrEmpty(functionId) && !string.IsNullOrEmpty(masterId))
				{
					return GenerateRecordLink(functionId, masterId);
				}
				
				// If no functionId, keep original text
				return match.Value;
			});
			
			return text;
		}
		
		/// <summary>
		/// Cancels message sending.
		/// </summary>
		private void CancelRequest()
		{
			_cancellationTokenSource?.Cancel();
		}
		
		/// <summary>
		/// functionId is escaped here, but masterId is inserted verbatim. Callers must pass it as a
		/// ready-made script literal, such as null or a quoted, escaped string.
		/// </summary>
		public string GenerateRecordLink(string functionId, string masterId)
		{
			// javascript link to form
			return $"javascript:Fenrivo.WebForms.WebApp.WebFormsApp.GetForm('{EncodeScriptString(functionId)}', {masterId}, Fenrivo.WebForms.WebApp.WebFormsApp.CurrentForm)";
		}
		
		private static string EncodeScriptString(string value)
		{
			// Escape for a quoted JavaScript string inside a javascript: URL in an HTML attribute
			return System.Web.HttpUtility.HtmlAttributeEncode(System.Web.HttpUtility.JavaScriptStringEncode(value ?? string.Empty).Replace("%", "\\u0025"));
		}
	}
}
