/*
 * Image item; adds nothing to ContainerItem.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Image : ContainerItem
    {
    }
}
