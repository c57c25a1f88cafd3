/*
 * Property bag with no behaviour that pairs a data form and a selection form with the field,
 * dataset IDs and current and original records.
 */
using QI.DataModel;
using QIForm = QI.DataModel.Form;

namespace Fenrivo.WebForms.QI;

public class SelectionParams
{
    public string PFPFID { get; set; }
    public string DSPFID { get; set; }

    public string FieldName { get; set; }
    public QIForm DataForm { get; set; }
    public QIForm SelectionForm { get; set; }
    public string CurrentDSPFID { get; set; }
    public Record CurrentRecord { get; set; }
    public Record OriginalRecord { get; set; }
}
