/*
 * Holds one data row as an array of named FieldValue entries, with per-row update and delete flags
 * and a change event. RecordHelper reads, formats and writes those entries by name with a linear
 * search, treating a missing entry and an empty string alike as null. GetFieldDisplayValue renders
 * stored text by the FieldDef type and mask, passing enum and set values to the FieldDef helpers.
 * SetFieldValue appends missing entries and moves Event from None to Update on any change.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Fenrivo.WebForms.Common.DataModel
{
    public class Record
    {
        /// <summary>
        /// FieldValues starts as an empty array rather than null, which the lookup helpers rely on.
        /// </summary>
        public Record()
        {
            this.FieldValues = new FieldValue[] { };
            this.Event = RecordEventEnum.None;

        }

        public string RecID { get; set; }
        public int RecNo { get; set; }
        public int Update { get; set; }
        public int Delete { get; set; }
        public int Flags { get; set; }
        public string MasterIDParent { get; set; }

        public RecordEventEnum Event { get; set; }
        public FieldValue[] FieldValues { get; set; }

        public enum RecordEventEnum
        {
            None = 0,
            Insert = 1,
            Update = 2,
            Delete = 3
        }
    }

    public static class RecordHelper
    {

        /// <summary>
        /// Takes the first entry whose Name matches; a missing entry, a null value and an empty
        /// string all give null.
        /// </summary>
        public static string GetFieldValue(this Record record, string fieldName)
        {
            FieldValue fv = record.FieldValues.FirstOrDefault(i => i.Name == fieldName);

            string value = fv?.Value;

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            else
                return value;
        }
        public static string GetFieldValue(this Record record, FieldDef fieldDef)
        {
            FieldValue fv = record.FieldValues.FirstOrDefault(i => i.Name == fieldDef.Name);

            string value = fv?.Value;

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            else
                return value;
        }
        /// <summary>
        /// A null record or empty value gives null. Dates and times are parsed from fixed formats
        /// and shown in the current culture, and Integer and Float values get the mask from
        /// GetFormatString. Any other type is returned as stored.
        /// </summary>
        public static string GetFieldDisplayValue(this Record record, FieldDef fieldDef)
        {
            if (record == null)
                return null;

            FieldValue fv = record.FieldValues.FirstOrDefault(i => i.Name == fieldDef.Name);

            string value = fv?.Value;

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (fieldDef.Type == FieldType.Enum)
            {
                return fieldDef.GetEnumCaption(value);

            }
            else if (fieldDef.Type == FieldType.Set)
            {
                return fieldDef.GetSetCaption(value);
            }
            else
            {
                string formatString = fieldDef.GetFormatString();
                bool hasFormatString = !string.IsNullOrEmpty(formatString);

                if (fieldDef.Type == FieldType.DateTime)
                {
                    // Text must be exactly "yyyy-MM-dd HH:mm:ss.fff" or FormatException is thrown.
                    // The output is the short date plus the current culture's long time pattern.
                    DateTime deValue = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss.fff", null);
                    return deValue.ToShortDateString() + " " + deValue.ToString(CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern);
                }
                else if (fieldDef.Type == FieldType.Date)
                {
                    DateTime deValue = DateTime.ParseExact(value, "yyyy-MM-dd", null);
                    return deValue.ToShortDateString();
                }
                else if (fieldDef.Type == FieldType.Time)
                {
                    DateTime deValue = DateTime.ParseExact(value, "HH:mm:ss.fff", null);
                    return deValue.ToString(CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern);
                }
                else
                {

                    // A Float with no mask gets "N2", so "1234.5" shows as "1,234.50" under en-US.
                    // Float text is parsed with the invariant culture, so a dot decimal separator
                    // is always accepted.
                    if (hasFormatString)
                    {
                        if (fieldDef.Type == FieldType.Integer)
                        {
                            value = int.Parse(value).ToString(formatString);
                        }
                        else if (fieldDef.Type == FieldType.Float)
                        {
                            value = decimal.Parse(value, CultureInfo.InvariantCulture).ToString(formatString);
                        }
                        else
                        {
                            //string, vrati bez formatstringa
                        }
                    }
                    return value;
                }
            }
        }

        /// <summary>
        /// Empty text is stored as null, so clearing a field and never setting it look the same.
        /// </summary>
        public static bool SetFieldValue(this Record record, FieldDef fieldDef, string value)
        {
            if (value == "")
            {
                value = null;
            }

            bool hasChange = false;

            FieldValue fieldValue = null;
            int index = -1;

            // The loop does not stop at a match, so when names repeat, the last matching entry is
            // the one changed.
            for (int i = 0; i < record.FieldValues.Length; i++)
            {
                FieldValue fieldValueItem = record.FieldValues[i];
                if (fieldValueItem.Name == fieldDef.Name)
                {
                    index = i;
                    fieldValue = fieldValueItem;
                }
            }

            // Clearing a field that has no entry changes nothing and returns false.
            if ((fieldValue == null) && (value == null))
            {
                return false;
            }
            
            // The new entry is appended by copying into an array one longer, and it takes its
            // read-only, visibility and required flags from fieldDef.
            if (fieldValue == null)
            {
                //ne postoji ova FieldValue u Record-u, kreiramo
                fieldValue = new FieldValue(fieldDef);
                FieldValue[] newFieldValues = new FieldValue[record.FieldValues.Length + 1];
                Array.Copy(record.FieldValues, newFieldValues, record.FieldValues.Length);
                newFieldValues[newFieldValues.Length - 1] = fieldValue;
                record.FieldValues = newFieldValues;

                hasChange = true;
            }

            if (fieldValue.Value != value)
            {
                fieldValue.Value = value;
                hasChange = true;
            }

            // Only a None record becomes Update; Insert and Delete events are kept.
            if (hasChange && record.Event == Record.RecordEventEnum.None)
            {
                record.Event = Record.RecordEventEnum.Update;
            }

            return hasChange;

        }

        /// <summary>
        /// Joins the "ic" and "u" fields with the lower-cased suffix as "ic,u"; with idFieldName,
        /// both names are prefixed by it and a dot. For example, "Partner" with suffix "X" reads
        /// "Partner.icx" and "Partner.ux". A missing value formats as empty text, as in "12,".
        /// </summary>
        public static string GetFieldId(this Record record, string idFieldName, string suffix)
        {
            if (idFieldName == null)
            {
                return string.Format("{0},{1}", record.GetFieldValue("ic" + (suffix ?? "").ToLower()), record.GetFieldValue("u" + (suffix ?? "").ToLower()));
            }
            else
                return string.Format("{0},{1}", record.GetFieldValue(idFieldName + ".ic" + (suffix ?? "").ToLower()), record.GetFieldValue(idFieldName + ".u" + (suffix ?? "").ToLower()));

        }

        /// <summary>
        /// These three lookups give null when the field has no entry, and false when its flag is
        /// null or not 1.
        /// </summary>
        public static bool? IsFieldReadOnly(this Record record, string fieldName)
        {
            FieldValue fv = record.FieldValues.FirstOrDefault(i => i.Name == fieldName);

            if (fv == null)
            {
                return null;
            }

            return fv.ReadOnly == 1;
        }

        public static bool? IsFieldValueRequired(this Record record, string fieldName)
        {
            FieldValue fv = record.FieldValues.FirstOrDefault(i => i.Name == fieldName);

            if (fv == null)
            {
                return null;
            }

            return fv.Required == 1;
        }

        public static bool? IsFieldValueVisible(this Record record, string fieldName)
        {
            FieldValue fv = record.FieldValues.FirstOrDefault(i => i.Name == fieldName);

            if (fv == null)
            {
                return null;
            }

            return fv.Visible == 1;
        }

        /// <summary>
        /// Row permissions are 0/1 flags; only exactly 1 allows the action.
        /// </summary>
        public static bool CanUpdate(this Record rec)
        {
            return rec.Update == 1;
        }

        public static bool CanDelete(this Record rec)
        {
            return rec.Delete == 1;
        }
    }



}
