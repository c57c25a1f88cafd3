/*
 * Font style and colour implemented by Button, Edit, Label and GridColumn; ContainerItemFontHelper
 * repeats both properties without implementing the interface.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public interface IContainerItemFont
    {
        int FontStyle { get; set; }
        string FontColor { get; set; }
        
    }
    public class ContainerItemFontHelper
    {
        public int FontStyle { get; set; }
        public string FontColor { get; set; }
        
    }
}
