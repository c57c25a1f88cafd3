// Example: client code that shows a record of an order with the model library's helpers.
using System;
using System.Globalization;
using System.Threading;
using Fenrivo.WebForms.Common.DataModel;
using WebForms.Common;

namespace ModelLibraryExample
{
	internal static class Program
	{
		private static void Main()
		{
			// Switches the thread to Czech culture, so culture-dependent formatting and parsing in
			// this run use Czech conventions, such as the comma as decimal separator.
			Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("cs-CZ");
			// Field definitions for one order record. Set and Enum fields pair their
			// comma-separated Values with DisplayValues by position.
			var fields = new[]
			{
				new FieldDef { Name = "Nazev", Type = FieldType.String, Label = "Název" },
				new FieldDef { Name = "Stav", Type = FieldType.Enum, Label = "Stav", Values = "0,1,2", DisplayValues = "Nová,Rozpracovaná,Hotová" },
				new FieldDef { Name = "Stitky", Type = FieldType.Set, Label = "Štítky", Values = "0,1,2", DisplayValues = "Spěchá,VIP,Export" },
				new FieldDef { Name = "Mnozstvi", Type = FieldType.Integer, Label = "Množství", Mask = "#,##0;ks" },
				new FieldDef { Name = "Cena", Type = FieldType.Float, Label = "Cena" },
				new FieldDef { Name = "Datum", Type = FieldType.Date, Label = "Datum" },
				new FieldDef { Name = "Vytvoreno", Type = FieldType.DateTime, Label = "Vytvořeno" },
				new FieldDef { Name = "Cas", Type = FieldType.Time, Label = "Čas" },
			};
			var record = new Record { RecID = "1,11241" };
			// Holds one raw value per field, in the same order as fields. The loop below pairs
			// them by index, so both arrays must keep the same length and order. The price is
			// written the Czech way and passed through NormalizeFloat before it is stored.
			var values = new[] { "Alfa", "1", "5", "1200", "1 234,5".NormalizeFloat(), "2026-11-02", "2026-11-01 09:30:00.000", "14:05:00.000" };
			for (int i = 0; i < fields.Length; i++)
				record.SetFieldValue(fields[i], values[i]);
			// These two dotted names are set with bare definitions carrying only a Name and are
			// not in fields, so the display loop does not print them.
			record.SetFieldValue(new FieldDef { Name = "Zakaznik.ic" }, "7");
			record.SetFieldValue(new FieldDef { Name = "Zakaznik.u" }, "11300");

			foreach (var field in fields)
				Console.WriteLine($"{field.GetSearchHint()}: {record.GetFieldDisplayValue(field)}");
			// Sets "Alfa" again, the value the first field already holds, and prints what
			// SetFieldValue returns for that repeat.
			Console.WriteLine($"Událost záznamu: {record.Event}; změna při stejné hodnotě: {record.SetFieldValue(fields[0], "Alfa")}");
			Console.WriteLine($"Stav 2: {fields[1].GetEnumCaption("2")}; štítky 6: {fields[2].GetSetCaption("6")}");

			var dataset = new Dataset { Header = new Header { Read = 1, Update = 1 }, Records = new[] { record }, RecordCount = 40 };
			Console.WriteLine($"Čtení: {dataset.CanRead()}, vkládání: {dataset.CanInsert()}, změny: {dataset.CanUpdate()}, filtr na serveru: {dataset.FilterOnServer()}");

			// The record's Stav is "1" and Nazev is "Alfa", so these expressions are evaluated
			// against those values.
			var function = new Function { PFU = "900,11241", BUID = "2087526,9", MasterFields = "ID=Zakaznik.ID", VisibleExpr = "Stav<>2", EnableExpr = "Nazev=Beta" };
			Console.WriteLine($"Funkce: barva #{function.FunctionColorHex}, dostupná: {function.IsAvailable()}, master id: {function.GetRecordMasterId(record)}, " +
				$"viditelná: {function.IsFunctionVisibleForRecord(record)}, povolená: {function.IsFunctionEnabledForRecord(record)}");
		}
	}
}
