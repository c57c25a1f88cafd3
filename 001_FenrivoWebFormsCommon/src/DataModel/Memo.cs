/*
 * Memo item; adds nothing to ContainerItem.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public class Memo : ContainerItem
    {
    } 
}
