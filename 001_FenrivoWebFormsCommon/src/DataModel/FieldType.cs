/*
 * Integer type codes for FieldDef.Type, checked by the FieldDef and Record helpers.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public static class FieldType
    {
        public const int Bit = 0;
        public const int Enum = 1;
        /// <summary>
        /// Set values are bit masks whose bit positions are listed in FieldDef.Values.
        /// </summary>
        public const int Set = 2;
        public const int Blob = 3;
        public const int Memo = 4;
        public const int LMemo = 5;
        public const int String = 6;
        public const int LString = 7;
        public const int Integer = 8;
        public const int Float = 9;
        public const int DateTime = 10;
        public const int Date = 11;
        public const int Time = 12;
    }
}
