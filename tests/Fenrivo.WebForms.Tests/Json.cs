/*
 * Extension helpers that read and edit the form JSON that calls answer, always working on the
 * first dataset of FormData's DataModule. Record finds rows by their Nazev value, and Set changes
 * a record in place, so the change travels in the JObject that a test sends next.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>Reading the forms that GetData answers.</summary>
	public static class Json
	{
		public static JToken Dataset(this JObject answer) => answer["FormData"]["DataModule"]["Datasets"][0];

		public static JArray Records(this JObject answer) => (JArray)answer.Dataset()["Records"];

		/// <summary>
		/// Returns null when the record has no field of that name.
		/// </summary>
		public static string Value(this JToken record, string name) => (string)record["FieldValues"].FirstOrDefault(v => (string)v["Name"] == name)?["Value"];

		/// <summary>
		/// First throws when no record has that Nazev, which fails the calling test.
		/// </summary>
		public static JToken Record(this JObject answer, string name) => answer.Records().First(r => r.Value("Nazev") == name);

		public static string[] Names(this JObject answer, string field = "Nazev") => answer.Records().Select(r => r.Value(field)).ToArray();

		/// <summary>
		/// Adds the field when it is missing; the event defaults to 2, which the form tests use for
		/// an edit, with 1 and 3 passed for a new and a removed record.
		/// </summary>
		public static void Set(this JToken record, string name, string value, int recordEvent = 2)
		{
			var fv = record["FieldValues"].FirstOrDefault(v => (string)v["Name"] == name);
			if (fv == null)
				((JArray)record["FieldValues"]).Add(fv = new JObject { ["Name"] = name });
			fv["Value"] = value;
			record["Event"] = recordEvent;
		}
	}
}
