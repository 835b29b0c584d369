using System;

namespace le
{
    /// <summary>
    /// Stand-in for the library's hidden string table: its strings are obfuscated and not part of
    /// this source, so each member only lets its caller compile and says that the string is hidden.
    /// </summary>
    public static class sl
    {
        private static string Hidden(string name)
        {
            throw new NotSupportedException("The string le.sl." + name + "() is hidden and not part of this build.");
        }

        /// <summary>The suffix of the Anonymizer's backup file name.</summary>
        public static string CL() { return Hidden(nameof(CL)); }

        /// <summary>The prefix of OirPixelType's unsupported byte width message.</summary>
        public static string aZ() { return Hidden(nameof(aZ)); }
    }
}
