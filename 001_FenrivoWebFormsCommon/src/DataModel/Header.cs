/*
 * Holds a dataset's 0/1 permission flags, save and insert modes, field definitions and filters.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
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

        /// <summary>
        /// Only Read starts as 1; ReadOnly, Insert, Update and Delete stay 0 until set.
        /// </summary>
        public Header()
        {
            //konzervativno, defaulta se na read only
            this.Read = 1;
        }

    }
}
