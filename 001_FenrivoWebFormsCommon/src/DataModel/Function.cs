/*
 * Models a form function with its identifiers, type codes, master-field link, icon, and text
 * expressions that decide visibility and enabling for a record. Its colour comes from looking up
 * the BUID in a fixed table and wrapping that position over a palette. FunctionHelper derives a
 * record's master id from MasterFields through a regex and RecordHelper.GetFieldId. It also checks
 * availability against fixed PFU suffixes and BUIDs, and evaluates Field=Value or Field<>Value
 * expressions against a record.
 */
using System;

namespace Fenrivo.WebForms.Common.DataModel
{
    public class Function
    {
        public string DSPFID { get; set; }
        public string PFPFID { get; set; }
        public string PFID { get; set; }
        public string PFU { get; set; }
        public string PFPFU { get; set; }
        public string MasterFields { get; set; }
        public int FunctionType { get; set; }
        public int SpecFunctionType { get; set; }
        public int SaveDS { get; set; }

        /// <summary>
        /// Za sada nepouzdani podatak
        /// Format za parsiranje:  - 0x000000FF
        ///                        - #FFFFFF
        /// </summary>
        public string Icon { get; set; }

        public string EnableExpr { get; set; }
        public string VisibleExpr { get; set; }

        /// <summary>
        /// Fixed table of BUID strings; a function's position in it picks its colour, and
        /// IsAvailable requires its BUID to appear here.
        /// </summary>
        public static string[] fullBUID = new string[] { "825666,10", "15600296,10", "14734745,10", "14734748,10", "14734750,10", "15600294,10", "15600292,10", "15600290,10", "15600288,10", "15600286,10", "15600284,10", "15600299,10", "16161295,10", "2087526,9", "27474808,10", "29178050,10", "29733131,10", "30624982,10" };
        public string BUID { get; set; }

        public static string[] AvailableColorsHex = new string[]
        {
                  "f15a29",  "4a6fa5","fbb03f","f7931d", "3e5278",
                  "808080",  "91A1cf","0FA8BC","1E786C", "0B93D7",
                  "C65911",  "c0c0c0","180B59","bf211e", "598059", "4a6fa5"
        };

        /// <summary>
        /// A BUID missing from fullBUID takes the first colour. Otherwise the position wraps over
        /// the 16 colours, so position 17 maps to 17 % 16 = 1, the second entry.
        /// </summary>
        public string FunctionColorHex
        {
            get
            {
                int index = Array.IndexOf(fullBUID, this.BUID);
                if (index < 0)
                {
                    return AvailableColorsHex[0];
                }
                else
                    return AvailableColorsHex[index % AvailableColorsHex.Length];
            }
        }
    }

    public static class FunctionHelper
    {

        /// <summary>
        /// For MasterFields "ID=Partner.IDX" the regex captures fieldName "Partner" and right
        /// suffix "X", so the id is read from "Partner.icx" and "Partner.ux". With no "name." part,
        /// or with no match at all, fieldName is null and the plain "ic" and "u" fields are read.
        /// </summary>
        public static string GetRecordMasterId(this Function function, Record record)
        {
            if (string.IsNullOrEmpty(function.MasterFields))
            {
                return null;
            }

            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(function.MasterFields, @"ID(?<leftsuffix>.*)=(?:(?<fieldName>.*)\.)*ID(?<rightsuffix>.*)");
            string fieldName = match.Groups["fieldName"].Success ? match.Groups["fieldName"].Value : null;
            string suffix = match.Groups["rightsuffix"].Success ? match.Groups["rightsuffix"].Value : null;
            return RecordHelper.GetFieldId(record, fieldName, suffix);

        }

        /// <summary>
        /// Returns null for any arguments.
        /// </summary>
        public static string GetMasterId(Form form, object item)
        {
            //za sada se ne koristi
            return null;
        }

        /// <summary>
        /// PFU falls back to PFPFU, then to empty text. The function is available only when that
        /// code ends with one of the listed suffixes and its BUID appears in fullBUID.
        /// </summary>
        public static bool IsAvailable(this Function function)
        {
            string PFU = function.PFU;

            if (string.IsNullOrEmpty(PFU))
            {
                PFU = function.PFPFU ?? string.Empty;
            }

            return (PFU.EndsWith("11262") || PFU.EndsWith("11241") || PFU.EndsWith("11263") || PFU.EndsWith("9999") || PFU.EndsWith("11513") || PFU.EndsWith("11309") || PFU.EndsWith("11460") || PFU.EndsWith("11474") || PFU.EndsWith("10158") || PFU.EndsWith("11557") || PFU.EndsWith("11624") || PFU.EndsWith("11566") || PFU.EndsWith("10516")) && Array.IndexOf(Function.fullBUID, function.BUID) > -1;
        }

        /// <summary>
        /// An empty expression means visible; EnableExpr is handled the same way below.
        /// </summary>
        public static bool IsFunctionVisibleForRecord(this Function function, Record record)
        {
            if (string.IsNullOrEmpty(function.VisibleExpr))
                return true;


            return EvaluateExpressionForRecord(function.VisibleExpr, record);
        }

        public static bool IsFunctionEnabledForRecord(this Function function, Record record)
        {
            if (string.IsNullOrEmpty(function.EnableExpr))
                return true;

            return EvaluateExpressionForRecord(function.EnableExpr, record);
        }


        /// <summary>
        /// A null record, null FieldValues, or an expression that does not fit the pattern all
        /// count as true. For example, "Status&lt;&gt;3" with Status "3" makes equal true, and
        /// &lt;&gt; turns the result into false.
        /// </summary>
        private static bool EvaluateExpressionForRecord(string expression, Record record)
        {
            if (record?.FieldValues == null)
                return true;

            bool retVal = true;

            // "Field=Value" or "Field<>Value": the record's value of the field compared with the text;
            // an empty text stands for an empty value.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(expression, @"^\s*(?<field>[^=<>\s]+)\s*(?<op><>|=)\s*(?<value>.*?)\s*$");
            if (match.Success)
            {
                bool equal = (record.GetFieldValue(match.Groups["field"].Value) ?? "") == match.Groups["value"].Value;
                retVal = match.Groups["op"].Value == "=" ? equal : !equal;
            }

            return retVal;
        }

    }

}
