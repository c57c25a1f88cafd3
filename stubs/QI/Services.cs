// Stand-in for the QI client library's AI engine (the maker's; no language model can be had here).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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
	}

	public class AIConfig
	{
		public List<AIArea> Areas { get; set; }
	}

	public class AIChatEngine
	{
		public AIChatEngine(QISession session, IAIPlatformBridge bridge, Func<bool> isDebugMode, MarkdownLinkBuilder linkBuilder)
		{
		}

		public AIConfig Config { get; private set; }
		public string LastFunctionId { get; private set; }
		public string LastViewFunctionId { get; private set; }

		public Task InitializeAsync() => throw new NotImplementedException();
		public void SetPendingFormContext(string context) => throw new NotImplementedException();
		public Task<string> SendMessageAsync(string message) => throw new NotImplementedException();
		public void Clear() => throw new NotImplementedException();
	}
}
