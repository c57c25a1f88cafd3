/*
 * Groups what a selection works with: the data and selection forms, the selected field, the
 * current dataset id, and the current and original records.
 */
using Fenrivo.WebForms.Common.DataModel;

namespace Fenrivo.WebForms.Common.DTO
{
    public class SelectionParams
    {
        public string PFPFID { get; set; }
        public string DSPFID { get; set; }
        public string FieldName { get; set; }
        public Form DataForm { get; set; }
        public Form SelectionForm { get; set; }
        public string CurrentDSPFID { get; set; }
        public Record CurrentRecord { get; set; }
        public Record OriginalRecord { get; set; }
    }
}
