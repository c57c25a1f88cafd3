/*
 * Turns a QI.DataModel form tree into the matching WebForms.Common.DataModel tree, one extension
 * method per node type. The walk starts at CreateWebForm and descends through the data module,
 * datasets, headers, records and field values, and through functions and design containers. Every
 * Create method returns null for a null input and leaves a child collection unset when the source
 * collection is null. ID properties go through Controller.Current.EncryptID, while most other
 * values are copied as they are. Container items are dispatched by runtime type in
 * CreateWebContainerItem, and they share their common fields through CopyContainerItemProperties.
 */
using Fenrivo.WebForms.Common.DataModel;
using System.Linq;

namespace Fenrivo.WebForms.QI;

public static class Converters
{
    /// <summary>
    /// Returns the text after the first comma, so "12,345" gives "345". Without a comma IndexOf
    /// gives -1 and Substring(0) returns the whole string, and null or empty input comes back
    /// unchanged.
    /// </summary>
    public static string GetU(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return id;
        }
        int comma = id.IndexOf(',');
        return id.Substring(comma + 1);
    }

    /// <summary>
    /// Converts a whole form: it copies the plain header fields, converts the data module,
    /// functions and design, and routes both form IDs through EncryptID.
    /// </summary>
    public static Form CreateWebForm(this global::QI.DataModel.Form instance)
    {
        if (instance == null)
        {
            return null;
        }
        // DataModule is converted without a null test because CreateWebDataModule itself returns
        // null for a null module.
        Form result = new Form
        {
            PFPFID = Controller.Current.EncryptID(instance.PFPFID),
            PFID = Controller.Current.EncryptID(instance.PFID),
            ClientID = instance.ClientID,
            Caption = instance.Caption,
            TimeStamp = instance.TimeStamp,
            BUID = instance.BUID,
            UserID = instance.UserID,
            LoginID = instance.LoginID,
            Description = instance.Description,
            DataModule = instance.DataModule.CreateWebDataModule(),
            NoCache = instance.NoCache
        };
        // When the SetFormIdClass setting is on, readable copies of the raw IDs are kept with
        // commas turned into underscores, so "12,345" becomes "12_345"; the null-conditional keeps
        // a null ID null.
        if (Controller.Current.Config.SetFormIdClass)
        {
            result.ClearPFPFID = instance.PFPFID?.Replace(',', '_');
            result.ClearPFID = instance.PFID?.Replace(',', '_');
        }
        // Functions and Design keep the target's default value when the source has none.
        if (instance.Functions != null)
        {
            result.Functions = instance.Functions.Select(t => t.CreateWebFunction()).ToArray();
        }
        if (instance.Design != null)
        {
            result.Design = instance.Design.CreateWebDesign();
        }
        return result;
    }

    /// <summary>
    /// Converts each dataset through CreateWebDataset in source order and copies the edit-mode and
    /// invalid-data flags unchanged.
    /// </summary>
    public static DataModule CreateWebDataModule(this global::QI.DataModel.DataModule instance)
    {
        if (instance == null)
        {
            return null;
        }
        DataModule result = new DataModule();
        if (instance.Datasets != null)
        {
            result.Datasets = instance.Datasets.Select(ds => ds.CreateWebDataset()).ToArray();
        }
        result.InvalidData = instance.InvalidData;
        result.AllowEditMode = instance.AllowEditMode;
        result.EditMode = instance.EditMode;
        return result;
    }

    public static Dataset CreateWebDataset(this global::QI.DataModel.Dataset instance)
    {
        if (instance == null)
        {
            return null;
        }
        // Each ID-style property goes through EncryptID: the dataset's own IDs and those linking
        // it to master, inner and outer datasets. MasterFields, Filter and ActiveFilterID are
        // copied as they are.
        Dataset result = new Dataset
        {
            DSID = Controller.Current.EncryptID(instance.DSID),
            DSPFID = Controller.Current.EncryptID(instance.DSPFID),
            MasterDSPFID = Controller.Current.EncryptID(instance.MasterDSPFID),
            MasterIDParent = Controller.Current.EncryptID(instance.MasterIDParent),
            InnerDSDSID = Controller.Current.EncryptID(instance.InnerDSDSID),
            OuterDSDSID = Controller.Current.EncryptID(instance.OuterDSDSID),
            MasterFields = instance.MasterFields,
            RecordCount = instance.RecordCount,
            SilentSave = instance.SilentSave,
            Type = instance.Type,
            MergeMode = instance.MergeMode,
            Filter = instance.Filter,
            ActiveFilterID = instance.ActiveFilterID
        };
        if (instance.Header != null)
        {
            result.Header = instance.Header.CreateWebHeader();
        }
        // Records keep their source order, and a null record in the list becomes a null entry
        // rather than being dropped.
        if (instance.Records != null)
        {
            result.Records = instance.Records.Select(rec => rec.CreateWebRecord()).ToArray();
        }
        return result;
    }

    /// <summary>
    /// Copies the permission and save/insert mode flags and converts field definitions and filters
    /// one to one; CreateFilter copies filter IDs and PFIDs without EncryptID.
    /// </summary>
    public static Header CreateWebHeader(this global::QI.DataModel.Header instance)
    {
        if (instance == null)
        {
            return null;
        }
        Header result = new Header
        {
            ReadOnly = instance.ReadOnly,
            Read = instance.Read,
            Insert = instance.Insert,
            Update = instance.Update,
            Delete = instance.Delete,
            SaveMode = instance.SaveMode,
            InsertMode = instance.InsertMode
        };
        if (instance.FieldDefs != null)
        {
            result.FieldDefs = instance.FieldDefs.Select(fd => fd.CreateWebFieldDef()).ToArray();
        }
        if (instance.Filters != null)
        {
            result.Filters = instance.Filters.Select(f => f.CreateFilter()).ToArray();
        }
        return result;
    }

    /// <summary>
    /// Every property, SelectFunctionID included, is copied without EncryptID.
    /// </summary>
    public static FieldDef CreateWebFieldDef(this global::QI.DataModel.FieldDef instance)
    {
        if (instance == null)
        {
            return null;
        }
        return new FieldDef
        {
            Name = instance.Name,
            Type = instance.Type,
            Hidden = instance.Hidden,
            Required = instance.Required,
            ReadOnly = instance.ReadOnly,
            ProcessChange = instance.ProcessChange,
            SelectFunction = instance.SelectFunction,
            SelectFunctionID = instance.SelectFunctionID,
            Label = instance.Label,
            Values = instance.Values,
            DisplayValues = instance.DisplayValues,
            Mask = instance.Mask,
            Description = instance.Description
        };
    }

    public static Filter CreateFilter(this global::QI.DataModel.Filter instance)
    {
        if (instance == null)
        {
            return null;
        }
        return new Filter
        {
            Name = instance.Name,
            ID = instance.ID,
            Type = instance.Type,
            PFID = instance.PFID
        };
    }

    /// <summary>
    /// RecID and MasterIDParent go through EncryptID like the dataset IDs, while RecNo, the
    /// Update/Delete flags and Event are copied as they are.
    /// </summary>
    public static Record CreateWebRecord(this global::QI.DataModel.Record instance)
    {
        if (instance == null)
        {
            return null;
        }
        Record result = new Record
        {
            RecID = Controller.Current.EncryptID(instance.RecID),
            RecNo = instance.RecNo,
            Update = instance.Update,
            Delete = instance.Delete,
            MasterIDParent = Controller.Current.EncryptID(instance.MasterIDParent),
            Event = instance.Event
        };
        if (instance.FieldValues != null)
        {
            result.FieldValues = instance.FieldValues.Select(fv => fv.CreateWebFieldValue()).ToArray();
        }
        return result;
    }

    public static FieldValue CreateWebFieldValue(this global::QI.DataModel.FieldValue instance)
    {
        if (instance == null)
        {
            return null;
        }
        // Only the values of fields named exactly "ic" or "u" go through
        // Controller.Current.Encrypt. The comparison is ordinal and case-sensitive, so "IC", "U"
        // and every other field value are copied in clear.
        return new FieldValue
        {
            Name = instance.Name,
            ReadOnly = instance.ReadOnly,
            Visible = instance.Visible,
            Required = instance.Required,
            Value = ("ic".Equals(instance.Name) || "u".Equals(instance.Name)) ? Controller.Current.Encrypt(instance.Value) : instance.Value,
            Event = instance.Event,
            ViewType = instance.ViewType,
            ViewValues = instance.ViewValues,
            ViewDisplayValues = instance.ViewDisplayValues,
            ViewMask = instance.ViewMask
        };
    }

    /// <summary>
    /// All three IDs go through EncryptID, while GetU takes PFU and PFPFU from the raw IDs. For a
    /// PFID of "12,345", PFU therefore holds "345" unencrypted next to the encrypted PFID.
    /// </summary>
    public static WebForms.Common.DataModel.Function CreateWebFunction(this global::QI.DataModel.Function instance)
    {
        if (instance == null)
        {
            return null;
        }
        return new WebForms.Common.DataModel.Function
        {
            DSPFID = Controller.Current.EncryptID(instance.DSPFID),
            PFPFID = Controller.Current.EncryptID(instance.PFPFID),
            PFID = Controller.Current.EncryptID(instance.PFID),
            PFU = GetU(instance.PFID),
            PFPFU = GetU(instance.PFPFID),
            MasterFields = instance.MasterFields,
            FunctionType = instance.FunctionType,
            SpecFunctionType = instance.SpecFunctionType,
            SaveDS = instance.SaveDS,
            Icon = instance.Icon,
            EnableExpr = instance.EnableExpr,
            VisibleExpr = instance.VisibleExpr,
            BUID = instance.BUID
        };
    }

    /// <summary>
    /// A design carries only containers, and each one goes through CreateWebContainer, which orders
    /// and converts its items.
    /// </summary>
    public static WebForms.Common.DataModel.Design CreateWebDesign(this global::QI.DataModel.Design instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Design result = new WebForms.Common.DataModel.Design();
        if (instance.Containers != null)
        {
            result.Containers = instance.Containers.Select(c => c.CreateWebContainer()).ToArray();
        }
        return result;
    }

    /// <summary>
    /// Fills the fields every container item shares. It has no null check, so both arguments must
    /// be non-null; each Create method ensures this by testing instance first and passing a new
    /// target. ItemType is the runtime class name of the source, for example "Grid" for a QI Grid,
    /// not of dest.
    /// </summary>
    public static void CopyContainerItemProperties(this global::QI.DataModel.ContainerItem instance, WebForms.Common.DataModel.ContainerItem dest)
    {
        dest.ItemType = instance.GetType().Name;
        dest.DSPFID = Controller.Current.EncryptID(instance.DSPFID);
        dest.PFPFID = Controller.Current.EncryptID(instance.PFPFID);
        dest.Caption = instance.Caption;
        dest.FieldName = instance.FieldName;
        dest.Order = instance.Order;
        dest.Action = instance.Action;
        dest.Type = instance.Type;
    }

    /// <summary>
    /// The type-specific fields are set in the initializer and the shared ones afterwards by
    /// CopyContainerItemProperties. The two sets do not overlap, so this order does not change the
    /// result.
    /// </summary>
    public static WebForms.Common.DataModel.Button CreateWebButton(this global::QI.DataModel.Button instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Button button = new WebForms.Common.DataModel.Button
        {
            MasterFields = instance.MasterFields,
            FontStyle = instance.FontStyle,
            FontColor = instance.FontColor,
            EnableExpr = instance.EnableExpr,
        };
        instance.CopyContainerItemProperties(button);
        return button;
    }

    public static WebForms.Common.DataModel.Edit CreateWebEdit(this global::QI.DataModel.Edit instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Edit edit = new WebForms.Common.DataModel.Edit
        {
            FontStyle = instance.FontStyle,
            FontColor = instance.FontColor
        };
        instance.CopyContainerItemProperties(edit);
        return edit;
    }

    /// <summary>
    /// Grid columns keep their source order; unlike container items, they are not sorted by Order
    /// and carry no encrypted IDs.
    /// </summary>
    public static WebForms.Common.DataModel.Grid CreateWebGrid(this global::QI.DataModel.Grid instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Grid grid = new WebForms.Common.DataModel.Grid();
        instance.CopyContainerItemProperties(grid);
        if (instance.GridColumns != null)
        {
            grid.GridColumns = instance.GridColumns.Select(gc => gc.CreateWebGridColumn()).ToArray();
        }
        return grid;
    }

    public static GridColumn CreateWebGridColumn(this global::QI.DataModel.GridColumn instance)
    {
        if (instance == null)
        {
            return null;
        }
        return new GridColumn
        {
            Action = instance.Action,
            RelatePrevious = instance.RelatePrevious,
            FieldName = instance.FieldName,
            FontStyle = instance.FontStyle,
            FontColor = instance.FontColor,
            Type = instance.Type,
            Order = instance.Order
        };
    }

    /// <summary>
    /// Image, like Memo below, carries only the shared container-item fields.
    /// </summary>
    public static WebForms.Common.DataModel.Image CreateWebImage(this global::QI.DataModel.Image instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Image image = new WebForms.Common.DataModel.Image();
        instance.CopyContainerItemProperties(image);
        return image;
    }

    public static WebForms.Common.DataModel.Label CreateWebLabel(this global::QI.DataModel.Label instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Label label = new WebForms.Common.DataModel.Label
        {
            FontStyle = instance.FontStyle,
            FontColor = instance.FontColor
        };
        instance.CopyContainerItemProperties(label);
        return label;
    }

    public static WebForms.Common.DataModel.Memo CreateWebMemo(this global::QI.DataModel.Memo instance)
    {
        if (instance == null)
        {
            return null;
        }
        WebForms.Common.DataModel.Memo memo = new WebForms.Common.DataModel.Memo();
        instance.CopyContainerItemProperties(memo);
        return memo;
    }

    /// <summary>
    /// A null Caption falls back to the localized "DetailLabel" text, while an empty string is kept
    /// because ?? replaces only null.
    /// </summary>
    public static Container CreateWebContainer(this global::QI.DataModel.Container instance)
    {
        if (instance == null)
        {
            return null;
        }
        Container result = new Container
        {
            Caption = instance.Caption ?? Controller.Current.LocalizationManager.GetText("DetailLabel"),
            Icon = instance.Icon
        };
        if (instance.Items != null)
        {
            // Items are sorted by Order ascending before conversion. OrderBy is stable, so items
            // with equal Order keep their source order.
            result.Items = instance.Items.OrderBy(i => i.Order).Select(i => i.CreateWebContainerItem()).ToArray();
        }
        return result;
    }

    /// <summary>
    /// Dispatches on the runtime type of the item, and the first matching pattern wins. A type that
    /// derives from one tested earlier therefore takes the earlier branch.
    /// </summary>
    public static ContainerItem CreateWebContainerItem(this global::QI.DataModel.ContainerItem instance)
    {
        if (instance == null)
        {
            return null;
        }

        if (instance is global::QI.DataModel.Button button)
        {
            return button.CreateWebButton();
        }

        if (instance is global::QI.DataModel.Edit edit)
        {
            return edit.CreateWebEdit();
        }

        if (instance is global::QI.DataModel.Grid grid)
        {
            return grid.CreateWebGrid();
        }

        if (instance is global::QI.DataModel.Image image)
        {
            return image.CreateWebImage();
        }

        if (instance is global::QI.DataModel.Label label)
        {
            return label.CreateWebLabel();
        }

        if (instance is global::QI.DataModel.Memo memo)
        {
            return memo.CreateWebMemo();
        }
        // Any other item type throws. ToArray in CreateWebContainer then stops, and so does the
        // conversion of the whole form.
        throw new System.Exception("Unsupported ContainerItem type: " + instance.GetType().FullName);
    }
}
