/*
 * Drives the form calls through a signed-in client: main menu, GetForm, GetFormData, lookups,
 * functions, SetData and ProcessData, texts and templates, checking the answers with the Json
 * helpers. Most tests open the order list through Orders, which finds the "Zakázky" item in the
 * first container of the main menu and opens its PFPFID. Ids come back encrypted and are sent back
 * exactly as received, URL-escaped in query strings. Several tests change state through the shared
 * Site fixture: a config value, a QI server restart or stored records, so later tests see those
 * records.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>Form calls against the QI server stand-in's small information system.</summary>
	[Collection("site")]
	public class FormTests
	{
		private readonly Site _site;

		public FormTests(Site site) => _site = site;

		/// <summary>
		/// The caller owns the returned client and disposes it, which every test does with using.
		/// </summary>
		private static Client SignedIn(Site site)
		{
			var client = new Client(site);
			client.Login("jnovak", "Heslo-123");
			return client;
		}

		/// <summary>
		/// Only the first container's items are searched; First throws InvalidOperationException
		/// when no item has the caption.
		/// </summary>
		private static string MenuItem(JObject menu, string caption) =>
			(string)menu["FormData"]["Design"]["Containers"][0]["Items"].First(i => (string)i["Caption"] == caption)["PFPFID"];

		/// <summary>The list form of orders, opened from the main menu.</summary>
		private static JObject Orders(Client client) => client.Call("GetForm?PFPFID=" + Uri.EscapeDataString(MenuItem(client.Call("MainMenu"), "Zakázky")));

		/// <summary>
		/// The DSPFID is taken from the first dataset; record may be null, as the special-function
		/// calls pass.
		/// </summary>
		private static JObject SelectionParams(string pfpfid, JObject dataForm, JToken record) =>
			new JObject { ["SelectionParams"] = new JObject { ["PFPFID"] = pfpfid, ["DataForm"] = dataForm["FormData"], ["DSPFID"] = dataForm.Dataset()["DSPFID"], ["CurrentRecord"] = record } };

		[Fact]
		public void MainMenuIsTheUsersMenuForm_OrTheConfiguredDefaultForm()
		{
			using (var client = SignedIn(_site))
			{
				var menu = client.Call("MainMenu");
				Assert.True((bool)menu["FormData"]["IsMainMenu"]);
				Assert.Equal("MainMenu", (string)menu["FormData"]["TemplateName"]);
				Assert.Equal("Hlavní menu", (string)menu["FormData"]["Caption"]);
				Assert.NotNull(menu["Texts"]["SystemPageTitle"]);
				// A plain "0,0" id also opens the main menu.
				Assert.True((bool)client.Call("GetForm?PFPFID=0,0")["FormData"]["IsMainMenu"]);
			}
			// With DefaultFormID set, MainMenu answers the form with that id, here the order list,
			// instead of the menu form.
			using (_site.Config("DefaultFormID", "259541,11241"))
			using (var client = SignedIn(_site))
				Assert.Equal("Zakázky", (string)client.Call("MainMenu")["FormData"]["Caption"]);
		}

		[Fact]
		public void GetFormMergesDataIntoTheDefinition_AndTakesTheDefinitionFromFormCacheTheSecondTime()
		{
			using (var client = SignedIn(_site))
			{
				var form = Orders(client);
				Assert.True((bool)form["FormData"]["ShowSearchBar"]);
				Assert.Contains("wf-form", (string)form["TemplateHtml"]);
				Assert.Contains("wf-form", (string)form["TemplateCss"]);
				Assert.Equal("Název", (string)form.Dataset()["Header"]["FieldDefs"].First(f => (string)f["Name"] == "Nazev")["Label"]);
				Assert.Contains("Alfa", form.Names());
				// None of these may be a plain digits-and-commas id, so the form, dataset and
				// record ids all leave the server encrypted.
				foreach (var id in new[] { (string)form["FormData"]["PFPFID"], (string)form.Dataset()["DSPFID"], form.Record("Alfa").Value("ic") })
					Assert.DoesNotMatch("^[0-9,]+$", id);

				// The form is opened a second time; the log must show the definition request only
				// once, so the second definition comes from FormCache.
				Orders(client);
				var log = File.ReadAllText(Path.Combine(_site.Folder, "QICommunication.log"));
				Assert.Single(Regex.Matches(log, "\"PFPFID\":\"259541,11241\",\"MasterID\":null,\"Definition\":true"));

				// An id that does not decrypt answers an error object instead of a form.
				var error = client.Call("GetForm?PFPFID=QUJD")["Data"];
				Assert.Equal("System.Security.Authentication.AuthenticationException", (string)error["ClassName"]);
				// the browser gets the class and the message, not the server's stack trace
				Assert.Null(error["StackTraceString"]);
			}
		}

		[Fact]
		public void ConvertersSortItemsByOrder_NameTheirTypes_AndCaptionAnEmptyContainer()
		{
			using (var client = SignedIn(_site))
			{
				var containers = Orders(client)["FormData"]["Design"]["Containers"];
				// Items come out sorted by their order and with their type named, container by
				// container.
				Assert.Equal(new[] { "Label", "Button", "Grid" }, containers[0]["Items"].Select(i => (string)i["ItemType"]));
				Assert.Equal(new[] { "Edit", "Memo", "Image" }, containers[1]["Items"].Select(i => (string)i["ItemType"]));
				// The second container's caption is "Detail", the same value as the DetailLabel
				// text checked in the texts test.
				Assert.Equal("Detail", (string)containers[1]["Caption"]);

				var chart = client.Call("GetForm?PFPFID=" + Uri.EscapeDataString(MenuItem(client.Call("MainMenu"), "Graf")));
				// A form holding a chart item answers an error whose message names the unsupported
				// type.
				Assert.Equal("Unsupported ContainerItem type: QI.DataModel.Chart", (string)chart["Data"]["Message"]);
			}
		}

		[Fact]
		public void GetFormDataAnswersTheRecordsOfTheMasterThatPassTheFilters()
		{
			using (var client = SignedIn(_site))
			{
				var form = Orders(client);
				var pfpfid = Uri.EscapeDataString((string)form["FormData"]["PFPFID"]);
				var dspfid = Uri.EscapeDataString((string)form.Dataset()["DSPFID"]);
				// TextFilter takes "field:text" and matches part of the value regardless of case,
				// "alf" finding "Alfa"; ActiveFilter takes the encrypted DSPFID, a colon and a
				// filter name.
				Assert.Equal(new[] { "Alfa" }, client.Call($"GetFormData?PFPFID={pfpfid}&TextFilter=Nazev:alf").Names());
				Assert.Equal(new[] { "Alfa" }, client.Call($"GetFormData?PFPFID={pfpfid}&ActiveFilter={dspfid}:F1").Names());

				// Function 0 on the record opens the detail form; its dataset carries the
				// encrypted master id used in the next call.
				var items = client.Call("ExecuteFunction", SelectionParams((string)form["FormData"]["Functions"][0]["PFPFID"], form, form.Record("Alfa")));
				var master = (string)items.Dataset()["MasterIDParent"];
				var detail = Uri.EscapeDataString((string)items["FormData"]["PFPFID"]);
				Assert.Equal(new[] { "Šroub M6", "Matice M6" }, client.Call($"GetFormData?PFPFID={detail}&MasterID={Uri.EscapeDataString(master)}").Names("Polozka"));
				// A plain master id is accepted as well as the encrypted one.
				Assert.Equal(new[] { "Šroub M6", "Matice M6" }, client.Call($"GetFormData?PFPFID={detail}&MasterID=1,11241").Names("Polozka"));
			}
		}

		[Fact]
		public void GetFormDataSignsInAgainWhenTheServerForgotTheTicket()
		{
			using (var client = SignedIn(_site))
			{
				var pfpfid = Uri.EscapeDataString((string)Orders(client)["FormData"]["PFPFID"]);
				// After the restart the QI server no longer knows the session's ticket, yet the
				// next call still answers records, so the ticket is renewed by a new sign-in.
				_site.RestartQIServer();
				Assert.Contains("Alfa", client.Call("GetFormData?PFPFID=" + pfpfid).Names());
			}
		}

		[Fact]
		public void LookupAnswersTheSelectionForm_AndPutsTheChosenRecordIntoTheField()
		{
			using (var client = SignedIn(_site))
			{
				var form = Orders(client);
				var record = form.Record("Gama");
				// DTOParams pass the dataset, the field to fill and the filter text as name and
				// value pairs.
				var dto = new JObject
				{
					["DTOParams"] = new JArray(new JObject { ["Name"] = "DSPFID", ["Value"] = form.Dataset()["DSPFID"] },
						new JObject { ["Name"] = "FieldName", ["Value"] = "Zakaznik" }, new JObject { ["Name"] = "DataFilter", ["Value"] = "Brno" }),
					["FormData"] = form["FormData"],
					["Record"] = record
				};
				var selection = client.Call("GetSelectFunction", dto);
				Assert.True((bool)selection["FormData"]["IsF4"]);
				Assert.Equal(new[] { "Novák a syn", "Horák Trade" }, selection.Names());

				var chosen = selection.Record("Horák Trade");
				// The chosen record and the record being edited travel together so the answer can
				// fill the field of the original record.
				var sp = new JObject
				{
					["DSPFID"] = form.Dataset()["DSPFID"], ["FieldName"] = "Zakaznik", ["DataForm"] = form["FormData"], ["SelectionForm"] = selection["FormData"],
					["CurrentDSPFID"] = selection.Dataset()["DSPFID"], ["CurrentRecord"] = chosen, ["OriginalRecord"] = record
				};
				var result = client.Call("ExecuteSelectFunction", new JObject { ["SelectionParams"] = sp });
				Assert.Equal("ExecuteSelectFunctionResult", (string)result["Type"]);
				var filled = result.Record("Gama");
				Assert.Equal("Horák Trade", filled.Value("Zakaznik"));
				// The field gets the chosen caption and also its id parts under "Zakaznik.ic" and
				// "Zakaznik.u".
				Assert.Equal("3", filled.Value("Zakaznik.ic"));
				Assert.Equal("11300", filled.Value("Zakaznik.u"));
			}
		}

		[Fact]
		public void ExecuteFunctionOpensTheTargetFormForTheRecord_AndRunsTheMacro()
		{
			using (var client = SignedIn(_site))
			{
				var form = Orders(client);
				var functions = form["FormData"]["Functions"];
				// The first function opens the items form for the given record; the second runs a
				// macro that changes Stav.
				var items = client.Call("ExecuteFunction", SelectionParams((string)functions[0]["PFPFID"], form, form.Record("Beta")));
				Assert.Equal("Položky zakázky", (string)items["FormData"]["Caption"]);
				Assert.Equal(new[] { "Kabel 2 m" }, items.Names("Polozka"));

				var macro = client.Call("ExecuteFunction", SelectionParams((string)functions[1]["PFPFID"], form, form.Record("Gama")));
				Assert.Equal("2", macro.Record("Gama").Value("Stav"));
			}
		}

		[Fact]
		public void SpecialFunctionsSaveCancelAndSaveAndInsert()
		{
			using (var client = SignedIn(_site))
			{
				var form = Orders(client);
				var functions = form["FormData"]["Functions"];
				// Picks special functions by SpecFunctionType: 0 saves, 1 cancels and 2 saves and
				// inserts, as the assertions below show.
				Func<int, string> special = type => (string)functions.First(f => (int)f["FunctionType"] == 2 && (int)f["SpecFunctionType"] == type)["PFPFID"];

				form.Record("Beta").Set("Poznamka", "uloženo");
				Assert.Equal("uloženo", client.Call("ExecuteFunction", SelectionParams(special(0), form, null)).Record("Beta").Value("Poznamka"));

				// Set edits the form in place, so a fresh copy is opened before the cancel check;
				// cancel answers the stored value, not the edit.
				form = Orders(client);
				form.Record("Beta").Set("Poznamka", "zahozeno");
				Assert.Equal("uloženo", client.Call("ExecuteFunction", SelectionParams(special(1), form, null)).Record("Beta").Value("Poznamka"));

				form.Record("Beta").Set("Poznamka", "znovu");
				var inserted = client.Call("ExecuteFunction", SelectionParams(special(2), form, null));
				Assert.Equal("znovu", inserted.Record("Beta").Value("Poznamka"));
				// Save and insert appends a new record at the end, marked with event 1.
				Assert.Equal(1, (int)inserted.Records().Last()["Event"]);
			}
		}

		[Fact]
		public void SetDataStoresRecords_RefusesAnEmptyRequiredField_AndProcessDataStoresNothing()
		{
			using (var client = SignedIn(_site))
			{
				var form = Orders(client);
				var records = (JArray)form.Dataset()["Records"];
				// Event 1 passed to Set marks the record as new, and RecNo 99 gives it a record
				// number of its own.
				var insert = new JObject { ["RecNo"] = 99, ["FieldValues"] = new JArray() };
				insert.Set("Nazev", "Epsilon", 1);
				records.Add(insert);
				Assert.Equal("SetDataResult", (string)client.Call("SetData", new JObject { ["FormData"] = form["FormData"] })["Type"]);
				var pfpfid = Uri.EscapeDataString((string)form["FormData"]["PFPFID"]);
				var stored = client.Call("GetFormData?PFPFID=" + pfpfid);
				Assert.Contains("Epsilon", stored.Names());

				// Only the stored Epsilon record is left in the dataset, so the next SetData
				// touches that record alone.
				form.Dataset()["Records"] = new JArray(stored.Record("Epsilon"));
				var epsilon = form.Records()[0];
				epsilon.Set("Nazev", "");
				// An empty required field refuses the save with a message naming the field's
				// label.
				Assert.Equal("Pole „Název“ je povinné.", (string)client.Call("SetData", new JObject { ["FormData"] = form["FormData"] })["Data"]["Message"]);

				// Event 3 marks the record for removal; afterwards it is gone from the list.
				epsilon.Set("Nazev", "Epsilon", 3);
				client.Call("SetData", new JObject { ["FormData"] = form["FormData"] });
				Assert.DoesNotContain("Epsilon", client.Call("GetFormData?PFPFID=" + pfpfid).Names());

				form = Orders(client);
				form.Record("Alfa").Set("Mnozstvi", "3");
				// ProcessData answers the recomputed total for the changed quantity, but the
				// stored record still has its old total, so nothing was saved.
				Assert.Equal("451.50", client.Call("ProcessData", new JObject { ["FormData"] = form["FormData"] }).Record("Alfa").Value("Celkem"));
				Assert.Equal("301.00", client.Call("GetFormData?PFPFID=" + pfpfid).Record("Alfa").Value("Celkem"));
			}
		}

		[Fact]
		public void TextsComeFromTheSessionOverriddenByWebFormsConfig_AndTemplatesByName()
		{
			using (var client = SignedIn(_site))
			{
				var texts = client.Call("GetTexts")["Texts"];
				Assert.Equal("Detail", (string)texts["DetailLabel"]);
				// AIChatTitle comes from the web forms configuration, while DetailLabel and
				// SystemUserName come from the session's texts.
				Assert.Equal("Asistent Fenrivo", (string)texts["AIChatTitle"]);
				Assert.Equal("Jan Novák", (string)texts["SystemUserName"]);

				var template = client.Call("GetTemplate?Name=Default");
				Assert.Contains("wf-form", (string)template["TemplateHtml"]);
				Assert.Contains("wf-form", (string)template["TemplateCss"]);
				// An unknown template name answers null HTML and CSS, not an error.
				var unknown = client.Call("GetTemplate?Name=Nic");
				Assert.Null(unknown["TemplateHtml"]);
				Assert.Null(unknown["TemplateCss"]);
			}
		}
	}
}
