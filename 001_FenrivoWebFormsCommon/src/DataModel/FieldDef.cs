/*
 * Describes one dataset field: its name, type code, 0/1 flags for hidden, required and read-only,
 * label and mask. For enum and set fields it also holds parallel comma-separated lists of stored
 * values and captions. The helpers read the flags as booleans, pick a format string from the mask,
 * and map stored enum or set values to captions by position in the two lists.
 * RecordHelper.GetFieldDisplayValue relies on these helpers to render record values.
 */
#define CLIENT_CACHE_VALUES

using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenrivo.WebForms.Common.DataModel
{
    public class FieldDef
    {
        /// <summary>
        /// jedinstveni field id
        /// </summary>
        public string Name { get; set; }
        public int Type { get; set; }

        public int Hidden { get; set; }
        public int Required { get; set; }
        public int ReadOnly { get; set; }

        /// <summary>
        /// baza zahtijeva da se pri promjeni polja registrira ProcessChange. NE KORISTI SE ZA HLAPI
        /// </summary>
        public bool ProcessChange { get; set; }


        /// <summary>
        /// enumerator
        /// int _SFEnum = 0;
        //int _SFSetDescr = 1,2,3 ...
        /// </summary>
        public int SelectFunction { get; set; }
        /// <summary>
        /// Za set - set:descr, za enum - enum:enum, index je 2, 3, 4, ... nakon toga
        /// </summary>
        public string SelectFunctionID { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// npr: 0,1,2 ili 0;1;2 u slucaju da nije null
        /// </summary>
        public string Values { get; set; }

        /// <summary>
        /// .. ili .|.|..
        /// </summary>
        public string DisplayValues { get; set; }
        public string Mask { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Copies all thirteen properties into a new FieldDef; the Clone extension below gives the
        /// same result.
        /// </summary>
        public FieldDef xClone()
        {
            return new FieldDef
            {
                Name = this.Name,
                Type = this.Type,
                Hidden = this.Hidden,
                Required = this.Required,
                ReadOnly = this.ReadOnly,
                ProcessChange = this.ProcessChange,
                SelectFunction = this.SelectFunction,
                SelectFunctionID = this.SelectFunctionID,
                Label = this.Label,
                Values = this.Values,
                DisplayValues = this.DisplayValues,
                Mask = this.Mask,
                Description = this.Description
            };
        }
    }

    public static class FieldDefHelpers
    {

        /// <summary>
        /// Visible only when Hidden is exactly 0, while read-only and required need exactly 1. A
        /// flag of 2 therefore counts as hidden, editable and optional.
        /// </summary>
        public static bool IsVisible(this FieldDef fieldDef)
        {
            return fieldDef.Hidden == 0;
        }

        public static bool IsReadOnly(this FieldDef fieldDef)
        {
            return fieldDef.ReadOnly == 1;
        }
        
        public static bool IsRequired(this FieldDef fieldDef)
        {
            return fieldDef.Required == 1;
        }

        
        /// <summary>
        /// Without a mask, Float gets "N2" and every other type gets null, which means no
        /// formatting. A mask such as "#,##0;(#,##0)" yields only its first section, "#,##0".
        /// </summary>
        public static string GetFormatString(this FieldDef fieldDef)
        {
            if (string.IsNullOrEmpty(fieldDef.Mask))
            {
                if (fieldDef.Type == FieldType.Float)
                {
                    return "N2";
                }
                //prazno, ovo je ostavljeno za ubuduce
                else return null;

            }
            else
            {
                return fieldDef.Mask.Split(';').FirstOrDefault();
            }
        }
      
        /// <summary>
        /// Values and DisplayValues are matched by position and split only on commas. For example,
        /// Values "0,1,2", DisplayValues "Open,Closed,Void" and value "1" give "Closed". The value
        /// must occur in Values.
        /// </summary>
        public static string GetEnumCaption(this FieldDef fieldDef, string value)
        {
            if (value == null)
            {
                return null;
            }

            var values = fieldDef.Values.Split(',');
            var displayValues = fieldDef.DisplayValues.Split(',');
            return displayValues[Array.IndexOf(values, value)];
        }

        public static int[] GetEnumValues(this FieldDef fieldDef)
        {
            return GetEnumValues(fieldDef, fieldDef.Values);
        }

        /// <summary>
        /// A null value gives null; otherwise every Values entry goes through int.Parse, so a
        /// non-integer entry throws FormatException.
        /// </summary>
        public static int[] GetEnumValues(this FieldDef fieldDef, string value)
        {
            if (value == null)
            {
                return null;
            }
          
            var values = fieldDef.Values.Split(',');

            return Array.ConvertAll(values, int.Parse);
        }

        public static string[] GetEnumDisplayValues(this FieldDef fieldDef)
        {
            return GetEnumDisplayValues(fieldDef, fieldDef.Values);
        }

        /// <summary>
        /// Gives DisplayValues split on commas, or null when value is null.
        /// </summary>
        public static string[] GetEnumDisplayValues(this FieldDef fieldDef, string value)
        {
            if (value == null)
            {
                return null;
            }

            return fieldDef.DisplayValues.Split(',');
        }

        /// <summary>
        /// Treats the stored value as a bit mask and each Values entry as a bit position; text that
        /// does not parse becomes 0 and yields an empty string.
        /// </summary>
        public static string GetSetCaption(this FieldDef fieldDef, string strValue)
        {
            if (strValue == null)
            {
                return null;
            }

            int.TryParse(strValue, out int decValue);
            int index = 0;
            string retVal = "";
            var values = fieldDef.Values.Split(',');
            var displayValues = fieldDef.DisplayValues.Split(',');

            for (int i = 0; i < values.Length; i++)
            {
                int val = int.Parse(values[i]);

                // Shift binds tighter than &, so this tests bit val. For example, Values "0,1,2",
                // DisplayValues "A,B,C" and stored "5" (binary 101) give "A, C".
                if ((decValue & 1 << val) != 0)
                {
                    if (index > 0)
                    {
                        retVal = retVal + ", " + displayValues[i];
                    }
                    else
                    {
                        retVal = displayValues[i];
                    }

                    index++;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Enum and Set fields list their captions after the label, as in "Status: Open, Closed";
        /// other types give the label alone.
        /// </summary>
        public static string GetSearchHint(this FieldDef fieldDef)
        {
            if (new List<int> { FieldType.Enum, FieldType.Set }.Contains(fieldDef.Type))
            {
                return string.Format("{0}: {1}", fieldDef.Label, string.Join(", ", fieldDef.DisplayValues.Split(',')));
            }
            else return fieldDef.Label;
        }

        /// <summary>
        /// Field-by-field copy; the shared strings are immutable, so later edits to either object
        /// do not affect the other.
        /// </summary>
        public static FieldDef Clone(this FieldDef fieldDef)
        {
            return new FieldDef
            {
                Name = fieldDef.Name,
                Type = fieldDef.Type,
                Hidden = fieldDef.Hidden,
                Required = fieldDef.Required,
                ReadOnly = fieldDef.ReadOnly,
                ProcessChange = fieldDef.ProcessChange,
                SelectFunction = fieldDef.SelectFunction,
                SelectFunctionID = fieldDef.SelectFunctionID,
                Label = fieldDef.Label,
                Values = fieldDef.Values,
                DisplayValues = fieldDef.DisplayValues,
                Mask = fieldDef.Mask,
                Description = fieldDef.Description
            };
        }
    }
}
