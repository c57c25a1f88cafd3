/*
 * Describes one grid column: order, action, related-previous flag, bound field, control type and
 * font.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class GridColumn : IContainerItemFont
    {
        /// <summary>
        /// An unset column keeps int.MaxValue, the largest possible order value.
        /// </summary>
        public int Order { get; set; } = int.MaxValue;
        public string Action { get; set; }
        public int RelatePrevious { get; set; }

        public string FieldName { get; set; }
        public ContainerItem.ControlTypeEnum Type { get; set; }
        public int FontStyle { get; set; } = 0;
        public string FontColor { get; set; }
    }
}
