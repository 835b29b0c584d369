using System;
using System.Collections.Generic;
using System.IO;

namespace Obsarix.Lib.IO
{
    /// <summary>
    /// Reads INI files: [section] lines, then key=value lines; blank lines and lines starting with
    /// ';' or '#' are skipped. Names are matched without regard to case.
    /// </summary>
    public static class IniFiles
    {
        public static Dictionary<string, Dictionary<string, string>> ReadIni(Stream stream)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            using (var reader = new StreamReader(stream, leaveOpen: true))
            {
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    line = line.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    {
                        continue;
                    }
                    if (line[0] == '[' && line.EndsWith("]"))
                    {
                        var name = line.Substring(1, line.Length - 2).Trim();
                        if (!sections.TryGetValue(name, out section))
                        {
                            section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            sections[name] = section;
                        }
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (section != null && equals > 0)
                    {
                        section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            return sections;
        }
    }
}
