/*
 * Extension helpers: a generic array IndexOf and a float-text normaliser.
 */
using System;

namespace WebForms.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Returns -1 when the value is absent.
        /// </summary>
        public static int IndexOf<T>(this T[] array, T value)
        {
            return Array.IndexOf(array, value);
        }

        /// <summary>
        /// When both separators appear, commas are removed; otherwise commas become dots. Spaces
        /// are stripped last, so "1 234,5" becomes "1234.5".
        /// </summary>
        public static string NormalizeFloat(this string value)
        {
            //normalizacija float stringa na invariant. Pretvara 1,000.00 u 1000.00 i 1,23 u 1.23
            if (value.IndexOf(',') > -1 && value.IndexOf('.') > -1)
            {
                value = value.Replace(",", "");
            }
            else
            {
                value = value.Replace(",", ".");
            }

            value = value.Replace(" ", "");

            return value;
        }
    }
}
