/*
 * Plain data classes: a chart container item holding an integer chart type and an array of series
 * definitions.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Chart : ContainerItem
    {
        public int ChartType { get; set; }

        /// <summary>
        /// Stays null until assigned, since nothing here initializes it.
        /// </summary>
        public SeriesDef[] Series { get; set; }
    }

    public class SeriesDef
    {
        public string FieldNameX { get; set; }
        public string FieldNameY { get; set; }
        public string FontColor { get; set; }
        public string DSPFID { get; set; }
        public string Caption { get; set; }
    }
}
