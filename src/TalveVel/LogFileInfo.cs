/*
 * Pairs a log file name with its size. Instances sort by file name through string.CompareTo and
 * display as the name followed by the formatted size in parentheses.
 */
using System;
using norveRio;

namespace TalveVel
{
    public class LogFileInfo : IComparable
    {
        public string fileName { get; set; }
        public long fileSize { get; set; }

        public int CompareTo(object obj)
        {
            LogFileInfo logFileInfo = obj as LogFileInfo;
            if (ReferenceEquals(this, logFileInfo)) return 0;
            return (fileName.CompareTo(logFileInfo.fileName));
        }
        public override string ToString()
        {
            return fileName + " (" + wCommon.byteSizeToString(fileSize) + ")";
        }
    }
}
