/*
 * Label item that adds font style and colour to ContainerItem.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Label : ContainerItem, IContainerItemFont
    {
        public int FontStyle { get; set; } = 0;
        public string FontColor { get; set; }
    }
}
