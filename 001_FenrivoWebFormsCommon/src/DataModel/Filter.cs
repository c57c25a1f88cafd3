/*
 * Named filter with an ID, type code and form id.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Filter
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public int Type { get; set; }
        public string PFID { get; set; }

    }
}
