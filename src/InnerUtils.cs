/*
 * Provides two static helpers: a null-aware, case-insensitive string comparison, and a
 * brace-wrapped text rendering of a list's elements.
 */
using System;
using System.Collections.Generic;

namespace utilities
{
    class InnerUtils
    {
        public InnerUtils() { }
        public static bool isStringEqualIgoreCase(string str1, string str2)
        {
            return str1 == null ? str2 == null : str1.Equals(str2, StringComparison.OrdinalIgnoreCase);
        }

        public static string List2Str<T>(List<T> list)
        {
            string res;
            if (list == null)
            {
                res = null;
            }
            else
            {
                res = "{";
                if (0 < list.Count)
                {
                    // Each element gets a trailing comma and space, and a null becomes empty, so a
                    // list of 1 and 2 yields "{1, 2, }".
                    list.ForEach(l => res += (l?.ToString() + ", "));
                }
                res += "}";
            }
            return res;
        }
    }
}
