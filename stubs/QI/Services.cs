// Stand-in for the QI client library's AI engine (the maker's; no language model can be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QI.DataModel;
using RecordEventEnum = Fenrivo.WebForms.Common.DataModel.Record.RecordEventEnum;

namespace QI.Services
{
	/// <summary>What the engine asks of the platform it runs on.</summary>
	public interface IAIPlatformBridge
	{
		Task<string> LoadSuperSystemPromptAsync();
		Task<AIRuntimeContext> GetRuntimeContextAsync(CancellationToken ct = default);
		Task<string> ComposeEmailAsync(IList<string> to, string subject, string body);
		Task<string> ComposeSmsAsync(IList<string> to, string body);
		string OpenPhoneDialer(string to);
		Task<bool> ConfirmWriteAsync(WriteConfirmationRequest request);
		Task<string> OpenFormAsync(string pfpfid);
	}

	public class AIRuntimeContext
	{
		public string SystemCulture { get; set; }
	}

	public enum WriteOperation
	{
		Insert,
		Update,
		Delete
	}

	public class WriteConfirmationRequest
	{
		public WriteOperation Operation { get; set; }
		public string AreaName { get; set; }
		public string MasterId { get; set; }
		public List<(string Field, string Value)> Fields { get; set; }
	}

	/// <summary>Makes a Markdown link to a record of the QI mobile application.</summary>
	public class MarkdownLinkBuilder
	{
		public MarkdownLinkBuilder(string baseUrl, string linkText)
		{
			BaseUrl = baseUrl;
			LinkText = linkText;
		}

		public string BaseUrl { get; }
		public string LinkText { get; }
	}

	public class AIArea
	{
		public string Name { get; set; }
		public string FunctionId { get; set; }
		public string ViewFunctionId { get; set; }
		/// <summary>The fields of the area's records that a message is searched in.</summary>
		public List<string> Fields { get; set; }
	}

	public class AIConfig : QISession.Result
	{
		public List<AIArea> Areas { get; set; }
	}

	/// <summary>
	/// Answers from the QI server's data instead of a language model: a message asking to change a
	/// record ("změň … Pole=hodnota") is confirmed through the bridge and saved, one asking to open an
	/// area's form opens it, an e-mail address or phone number goes to the bridge's tools, and any
	/// other message lists the records of the areas whose fields hold its words. A message that finds
	/// nothing is answered from the earlier messages of the conversation.
	/// </summary>
	public class AIChatEngine
	{
		private static readonly Regex Email = new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+");
		private static readonly Regex Phone = new Regex(@"\+?\d[\d ]{7,}\d");
		private static readonly Regex Write = new Regex(@"\b(?:změň|změnit|uprav|nastav)\w*\s+(?<query>.+?):?\s+(?<field>[\w.]+)\s*=\s*(?<value>.+)$", RegexOptions.IgnoreCase);
		private static readonly Regex Open = new Regex(@"\botevř\w*\s+(?<name>.+)$", RegexOptions.IgnoreCase);

		private readonly QISession _session;
		private readonly IAIPlatformBridge _bridge;
		private readonly MarkdownLinkBuilder _linkBuilder;
		/// <summary>The conversation: the system prompt, then each message with its form context.</summary>
		private readonly List<string> _history = new List<string>();
		private string _systemPrompt;
		private string _pendingContext;

		public AIChatEngine(QISession session, IAIPlatformBridge bridge, Func<bool> isDebugMode, MarkdownLinkBuilder linkBuilder)
		{
			_session = session;
			_bridge = bridge;
			_linkBuilder = linkBuilder;
		}

		public AIConfig Config { get; private set; }
		public string LastFunctionId { get; private set; }
		public string LastViewFunctionId { get; private set; }

		/// <summary>Loads the system prompt and the AI areas that the QI server configures.</summary>
		public async Task InitializeAsync()
		{
			_systemPrompt = await _bridge.LoadSuperSystemPromptAsync();
			var config = await _session.CallAsync<AIConfig>("GetAIConfig", null);
			if (config.Status != QISession.ResultStatusEnum.Success)
				throw config.Exception;
			Config = config;
			Clear();
		}

		public void SetPendingFormContext(string context) => _pendingContext = context;

		public async Task<string> SendMessageAsync(string message)
		{
			var text = string.IsNullOrEmpty(_pendingContext) ? message : _pendingContext + "\n" + message;
			_pendingContext = null;
			_history.Add(text);

			var write = Write.Match(message);
			if (write.Success)
				return await WriteAsync(write.Groups["query"].Value, write.Groups["field"].Value, write.Groups["value"].Value.Trim());
			var open = Open.Match(message);
			var area = open.Success ? Config.Areas.FirstOrDefault(a => open.Groups["name"].Value.Trim().Equals(a.Name, StringComparison.CurrentCultureIgnoreCase)) : null;
			if (area != null)
				return $"Formulář {area.Name}: {await _bridge.OpenFormAsync(area.FunctionId)}";
			var email = Email.Match(message);
			if (email.Success)
				return await _bridge.ComposeEmailAsync(new[] { email.Value }, "", message.Replace(email.Value, "").Trim());
			var phone = Phone.Match(message);
			if (phone.Success)
				return message.IndexOf("sms", StringComparison.OrdinalIgnoreCase) >= 0
					? await _bridge.ComposeSmsAsync(new[] { phone.Value.Replace(" ", "") }, message.Replace(phone.Value, "").Trim())
					: _bridge.OpenPhoneDialer(phone.Value.Replace(" ", ""));

			// the newest message first, then the earlier ones (the system prompt aside)
			for (var i = _history.Count - 1; i > 0; i--)
			{
				var found = await SearchAsync(_history[i]);
				if (found.Count > 0)
					return Answer(found);
			}
			return "Nenašel jsem žádné odpovídající záznamy.";
		}

		/// <summary>The Markdown list of the records found, area by area; LastFunctionId names the last area.</summary>
		private string Answer(List<(AIArea Area, List<Record> Records)> found)
		{
			var sb = new StringBuilder();
			foreach (var (area, records) in found)
			{
				sb.Append("**").Append(area.Name).Append("**\n\n");
				foreach (var record in records)
				{
					sb.Append("- ").Append(string.Join(", ", area.Fields.Select(f => ValueOf(record, f)).Where(v => !string.IsNullOrEmpty(v))));
					if (area.ViewFunctionId != null && _linkBuilder != null)
						sb.Append($" [{_linkBuilder.LinkText}]({_linkBuilder.BaseUrl}?functionId={Uri.EscapeDataString(area.ViewFunctionId)}&masterId={Uri.EscapeDataString(record.RecID)})\n");
					else
						sb.Append($" (MasterID: {record.RecID})\n");
				}
				sb.Append('\n');
				LastFunctionId = area.FunctionId;
				LastViewFunctionId = area.ViewFunctionId;
			}
			return sb.ToString();
		}

		private static string ValueOf(Record record, string name) => record.FieldValues?.FirstOrDefault(v => v.Name == name)?.Value;

		/// <summary>The records of each area with a search field that holds a word (4 letters or more) of the text.</summary>
		private async Task<List<(AIArea Area, List<Record> Records)>> SearchAsync(string text)
		{
			var words = Regex.Matches(text, @"\w{4,}").Cast<Match>().Select(m => m.Value).ToList();
			var found = new List<(AIArea, List<Record>)>();
			foreach (var area in Config.Areas)
			{
				var records = (await RecordsAsync(area)).Where(r => area.Fields.Any(f =>
					words.Any(w => (ValueOf(r, f) ?? "").IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0))).ToList();
				if (records.Count > 0)
					found.Add((area, records));
			}
			return found;
		}

		private async Task<List<Record>> RecordsAsync(AIArea area)
		{
			var res = await _session.GetFormAsync(area.FunctionId, null, false, true);
			if (res.Status != QISession.ResultStatusEnum.Success)
				throw res.Exception;
			return res.Form.DataModule?.Datasets?.FirstOrDefault()?.Records?.ToList() ?? new List<Record>();
		}

		/// <summary>The first record that the query finds gets the value, once the user confirms it.</summary>
		private async Task<string> WriteAsync(string query, string field, string value)
		{
			var found = (await SearchAsync(query)).FirstOrDefault();
			if (found.Area == null)
				return "Záznam ke změně jsem nenašel.";
			var record = found.Records[0];
			var request = new WriteConfirmationRequest { Operation = WriteOperation.Update, AreaName = found.Area.Name, MasterId = record.RecID, Fields = new List<(string, string)> { (field, value) } };
			if (!await _bridge.ConfirmWriteAsync(request))
				return "Změna nebyla provedena.";
			var form = (await _session.GetFormAsync(found.Area.FunctionId, null, false, true)).Form;
			var update = new Record { RecID = record.RecID, Event = RecordEventEnum.Update, FieldValues = new[] { new FieldValue { Name = field, Value = value } } };
			form.DataModule.Datasets = new[] { new Dataset { DSPFID = form.DataModule.Datasets[0].DSPFID, Records = new[] { update } } };
			var res = await _session.SetDataAsync(form, true);
			if (res.Status != QISession.ResultStatusEnum.Success)
				throw res.Exception;
			return $"{found.Area.Name} {record.RecID}: {field} = {value}";
		}

		/// <summary>Forgets the conversation; the system prompt stays.</summary>
		public void Clear()
		{
			_history.Clear();
			_history.Add(_systemPrompt);
			_pendingContext = null;
		}
	}
}
