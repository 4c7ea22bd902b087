/*
 * Reads and writes INI files through the Windows private-profile functions of kernel32, with one
 * static call per operation and the file path passed each time. Each reader sizes a char buffer to
 * the file's length, lets the API fill it with null-separated strings, and splits them into an
 * array. A missing, empty or oversized file, or any exception, gives an empty result or the
 * default value. Values pass through removeTrailingComment, and the dictionaries compare keys
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace norveRio
{
    /// <summary>
    /// @tag data_type, file, ini, ini_parser, string
    /// </summary>

    public class wIni
    {
        /// <summary>
        /// Files longer than this many bytes are not read at all, which also keeps the (int) casts
        /// of the length in range.
        /// </summary>
        const int maxSize = 32 << 20; // 32 MB

        [DllImport("kernel32", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern int GetPrivateProfileSectionW(string section, char[] retVal, int nSize, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern int GetPrivateProfileStringW(string section, string key, string def, char[] retVal, int size, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern bool WritePrivateProfileStringW(string section, string key, string val, string filePath);

        public static string[] readKeys(string section, string iniPath)
        {
            try
            {
                var fileSize = new FileInfo(iniPath).Length;
                if (fileSize > 0 && fileSize <= maxSize)
                {
                    var retVal = new char[fileSize];
                    // A null key makes the API return every key name in the section, each ending
                    // in a null, and the return value counts the characters copied.
                    var bufSize = GetPrivateProfileStringW(section, null, null, retVal, (int)fileSize, iniPath);
                    return split(retVal, bufSize);
                }
            }
            catch { }
            return new string[0];
        }

        public static Dictionary<string, string> readKeyValues(string section, string defaultValue, string iniPath)
        {
            var hash = new Dictionary<string, string>(stringComparer);
            // Every key costs a separate readValue call, and keys that differ only in case share
            // one entry.
            foreach (var key in readKeys(section, iniPath)) hash[key] = readValue(section, key, defaultValue, iniPath);
            return hash;
        }

        public static Dictionary<string, List<string>> readKeysValues(string section, string iniPath)
        {
            var hash = new Dictionary<string, List<string>>(stringComparer);
            try
            {
                var fileSize = new FileInfo(iniPath).Length;
                if (fileSize > 0 && fileSize <= maxSize)
                {
                    char[] buffer = new char[fileSize];
                    var bufferLength = GetPrivateProfileSectionW(section, buffer, (int)fileSize, iniPath);
                    foreach (var s in split(buffer, bufferLength))
                    {
                        var i = s.IndexOf('=');
                        // Section lines come back as "key=value" strings; lines without '=' are
                        // skipped here but kept by readSectionLines.
                        if (i == -1) continue;
                        var key = s.Substring(0, i).Trim();
                        var value = removeTrailingComment(s.Substring(i + 1)).Trim();
                        List<string> values;
                        // Repeated keys collect their values in file order, so "a=1" followed by
                        // "A=2 ;x" gives a -> ["1", "2"].
                        if (!hash.TryGetValue(key, out values)) hash[key] = values = new List<string>();
                        values.Add(value); // * there could be duplicates
                    }
                }
            }
            catch { }
            return hash;
        }

        public static string[] readSectionLines(string section, string iniPath)
        {
            var lines = new List<string>();
            try
            {
                var fileSize = new FileInfo(iniPath).Length;
                if (fileSize > 0 && fileSize <= maxSize)
                {
                    char[] buffer = new char[fileSize];
                    var bufferLength = GetPrivateProfileSectionW(section, buffer, (int)fileSize, iniPath);
                    foreach (var s in split(buffer, bufferLength)) lines.Add(removeTrailingComment(s).Trim());
                }
            }
            catch { }
            return lines.ToArray();
        }

        public static string[] readSections(string iniPath)
        {
            try
            {
                var fileSize = new FileInfo(iniPath).Length;
                if (fileSize > 0 && fileSize <= maxSize)
                {
                    var bufSize = (int)fileSize;
                    var retVal = new char[fileSize];
                    // With both section and key null, the API lists all section names instead of
                    // keys.
                    bufSize = GetPrivateProfileStringW(null, null, null, retVal, bufSize, iniPath);
                    return split(retVal, bufSize);
                }
            }
            catch { }
            return new string[0];
        }

        public static string readValue(string section, string key, string defaultValue, string iniPath)
        {
            try
            {
                var fileSize = new FileInfo(iniPath).Length;
                if (fileSize > 0 && fileSize <= maxSize)
                {
                    var retVal = new char[fileSize];
                    var bufSize = GetPrivateProfileStringW(section, key, defaultValue, retVal, (int)fileSize, iniPath);
                    // When the key is absent, the API copies defaultValue into the buffer, and it
                    // gets the same clean-up; for example, "x ; note" yields "x".
                    return removeTrailingComment(new string(retVal, 0, bufSize).Trim('\0')).Trim();
                }
            }
            catch { }
            // Reached for a missing file (FileInfo.Length throws), an empty file or an oversized
            // one; a null default becomes "", so the result is never null.
            return defaultValue ?? "";
        }

        public static void removeSection(string section, string iniPath)
        {
            // A null value makes the API delete the key, so the section's keys are removed one by
            // one; nothing happens if readKeys finds none.
            foreach (var key in readKeys(section, iniPath)) writeValue(section, key, null, iniPath);
        }

        /// <summary>
        /// - "A=B; comment" -> "A=B"
        /// </summary>
        public static string removeTrailingComment(string str)
        {
            // q holds the open quote character, or '\0' outside quotes, so a ';' between matching
            // quotes is kept. For example, a="x;y" ;c returns a="x;y" with its trailing space, and
            // after an unclosed quote nothing is cut.
            var q = '\0';
            for (int i = 0, imax = str.Length; i < imax; i++)
            {
                if (q != '\0') { if (str[i] == q) q = '\0'; }
                else switch (str[i]) { case '\'': case '"': q = str[i]; break; case ';': return str.Substring(0, i); }
            }
            return str;
        }

        static string[] split(char[] buffer, int bufferLength)
        {
            var list = new List<string>();
            // i is the start of the current non-null run (-1 between runs) and n is its length.
            // Repeated nulls add no empty strings, and a run still open at bufferLength is added
            // too, so "ab\0c\0\0" gives ["ab", "c"].
            var i = -1;
            var n = 1;
            for (var i_ = 0; i_ < bufferLength; i_++)
            {

                if (buffer[i_] == '\0')
                {
                    if (i != -1)
                    {
                        list.Add(new string(buffer, i, n));
                        i = -1;
                        n = 1;
                    }
                }
                else if (i == -1) i = i_;
                else n++;
            }
            if (i != -1) list.Add(new string(buffer, i, n));
            return list.ToArray();
        }

        public static bool writeValue(string section, string key, string value, string iniPath)
        {
            return WritePrivateProfileStringW(section, key, value, iniPath);
        }

        class StringComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y) { return x.Equals(y, StringComparison.InvariantCultureIgnoreCase); }
            /// <summary>
            /// Hashing the lower-invariant form lets keys that differ only in case land in the same
            /// bucket.
            /// </summary>
            public int GetHashCode(string obj) { return obj.ToLowerInvariant().GetHashCode(); }
        }
        static StringComparer stringComparer = new StringComparer();

    }
}
