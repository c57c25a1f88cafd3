/*
 * UI text entry: an ID with its text and icon.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class UIText
    {
        public string Icon { get; set; }
        public string Text { get; set; }
        public string ID { get; set; }
    }
}
