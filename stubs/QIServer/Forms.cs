// Stand-in for the QI information-system server: the form calls. A form of the data file holds its
// definition ("Form", without records), its records as flat objects ("Records": field name to value,
// "@master" the master record's "ic,u"), and what the server computes for it: "FilterConditions"
// (filter ID to "Field=Value"), "Macros" (function PFPFID to the values it sets), "Compute" (field to
// "A*B" over two fields) and, for a selection form, "SelectField" (the value a lookup takes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QIServer
{
	internal partial class Server
	{
		private const int EventNone = 0, EventInsert = 1, EventUpdate = 2, EventDelete = 3;

		private IEnumerable<JObject> Forms => _data["forms"].Children<JObject>();

		private JObject FormById(string pfpfid) =>
			Forms.FirstOrDefault(f => (string)f["Form"]["PFPFID"] == pfpfid) ?? throw new Fault($"Formulář {pfpfid} neexistuje.");

		private JObject FormByDataset(string dspfid) =>
			Forms.FirstOrDefault(f => Datasets(f).Any(d => (string)d["DSPFID"] == dspfid)) ?? throw new Fault($"Dataset {dspfid} neexistuje.");

		private static IEnumerable<JObject> Datasets(JObject entry) => entry["Form"]["DataModule"]?["Datasets"]?.Children<JObject>() ?? Enumerable.Empty<JObject>();

		private static IEnumerable<JObject> FieldDefs(JObject entry) => Datasets(entry).SelectMany(d => d["Header"]?["FieldDefs"]?.Children<JObject>() ?? Enumerable.Empty<JObject>());

		private static JArray Records(JObject entry) => (JArray)(entry["Records"] ?? (entry["Records"] = new JArray()));

		private JObject GetForm(JObject args) =>
			Answer(FormById((string)args["PFPFID"]), (bool)args["Definition"], (bool)args["Data"], (string)args["MasterID"], (string)args["TextFilter"], (string)args["ActiveFilter"]);

		/// <summary>The definition, the data (records of the master that pass the filters), or both merged.</summary>
		private JObject Answer(JObject entry, bool definition, bool data, string masterId, string textFilter = null, string activeFilter = null)
		{
			var source = (JObject)entry["Form"];
			var form = new JObject { ["PFPFID"] = source["PFPFID"], ["PFID"] = source["PFID"], ["Caption"] = source["Caption"], ["TimeStamp"] = source["TimeStamp"] };
			if (definition)
			{
				form["Functions"] = source["Functions"]?.DeepClone();
				form["Design"] = source["Design"]?.DeepClone();
			}
			if (!definition && !data || source["DataModule"] == null)
				return new JObject { ["Form"] = form };
			var datasets = new JArray();
			foreach (var ds in Datasets(entry))
			{
				var dataset = definition ? (JObject)ds.DeepClone() : new JObject { ["DSPFID"] = ds["DSPFID"] };
				if (data)
				{
					var records = Records(entry).Children<JObject>()
						.Where(r => masterId == null || (string)r["@master"] == masterId)
						.Where(r => PassesText(entry, r, textFilter) && PassesFilter(entry, r, activeFilter))
						.Select((r, i) => ToRecord(r, i + 1))
						.ToList();
					dataset["MasterIDParent"] = masterId;
					dataset["Records"] = new JArray(records);
					dataset["RecordCount"] = records.Count;
				}
				datasets.Add(dataset);
			}
			form["DataModule"] = new JObject { ["Datasets"] = datasets };
			return new JObject { ["Form"] = form };
		}

		private static JObject ToRecord(JObject flat, int recNo) => new JObject
		{
			["RecID"] = $"{flat["ic"]},{flat["u"]}",
			["RecNo"] = recNo,
			["Update"] = 1,
			["Delete"] = 1,
			["MasterIDParent"] = flat["@master"],
			["FieldValues"] = new JArray(flat.Properties().Where(p => !p.Name.StartsWith("@")).Select(p => new JObject { ["Name"] = p.Name, ["Value"] = p.Value }))
		};

		private static string Value(JObject record, string name) => (string)record["FieldValues"]?.Children<JObject>().FirstOrDefault(v => (string)v["Name"] == name)?["Value"];

		private static void SetValue(JObject record, string name, string value)
		{
			var values = (JArray)(record["FieldValues"] ?? (record["FieldValues"] = new JArray()));
			var fv = values.Children<JObject>().FirstOrDefault(v => (string)v["Name"] == name);
			if (fv == null)
				values.Add(fv = new JObject { ["Name"] = name });
			fv["Value"] = value;
		}

		/// <summary>TextFilter lines: "Field=text" searches that field, other lines every field.</summary>
		private static bool PassesText(JObject entry, JObject record, string textFilter)
		{
			foreach (var line in Lines(textFilter))
			{
				var eq = line.IndexOf('=');
				var field = eq < 0 ? null : line.Substring(0, eq);
				var text = eq < 0 ? line : line.Substring(eq + 1);
				if (text.Length == 0)
					continue;
				var fields = FieldDefs(entry).Any(f => (string)f["Name"] == field) ? new[] { field } : record.Properties().Where(p => !p.Name.StartsWith("@")).Select(p => p.Name);
				if (!fields.Any(f => ((string)record[f] ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
					return false;
			}
			return true;
		}

		/// <summary>ActiveFilter lines name filter IDs (after '=' when a dataset is named); each must hold.</summary>
		private static bool PassesFilter(JObject entry, JObject record, string activeFilter)
		{
			foreach (var line in Lines(activeFilter))
			{
				var id = line.Substring(line.IndexOf('=') + 1);
				var condition = (string)entry["FilterConditions"]?[id] ?? throw new Fault($"Filtr {id} neexistuje.");
				var parts = condition.Split('=');
				if ((string)record[parts[0]] != parts[1])
					return false;
			}
			return true;
		}

		private static IEnumerable<string> Lines(string text) =>
			(text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0);

		/// <summary>Stores the posted records whose Event is Insert, Update or Delete; refuses an empty required field.</summary>
		private JObject SetData(JObject args)
		{
			var form = (JObject)args["Form"];
			Store(form);
			var entry = FormById((string)form["PFPFID"]);
			return Answer(entry, false, true, (string)form["DataModule"]?["Datasets"]?[0]?["MasterIDParent"]);
		}

		private void Store(JObject form)
		{
			var changes = new List<Action>();
			foreach (var ds in form["DataModule"]?["Datasets"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
			{
				var entry = FormByDataset((string)ds["DSPFID"]);
				var records = Records(entry);
				foreach (var posted in ds["Records"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
				{
					var ev = (int?)posted["Event"] ?? EventNone;
					if (ev == EventNone)
						continue;
					var stored = records.Children<JObject>().FirstOrDefault(r => $"{r["ic"]},{r["u"]}" == (string)posted["RecID"]);
					if (ev != EventInsert && stored == null)
						throw new Fault($"Záznam {posted["RecID"]} neexistuje.");
					if (ev == EventDelete)
					{
						changes.Add(() => stored.Remove());
						continue;
					}
					var values = (JObject)stored?.DeepClone() ?? new JObject();
					foreach (var fv in posted["FieldValues"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
						if ((string)fv["Name"] != "ic" && (string)fv["Name"] != "u")
							values[(string)fv["Name"]] = fv["Value"];
					foreach (var def in FieldDefs(entry).Where(f => (int?)f["Required"] == 1))
						if (string.IsNullOrEmpty((string)values[(string)def["Name"]]))
							throw new Fault($"Pole „{def["Label"] ?? def["Name"]}“ je povinné.");
					if (ev == EventInsert)
					{
						values["ic"] = (records.Children<JObject>().Select(r => (int?)r["ic"] ?? 0).DefaultIfEmpty(0).Max() + 1).ToString();
						values["u"] = ((string)ds["DSPFID"]).Split(',').Last();
						values["@master"] = posted["MasterIDParent"] ?? ds["MasterIDParent"];
						changes.Add(() => records.Add(values));
					}
					else
						changes.Add(() => stored.Replace(values));
				}
			}
			changes.ForEach(c => c());
		}

		/// <summary>The posted form with its Compute fields worked out; nothing is stored.</summary>
		private JObject ProcessData(JObject args)
		{
			var form = (JObject)args["Form"];
			foreach (var ds in form["DataModule"]?["Datasets"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
			{
				var compute = FormByDataset((string)ds["DSPFID"])["Compute"] as JObject;
				foreach (var record in ds["Records"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
					foreach (var field in compute?.Properties() ?? Enumerable.Empty<JProperty>())
					{
						var operands = ((string)field.Value).Split('*').Select(f => decimal.TryParse(Value(record, f.Trim()), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m);
						SetValue(record, field.Name, operands.Aggregate(1m, (a, b) => a * b).ToString(CultureInfo.InvariantCulture));
					}
			}
			return new JObject { ["Form"] = form };
		}

		/// <summary>The records of the selection form that the field's SelectFunctionID names.</summary>
		private JObject GetSelectFunction(JObject args)
		{
			var def = FieldDefs(FormByDataset((string)args["DSPFID"])).FirstOrDefault(f => (string)f["Name"] == (string)args["FieldName"]);
			var selection = (string)def?["SelectFunctionID"] ?? throw new Fault($"Pole {args["FieldName"]} nemá výběr.");
			return Answer(FormById(selection), false, true, null, (string)args["DataFilter"], (string)args["ActiveFilter"]);
		}

		/// <summary>The data form with the chosen record's value and ids put into the lookup field.</summary>
		private JObject ExecuteSelectFunction(JObject args)
		{
			var form = (JObject)args["Form"];
			var field = (string)args["FieldName"];
			var chosen = (JObject)args["CurrentRecord"];
			var original = (JObject)args["OriginalRecord"];
			var entry = FormByDataset((string)args["DSPFID"]);
			var selection = FormById((string)FieldDefs(entry).First(f => (string)f["Name"] == field)["SelectFunctionID"]);
			var ds = form["DataModule"]["Datasets"].Children<JObject>().First(d => (string)d["DSPFID"] == (string)args["DSPFID"]);
			var record = ds["Records"].Children<JObject>().FirstOrDefault(r => (string)r["RecID"] == (string)original?["RecID"] && (int?)r["RecNo"] == (int?)original?["RecNo"])
				?? throw new Fault("Záznam pro výběr nebyl nalezen.");
			SetValue(record, field, Value(chosen, (string)selection["SelectField"]));
			SetValue(record, field + ".ic", Value(chosen, "ic"));
			SetValue(record, field + ".u", Value(chosen, "u"));
			if (((int?)record["Event"] ?? EventNone) == EventNone)
				record["Event"] = EventUpdate;
			return new JObject { ["Form"] = form };
		}

		/// <summary>Runs the form's function of that PFPFID by its FunctionType and SpecFunctionType.</summary>
		private JObject ExecuteFunction(JObject args)
		{
			var form = (JObject)args["Form"];
			var entry = FormById((string)form["PFPFID"]);
			var function = entry["Form"]["Functions"]?.Children<JObject>().FirstOrDefault(f => (string)f["PFPFID"] == (string)args["PFPFID"])
				?? throw new Fault($"Funkce {args["PFPFID"]} neexistuje.");
			var record = args["Record"] as JObject;
			var masterId = (string)form["DataModule"]?["Datasets"]?[0]?["MasterIDParent"];
			switch ((int)function["FunctionType"])
			{
				case 0: // OpenForm: the target form for the record's master id
					var master = ((string)function["MasterFields"] ?? "").Split('=').Last();
					var prefix = master.Contains(".") ? master.Substring(0, master.LastIndexOf('.') + 1) : "";
					return Answer(FormById((string)function["PFPFID"]), true, true, record == null ? null : $"{Value(record, prefix + "ic")},{Value(record, prefix + "u")}");
				case 1: // ExecMacro: the values the data file sets on the record
					var stored = Records(entry).Children<JObject>().FirstOrDefault(r => $"{r["ic"]},{r["u"]}" == (string)record?["RecID"]) ?? throw new Fault("Makro potřebuje záznam.");
					foreach (var value in ((JObject)entry["Macros"][(string)function["PFPFID"]]).Properties())
						stored[value.Name] = value.Value.DeepClone();
					return Answer(entry, true, true, masterId);
			}
			switch ((int)function["SpecFunctionType"])
			{
				case 0: // Save
					Store(form);
					return Answer(entry, true, true, masterId);
				case 1: // Cancel
					return Answer(entry, true, true, masterId);
				default: // SaveAndInsert: saved, then a new empty record to fill in
					Store(form);
					var answer = Answer(entry, true, true, masterId);
					var records = (JArray)answer["Form"]["DataModule"]["Datasets"][0]["Records"];
					records.Add(new JObject { ["RecNo"] = records.Count + 1, ["Event"] = EventInsert, ["MasterIDParent"] = masterId, ["FieldValues"] = new JArray() });
					return answer;
			}
		}
	}
}
