/*
 * Holds one field's value inside a Record. Next to the value it keeps nullable per-record
 * overrides for read-only, visibility and required, an event code, and optional view type, values,
 * display values and mask. FieldValueHelper reads each nullable flag as true only when it is
 * exactly 1, so null counts as false.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class FieldValue
    {
        public FieldValue() { }
        public FieldValue(FieldDef fieldDef)
        {
            this.Name = fieldDef.Name;
            this.ReadOnly = fieldDef.ReadOnly;
            // FieldDef stores Hidden but FieldValue stores Visible, so the flag is inverted:
            // Hidden 0 gives Visible 1, and any other Hidden gives 0.
            this.Visible = fieldDef.Hidden == 0 ? 1 : 0;
            this.Required = fieldDef.Required;
        }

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

        public enum FieldValueEventEnum
        {
            Read = 0,
            Insert = 1,
            Update = 2,
            Delete = 3
        }
    }

    public static class FieldValueHelper
    {

        public static bool IsVisible(this FieldValue fieldValue)
        {
            if ((fieldValue.Visible == null) || (fieldValue.Visible.Value != 1))
                return false;

            return true;
        }

        public static bool IsReadOnly(this FieldValue fieldValue)
        {
            if (fieldValue.ReadOnly == null || fieldValue.ReadOnly.Value != 1)
                return false;

            return true;
        }

        public static bool IsRequired(this FieldValue fieldValue)
        {
            if (fieldValue.Required == null || fieldValue.Required.Value != 1)
                return false;

            return true;
        }
    }
}
