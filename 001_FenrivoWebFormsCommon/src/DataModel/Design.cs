/*
 * Form layout as an array of containers.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Design
    {
        public Container[] Containers { get; set; }
    }
}
