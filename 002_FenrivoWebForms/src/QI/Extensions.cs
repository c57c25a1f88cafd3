/*
 * Small extension helpers for the QI layer: a success check on session results, string tests and
 * transforms, a request reader that maps empty to null, a dictionary lookup that tolerates missing
 * keys, and lowercase hex encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;

namespace Fenrivo.WebForms.QI;

public static class Extensions
{
    public static bool IsOK(this global::QI.QISession.Result result)
    {
        return result.Status == global::QI.QISession.ResultStatusEnum.Success;
    }

    /// <summary>
    /// Array.IndexOf compares with Equals, so strings match by value.
    /// </summary>
    public static bool Contains<T>(this Array array, string item)
    {
        return Array.IndexOf(array, item) > -1;
    }

    /// <summary>
    /// The string must be non-empty because s[0] is read, and only the first character changes, so
    /// "PFID" becomes "pFID".
    /// </summary>
    public static string ToCamelCase(this string s)
    {
        return char.ToLowerInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>
    /// Request[key] searches the query string, form, cookies and server variables; an empty value
    /// becomes null, so callers need only a null test.
    /// </summary>
    public static string GetRequestValue(this HttpContext context, string key)
    {
        var result = context.Request[key];
        if (result == "")
            result = null;
        return result;
    }

    /// <summary>
    /// Char.IsDigit accepts any Unicode decimal digit, while a sign, point or space gives false.
    /// </summary>
    public static bool IsWholeNumber(this string s)
    {
        if (String.IsNullOrEmpty(s))
            return false;
        foreach (char c in s)
        {
            if (!Char.IsDigit(c))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts digits and commas only, the shape of a comma-joined ID such as "12,345".
    /// </summary>
    public static bool IsID(this string s)
    {
        if (String.IsNullOrEmpty(s))
            return false;
        foreach (char c in s)
        {
            if (c != ',' && !Char.IsDigit(c))
                return false;
        }
        return true;
    }
    /// <summary>
    /// Replaces every occurrence without regard to case, finding matches in upper-cased copies but
    /// copying text from the original. The buffer allows for original.Length / pattern.Length
    /// matches, each growing by the length difference. For "aXa", "x", "yy" that is 3 * 1 = 3
    /// extra, 6 in all, and the result "ayya" uses 4.
    /// </summary>
    public static string ReplaceEx(this string original, string pattern, string replacement)
    {
        int count = 0, position0, position1;
        int inc = (original.Length / pattern.Length) *
                  (replacement.Length - pattern.Length);
        char[] chars = new char[original.Length + Math.Max(0, inc)];
        string upperString = original.ToUpper();
        string upperPattern = pattern.ToUpper();
        for (position1 = count = 0; (position0 = upperString.IndexOf(upperPattern,
                                        position1)) != -1; position1 = position0 + pattern.Length)
        {
            for (int i = position1; i < position0; ++i)
                chars[count++] = original[i];
            for (int i = 0; i < replacement.Length; ++i)
                chars[count++] = replacement[i];
        }
        // position1 is still 0 only when nothing matched, so the original instance is returned.
        if (position1 == 0) return original;
        for (int i = position1; i < original.Length; ++i)
            chars[count++] = original[i];
        return new string(chars, 0, count);
    }

    /// <summary>
    /// A missing key yields default(TValue), such as null or 0, instead of an exception.
    /// </summary>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
    {
        if (dict.TryGetValue(key, out TValue result))
            return result;

        return default(TValue);
    }

    /// <summary>
    /// Each byte gives two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
    /// </summary>
    public static string ToHexString(this byte[] bytes)
    {
        StringBuilder builder = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
            builder.Append(b.ToString("x2"));

        return builder.ToString();
    }
}
