/*
 * Item that shows a grid built from its GridColumns.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Grid : ContainerItem
    {
        public GridColumn[] GridColumns { get; set; }
    }
}
