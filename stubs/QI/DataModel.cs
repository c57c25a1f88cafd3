// Stand-in for the QI client library's data model (the maker's; no package can be had). It mirrors
// Fenrivo.WebForms.Common.DataModel under the same member names, so the browser's JSON binds to it.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RecordEventEnum = Fenrivo.WebForms.Common.DataModel.Record.RecordEventEnum;
using FieldValueEventEnum = Fenrivo.WebForms.Common.DataModel.FieldValue.FieldValueEventEnum;
using ControlTypeEnum = Fenrivo.WebForms.Common.DataModel.ContainerItem.ControlTypeEnum;

namespace QI.DataModel
{
	public class Form
	{
		public string PFPFID { get; set; }
		public string PFID { get; set; }
		public string ClientID { get; set; }
		public string Caption { get; set; }
		public string TimeStamp { get; set; }
		public string BUID { get; set; }
		public string UserID { get; set; }
		public string LoginID { get; set; }
		public string Description { get; set; }
		public bool NoCache { get; set; }
		public DataModule DataModule { get; set; }
		public Function[] Functions { get; set; }
		public Design Design { get; set; }
	}

	public class DataModule
	{
		public Dataset[] Datasets { get; set; }
		public bool InvalidData { get; set; }
		public bool AllowEditMode { get; set; }
		public bool EditMode { get; set; }
	}

	public class Dataset
	{
		public string DSID { get; set; }
		public string DSPFID { get; set; }
		public string MasterDSPFID { get; set; }
		public string MasterIDParent { get; set; }
		public string InnerDSDSID { get; set; }
		public string OuterDSDSID { get; set; }
		public string MasterFields { get; set; }
		public int RecordCount { get; set; }
		public bool SilentSave { get; set; }
		public int Type { get; set; }
		public int MergeMode { get; set; }
		public string Filter { get; set; }
		public string ActiveFilterID { get; set; }
		public Header Header { get; set; }
		public Record[] Records { get; set; }
	}

	public class Header
	{
		public int ReadOnly { get; set; }
		public int Read { get; set; }
		public int Insert { get; set; }
		public int Update { get; set; }
		public int Delete { get; set; }
		public int SaveMode { get; set; }
		public int InsertMode { get; set; }
		public FieldDef[] FieldDefs { get; set; }
		public Filter[] Filters { get; set; }
	}

	public class FieldDef
	{
		public string Name { get; set; }
		public int Type { get; set; }
		public int Hidden { get; set; }
		public int Required { get; set; }
		public int ReadOnly { get; set; }
		public bool ProcessChange { get; set; }
		public int SelectFunction { get; set; }
		public string SelectFunctionID { get; set; }
		public string Label { get; set; }
		public string Values { get; set; }
		public string DisplayValues { get; set; }
		public string Mask { get; set; }
		public string Description { get; set; }
	}

	public class Filter
	{
		public string Name { get; set; }
		public string ID { get; set; }
		public int Type { get; set; }
		public string PFID { get; set; }
	}

	public class Record
	{
		public string RecID { get; set; }
		public int RecNo { get; set; }
		public int Update { get; set; }
		public int Delete { get; set; }
		public string MasterIDParent { get; set; }
		public RecordEventEnum Event { get; set; }
		public FieldValue[] FieldValues { get; set; }
	}

	public class FieldValue
	{
		public string Name { get; set; }
		public int? ReadOnly { get; set; }
		public int? Visible { get; set; }
		public int? Required { get; set; }
		public string Value { get; set; }
		public FieldValueEventEnum Event { get; set; }
		public int? ViewType { get; set; }
		public string ViewValues { get; set; }
		public string ViewDisplayValues { get; set; }
		public string ViewMask { get; set; }
	}

	public class Function
	{
		public string DSPFID { get; set; }
		public string PFPFID { get; set; }
		public string PFID { get; set; }
		public string MasterFields { get; set; }
		public int FunctionType { get; set; }
		public int SpecFunctionType { get; set; }
		public int SaveDS { get; set; }
		public string Icon { get; set; }
		public string EnableExpr { get; set; }
		public string VisibleExpr { get; set; }
		public string BUID { get; set; }
	}

	public class Design
	{
		public Container[] Containers { get; set; }
	}

	public class Container
	{
		public string Caption { get; set; }
		public string Icon { get; set; }
		public ContainerItem[] Items { get; set; }
	}

	/// <summary>Layout item; JSON names its class in ItemType (see ContainerItemConverter).</summary>
	[JsonConverter(typeof(ContainerItemConverter))]
	public abstract class ContainerItem
	{
		public string ItemType => GetType().Name;
		public string PFPFID { get; set; }
		public string DSPFID { get; set; }
		public string Caption { get; set; }
		public string FieldName { get; set; }
		public int Order { get; set; }
		public string Action { get; set; }
		public ControlTypeEnum Type { get; set; }
	}

	public class Button : ContainerItem
	{
		public string MasterFields { get; set; }
		public int FontStyle { get; set; }
		public string FontColor { get; set; }
		public string EnableExpr { get; set; }
	}

	public class Edit : ContainerItem
	{
		public int FontStyle { get; set; }
		public string FontColor { get; set; }
	}

	public class Grid : ContainerItem
	{
		public GridColumn[] GridColumns { get; set; }
	}

	public class GridColumn
	{
		public int Order { get; set; } = int.MaxValue;
		public string Action { get; set; }
		public int RelatePrevious { get; set; }
		public string FieldName { get; set; }
		public ControlTypeEnum Type { get; set; }
		public int FontStyle { get; set; }
		public string FontColor { get; set; }
	}

	public class Image : ContainerItem { }

	public class Label : ContainerItem
	{
		public int FontStyle { get; set; }
		public string FontColor { get; set; }
	}

	public class Memo : ContainerItem { }

	public class Chart : ContainerItem
	{
		public int ChartType { get; set; }
		public SeriesDef[] Series { get; set; }
	}

	public class SeriesDef
	{
		public string FieldNameX { get; set; }
		public string FieldNameY { get; set; }
		public string FontColor { get; set; }
		public string DSPFID { get; set; }
		public string Caption { get; set; }
	}

	/// <summary>Reads a container item into the class that its ItemType names.</summary>
	public class ContainerItemConverter : JsonConverter
	{
		public override bool CanWrite => false;

		public override bool CanConvert(Type objectType) => typeof(ContainerItem).IsAssignableFrom(objectType);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;
			var jo = JObject.Load(reader);
			var itemType = (string)jo["ItemType"];
			var type = string.IsNullOrEmpty(itemType) ? objectType : typeof(ContainerItem).Assembly.GetType(typeof(ContainerItem).Namespace + "." + itemType);
			if (type == null || type.IsAbstract || !typeof(ContainerItem).IsAssignableFrom(type))
				throw new JsonSerializationException("Unknown ItemType: " + itemType);
			var item = Activator.CreateInstance(type);
			serializer.Populate(jo.CreateReader(), item);
			return item;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
	}

	public static class FormHelper
	{
		/// <summary>
		/// Puts the records of the data's datasets into the definition's datasets of the same DSPFID
		/// (a dataset the definition lacks is added); with mergeFilters also their filters.
		/// </summary>
		public static void MergeDataModules(DataModule definition, DataModule data, bool mergeFilters)
		{
			if (definition == null || data?.Datasets == null)
				return;
			var datasets = (definition.Datasets ?? new Dataset[0]).ToList();
			foreach (var ds in data.Datasets)
			{
				var target = datasets.FirstOrDefault(d => d.DSPFID == ds.DSPFID);
				if (target == null)
				{
					datasets.Add(ds);
					continue;
				}
				target.Records = ds.Records;
				target.RecordCount = ds.RecordCount;
				target.MasterIDParent = ds.MasterIDParent;
				if (mergeFilters)
				{
					target.Filter = ds.Filter;
					target.ActiveFilterID = ds.ActiveFilterID;
				}
			}
			definition.Datasets = datasets.ToArray();
			definition.InvalidData = data.InvalidData;
		}
	}
}
