/*
 * Button item that adds master-field text, font style and colour, and an enable expression.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Button : ContainerItem, IContainerItemFont
    {
        public string MasterFields { get; set; }
        public int FontStyle { get; set; } = 0;
        public string FontColor { get; set; }

        public string EnableExpr { get; set; }
    }
}
