/*
 * Property bag with no behaviour that groups the values a QI exchange may carry; Type is a free
 * string, Data is untyped, and any property may be unset.
 */
using System;
using System.Collections.Generic;
using Fenrivo.WebForms.Common.DTO;
using QI.DataModel;
using QIForm = QI.DataModel.Form;

namespace Fenrivo.WebForms.QI;

public class QIDataDTO
{
    public String Type { get; set; }
    public Object Data { get; set; }
    public QIForm FormData { get; set; }
    public Record Record { get; set; }
    public DTOParam[] DTOParams { get; set; }
    public SelectionParams SelectionParams { get; set; }
    public List<FavouriteItem> FavouriteItems { get; set; }
    public Screen Screen { get; set; }
    public bool Silent { get; set; }
}
