/*
 * Groups a form's datasets under an instance id, with invalid-data, allow-edit and edit-mode
 * flags.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class DataModule
    {
        public Dataset[] Datasets { get; set; }
        public string InstanceID { get; set; }

        public bool InvalidData { get; set; }
        public bool AllowEditMode { get; set; }
        public bool EditMode { get; set; }
    }
}
