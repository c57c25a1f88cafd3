/*
 * Holds a single named string value used as a parameter.
 */
namespace Fenrivo.WebForms.Common.DTO
{
    public class DTOParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
