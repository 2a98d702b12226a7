/*
 * Extension that lowercases only the first character, invariantly, so "FooBar" becomes "fooBar"; a
 * one-character string is lowercased whole.
 */
using System;

namespace GUI
{
    public static class StringExtension
    {
        public static string ToCamelCase(this string str)
        {
            if(!string.IsNullOrEmpty(str) && str.Length > 1)
            {
                return char.ToLowerInvariant(str[0]) + str.Substring(1);
            }
            return str.ToLowerInvariant();
        }
    }
}
