using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>The AI assistant through AIChatData with the engine stand-in, which answers from the QI server's data.</summary>
	[Collection("site")]
	public class AITests
	{
		private readonly Site _site;

		public AITests(Site site) => _site = site;

		private static string Ask(Client client, string context, string message) =>
			(string)client.Call("AIRequest", JsonConvert.SerializeObject(new[] { context, message }))["Data"];

		[Fact]
		public void AIRequestListsMatchingRecordsWithLinksToTheirAreasViewFunction()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				var answer = Ask(client, "", "Kde sídlí Novák?");
				// a record link of Zakázky, whose view function is the detail form
				Assert.Contains("<a href=\"javascript:Fenrivo.WebForms.WebApp.WebFormsApp.GetForm('259542,11241', '1,11241', Fenrivo.WebForms.WebApp.WebFormsApp.CurrentForm)\">Otevřít záznam</a>", answer);
				// a (MasterID: …) marker of Zákazníci: the area is found by the id's last part, not by the last area answered
				Assert.Contains("GetForm('300,11300', '1,11300', ", answer);
				Assert.DoesNotContain("MasterID", answer);

				Assert.StartsWith("#mailto:info@novak.example.cz?subject=&body=", Ask(client, "", "Napiš na info@novak.example.cz, že je hotovo"));
				Assert.StartsWith("#sms:+420541000111?body=", Ask(client, "", "Pošli sms na +420 541 000 111"));
				Assert.Equal("#tel:+420541000111", Ask(client, "", "Zavolej na +420 541 000 111"));
				Assert.Null(client.Call("AIRequest", "[\"\",\"\"]")["Data"]);
				// a change of a record asks the WebSocket handler, which Mono cannot give
				Assert.StartsWith("❌", Ask(client, "", "Změň zakázku Gama: Poznamka=Hotovo"));
			}
		}

		[Fact]
		public void AIClearChatForgetsTheConversation_AndTheFormContextGoesWithTheNextMessage()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				Assert.Contains("Beta, Dvořák s.r.o.", Ask(client, "Zakázka Beta", "Co obsahuje?"));
				Assert.Contains("Beta, Dvořák s.r.o.", Ask(client, "", "A další podrobnosti?"));
				client.Call("AIClearChat");
				Assert.Equal("<p>Nenašel jsem žádné odpovídající záznamy.</p>\n", Ask(client, "", "A další podrobnosti?"));
			}
		}

		[Fact]
		public void TranslateToolMakesALinkOfEachTool()
		{
			Assert.Equal("<a href=\"mailto:a@b.cz?subject=S\">Klikněte pro odeslání mailu</a>", AIChatData.TranslateTool("#mailto:a@b.cz?subject=S"));
			Assert.Equal("<a href=\"sms:+420123?body=B\">Klikněte pro odeslání sms</a>", AIChatData.TranslateTool("#sms:+420123?body=B"));
			Assert.Equal("<a href=\"tel:+420123\">Klikněte pro volání</a>", AIChatData.TranslateTool("#tel:+420123"));
			Assert.Equal("", AIChatData.TranslateTool("mailto:a@b.cz"));
		}

		[Fact]
		public void GetToolResultsKeepsOnlyTheLastResult_AndClearsThemUnlessAskedNotTo()
		{
			var bridge = new AIWebformsBridge(null, null);
			bridge.OpenPhoneDialer("+420111");
			bridge.ComposeSmsAsync(new List<string> { "+420222" }, "Ahoj").Wait();
			Assert.Equal(new[] { "#sms:+420222?body=Ahoj" }, bridge.GetToolResults(false));
			Assert.Equal(new[] { "#sms:+420222?body=Ahoj" }, bridge.GetToolResults());
			Assert.Empty(bridge.GetToolResults());
		}
	}
}
