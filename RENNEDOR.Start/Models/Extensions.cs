/*
 * Replaces only the last match of a substring: "a.b.b" with "b" replaced by "c" gives "a.b.c". If
 * nothing matches, the source comes back unchanged.
 */
using System;
using System.Collections.Generic;

namespace RENNEDOR.Start.Models
{
    public static class Extensions
    {
        public static string ReplaceLastOccurrence(this string source, string find, string replace)
        {
            int place = source.LastIndexOf(find);

            if (place == -1)
                return source;

            return source.Remove(place, find.Length).Insert(place, replace);
        }
    }
}
