/*
 * Identifies a favourite by form ID and caption plus master ID and caption.
 */
namespace Fenrivo.WebForms.Common.DTO
{
    public class FavouriteItem
    {
        public string FormID;
        public string FormCaption;
        public string MasterID;
        public string MasterCaption;
    }
}
