/*
 * Captioned, optionally iconed group of container items shown together.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Container
    {
        public string Caption { get; set; }
        public string Icon { get; set; }
        public ContainerItem[] Items { get; set; }
    }
}
