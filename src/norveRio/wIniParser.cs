/*
 * Parses an INI or INF file in managed code into case-insensitive sections, without the Windows
 * profile API. Lines are read, stripped of comments and trimmed, optionally joined across
 * backslash continuations, and then assigned to the latest valid section header. Each section
 * keeps its lines and maps every key to all values given for it. A read failure returns an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace norveRio
{
    /// <summary>
    /// @tag data_type, file, ini, ini_parser, string, text
    /// </summary>

    public class wIniParser
    {
        public class Section
        {
            public Dictionary<string, List<string>> keyValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public List<string> lines = new List<string>();

            public String getFirst(string key)
            {
                List<string> values;
                // Each value list is created with its first value already added, so values[0]
                // exists whenever the key is present.
                return keyValues.TryGetValue(key, out values) ? values[0] : null;
            }
        }

        public static Dictionary<string, Section> parse(string filePath, bool isInf)
        {
            var sections = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // get the lines
                var lines = File.ReadAllLines(filePath).Where(i => !i.StartsWith(";")).Select(i => wIni.removeTrailingComment(i).Trim()).ToList();

                // some .inf files are in the format of 'FileXXX=abc,\'
                if (isInf && lines.Any(i => i.EndsWith("\\")))
                {
                    var newLines = new List<string>();
                    var last = false;
                    foreach (var i in lines)
                    {
                        // A trailing backslash continues the entry onto the next line, so
                        // "File1=a,\" followed by "b" becomes "File1=a,b"; chains of such lines
                        // join into one.
                        var x = i.EndsWith("\\");
                        var s = x ? i.Substring(0, i.Length - 1).Trim() : i;
                        if (last) newLines[newLines.Count - 1] += s; else newLines.Add(s);
                        last = x;
                    }
                    lines = newLines;
                }

                // parse the lines into a hash
                Section section = null;
                foreach (var line in lines)
                {
                    if (line.Length == 0) continue;
                    if (line[0] == '[')
                    {
                        section = null;
                        // A header needs at least one character between brackets, so "[]" or "[a"
                        // clears section and drops the following lines until the next valid
                        // header. A repeated name reuses its Section, merging both.
                        var sectionName = (line.Length > 2 && line[line.Length - 1] == ']') ? line.Substring(1, line.Length - 2) : null;
                        if (sectionName != null && !sections.TryGetValue(sectionName, out section)) sections[sectionName] = section = new Section();
                        continue;
                    }
                    if (section == null) continue;
                    section.lines.Add(line);
                    var i = line.IndexOf('=');
                    if (i == -1) continue;
                    var key = line.Substring(0, i).TrimEnd();
                    var val = line.Substring(i + 1).TrimStart();
                    // Matching quotes are removed only when something lies between them: a value
                    // quoted as "a" becomes a, while an empty pair of quotes stays as written.
                    if (val.Length > 2) if ((val[0] == '"' && val[val.Length - 1] == '"') || (val[0] == '\'' && val[val.Length - 1] == '\'')) val = val.Substring(1, val.Length - 2);
                    List<string> values;
                    if (!section.keyValues.TryGetValue(key, out values)) section.keyValues[key] = values = new List<string>();
                    values.Add(val);
                }
            }
            catch { }
            return sections;
        }
    }
}
