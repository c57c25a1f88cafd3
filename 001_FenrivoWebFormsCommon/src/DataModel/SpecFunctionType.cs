/*
 * Codes for special functions: save, cancel, and save then insert.
 */
namespace Fenrivo.WebForms.Common.DataModel
{
    public static class SpecFunctionType
    {
        public const int Save = 0;
        public const int Cancel = 1;
        public const int SaveAndInsert = 2;
    }
}
