/*
 * Integer codes for the kinds of function.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public static class FunctionType
    {
        public const int OpenForm = 0;
        public const int ExecMacro = 1;
        public const int SpecialFunction = 2;
    }
}
