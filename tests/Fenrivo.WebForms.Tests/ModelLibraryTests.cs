/*
 * Unit tests for Record, FieldDef, Function and Dataset and for the NormalizeFloat extension,
 * built in memory without the site. The display-value test sets the thread culture to invariant
 * and restores it in finally, because the shown values follow the current culture.
 */
using System;
using System.Globalization;
using System.Threading;
using Fenrivo.WebForms.Common.DataModel;
using WebForms.Common;
using Xunit;
using Record = Fenrivo.WebForms.Common.DataModel.Record;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>The model library's rules for records, fields, datasets and functions.</summary>
	public class ModelLibraryTests
	{
		/// <summary>
		/// Builds a record from name and value pairs, one FieldValue each.
		/// </summary>
		private static Record RecordOf(params (string Name, string Value)[] values) =>
			new Record { FieldValues = Array.ConvertAll(values, v => new FieldValue { Name = v.Name, Value = v.Value }) };

		[Fact]
		public void GetFieldDisplayValueReadsTheServerFormatOfEachType()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			try
			{
				var record = RecordOf(("D", "2026-11-02"), ("DT", "2026-11-01 09:30:05.250"), ("T", "14:05:00.000"), ("I", "1200"), ("F", "1234.5"), ("S", "x"), ("E", ""));
				string Show(string name, int type, string mask = null) => record.GetFieldDisplayValue(new FieldDef { Name = name, Type = type, Mask = mask });
				// Under the invariant culture a server date "2026-11-02" shows as "11/02/2026" and
				// the time part keeps seconds but drops milliseconds.
				Assert.Equal("11/02/2026", Show("D", FieldType.Date));
				Assert.Equal("11/01/2026 09:30:05", Show("DT", FieldType.DateTime));
				Assert.Equal("14:05:00", Show("T", FieldType.Time));
				Assert.Equal("1200", Show("I", FieldType.Integer));
				// The mask formats the number, so 1200 shows as "1,200"; a String field ignores
				// its mask.
				Assert.Equal("1,200", Show("I", FieldType.Integer, "#,##0;ks"));
				Assert.Equal("1,234.50", Show("F", FieldType.Float));
				Assert.Equal("x", Show("S", FieldType.String, "N2"));
				// An empty value and a missing field both give null.
				Assert.Null(Show("E", FieldType.String));
				Assert.Null(Show("missing", FieldType.String));
				// A date-only value read as DateTime throws FormatException.
				Assert.Throws<FormatException>(() => Show("D", FieldType.DateTime));
			}
			finally { Thread.CurrentThread.CurrentCulture = culture; }
		}

		[Fact]
		public void SetFieldValueReportsChanges_AndMarksOnlyAnUnchangedRecordAsUpdated()
		{
			var field = new FieldDef { Name = "Nazev", Hidden = 1, Required = 1 };
			var record = new Record();
			// Setting "" on a record without the field reports no change; a new value reports a
			// change and marks the record Update.
			Assert.False(record.SetFieldValue(field, ""));
			Assert.True(record.SetFieldValue(field, "Alfa"));
			// Hidden 1 gives Visible 0 and Required is copied to the field value.
			Assert.Equal((0, 1, Record.RecordEventEnum.Update), (record.FieldValues[0].Visible, record.FieldValues[0].Required, record.Event));
			Assert.False(record.SetFieldValue(field, "Alfa"));
			Assert.True(record.SetFieldValue(field, ""));
			// Clearing a value reports a change and leaves GetFieldValue returning null.
			Assert.Null(record.GetFieldValue("Nazev"));

			var inserted = new Record { Event = Record.RecordEventEnum.Insert };
			inserted.SetFieldValue(field, "Beta");
			// A record already marked Insert keeps that event after an edit.
			Assert.Equal(Record.RecordEventEnum.Insert, inserted.Event);
		}

		[Fact]
		public void EnumAndSetCaptionsFollowValuesByPositionAndBit()
		{
			var set = new FieldDef { Type = FieldType.Set, Label = "Štítky", Values = "0,2,4", DisplayValues = "A,B,C" };
			// Values are bit positions: 17 is binary 10001, bits 0 and 4, giving "A, C"; 6 is 110,
			// and of bits 1 and 2 only 2 is listed, giving "B".
			Assert.Equal("A, C", set.GetSetCaption("17"));
			Assert.Equal("B", set.GetSetCaption("6"));
			// A value that is not a number gives an empty caption; the search hint is the label
			// followed by all captions.
			Assert.Equal("", set.GetSetCaption("x"));
			Assert.Equal("Štítky: A, B, C", set.GetSearchHint());
			var enumeration = new FieldDef { Type = FieldType.Enum, Values = "5,7", DisplayValues = "Pět,Sedm" };
			// Enum captions follow position: "7" is the second value, so "Sedm"; a value not
			// listed throws IndexOutOfRangeException.
			Assert.Equal("Sedm", enumeration.GetEnumCaption("7"));
			Assert.Throws<IndexOutOfRangeException>(() => enumeration.GetEnumCaption("6"));
			Assert.Equal("Název", new FieldDef { Type = FieldType.String, Label = "Název" }.GetSearchHint());
		}

		[Fact]
		public void GetRecordMasterIdReadsTheIdFieldsThatMasterFieldsName()
		{
			var record = RecordOf(("ic", "1"), ("u", "11241"), ("ic2", "3"), ("u2", "9"), ("Zakaznik.ic", "7"), ("Zakaznik.u", "11300"));
			// "ID=Zakaznik.ID" reads Zakaznik.ic and Zakaznik.u, giving "7,11300"; "ID=ID2" reads
			// ic2 and u2; "ID=ID" reads ic and u.
			Assert.Equal("7,11300", new Function { MasterFields = "ID=Zakaznik.ID" }.GetRecordMasterId(record));
			Assert.Equal("3,9", new Function { MasterFields = "ID=ID2" }.GetRecordMasterId(record));
			Assert.Equal("1,11241", new Function { MasterFields = "ID=ID" }.GetRecordMasterId(record));
			// Without MasterFields there is no master id.
			Assert.Null(new Function().GetRecordMasterId(record));
		}

		[Fact]
		public void FunctionColourWrapsOverTheColours_AndAvailabilityNeedsAKnownBuidAndUnit()
		{
			// fullBUID index 16 gets colour 0 and 17 colour 1, so the colour index wraps; an
			// unknown BUID gets colour 0.
			Assert.Equal(Function.AvailableColorsHex[0], new Function { BUID = Function.fullBUID[16] }.FunctionColorHex);
			Assert.Equal(Function.AvailableColorsHex[1], new Function { BUID = Function.fullBUID[17] }.FunctionColorHex);
			Assert.Equal(Function.AvailableColorsHex[0], new Function { BUID = "1,1" }.FunctionColorHex);
			// A known BUID with PFPFU and no PFU is available; a PFU differing from PFPFU, an
			// unknown BUID or no unit at all makes it unavailable.
			Assert.True(new Function { PFPFU = "900,11241", BUID = Function.fullBUID[3] }.IsAvailable());
			Assert.False(new Function { PFU = "900,11242", PFPFU = "900,11241", BUID = Function.fullBUID[3] }.IsAvailable());
			Assert.False(new Function { PFU = "900,11241", BUID = "1,1" }.IsAvailable());
			Assert.False(new Function { BUID = Function.fullBUID[3] }.IsAvailable());
		}

		[Fact]
		public void FunctionExpressionsCompareAFieldOfTheRecord()
		{
			var record = RecordOf(("Stav", "2"), ("Poznamka", ""));
			// Expressions compare one field with "=" or "<>", with optional spaces; "Poznamka="
			// matches an empty value.
			Assert.False(new Function { VisibleExpr = "Stav<>2" }.IsFunctionVisibleForRecord(record));
			Assert.True(new Function { VisibleExpr = "Stav <> 1" }.IsFunctionVisibleForRecord(record));
			Assert.True(new Function { EnableExpr = "Stav=2" }.IsFunctionEnabledForRecord(record));
			Assert.False(new Function { EnableExpr = "Stav=1" }.IsFunctionEnabledForRecord(record));
			Assert.True(new Function { EnableExpr = "Poznamka=" }.IsFunctionEnabledForRecord(record));
			// With no record, or with an empty expression, the function counts as enabled or
			// visible.
			Assert.True(new Function { EnableExpr = "Stav=1" }.IsFunctionEnabledForRecord(null));
			Assert.True(new Function { VisibleExpr = "" }.IsFunctionVisibleForRecord(record));
		}

		[Fact]
		public void DatasetPermissionsNeedAHeader_AndFilterOnServerComparesTheCounts()
		{
			var dataset = new Dataset { Header = new Header { Read = 1, Delete = 2 }, Records = new Record[2], RecordCount = 5 };
			// Read 1 grants reading, Delete 2 does not grant deleting, and the dataset is not
			// read-only; a dataset without Header cannot be read.
			Assert.Equal((true, false, false), (dataset.CanRead(), dataset.CanDelete(), dataset.IsReadOnly()));
			Assert.False(new Dataset().CanRead());
			// RecordCount 5 above the 2 loaded records means filtering happens on the server;
			// equal counts mean it does not.
			Assert.True(dataset.FilterOnServer());
			dataset.RecordCount = 2;
			Assert.False(dataset.FilterOnServer());
		}

		[Theory]
		[InlineData("1,000.50", "1000.50")]
		[InlineData("1,23", "1.23")]
		[InlineData("1 234,5", "1234.5")]
		public void NormalizeFloatGivesTheInvariantForm(string text, string normalized) => Assert.Equal(normalized, text.NormalizeFloat());
	}
}
