/*
 * Holds log entries for a list view. A static list set by setList is filtered by keyword into a
 * new ObservableCollection on each call, and each entry exposes display strings and raises
 * PropertyChanged through changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ObvaZa
{
    public class Log : INotifyPropertyChanged
    {
        static IReadOnlyList<Log> logs = new List<Log>();

        public static ObservableCollection<Log> getListAsObservable(string keyword)
        {
            var keywords = keyword?.ToLowerInvariant().Split(new char[] { ' ' }).Where(i => i.Length > 0).ToArray();
            // Every keyword must match at least one field. Keywords are lowercased but dateStr and
            // ipStr are not, while the manager and message fields are compared lowercased with
            // their spaces removed. A null or blank keyword returns all logs.
            if (keywords?.Length > 0) return new ObservableCollection<Log>(logs.Where(i => keywords.All(j =>
                i.dateStr.Contains(j) || i.ipStr.Contains(j) || i.managerNameIdStrTrimmed.Contains(j) || i.messageTrimmed?.Contains(j) == true)));
            else return new ObservableCollection<Log>(logs);
        }

        public static void refreshByManager()
        {
            // Raises a change for managerNameIdStr on every entry so bound views re-read the
            // manager label.
            foreach (var i in logs) i.changed(nameof(managerNameIdStr));
        }

        public static void setList(List<Log> logs)
        {
            Log.logs = logs;
        }

        public string _id { get; set; }
        public long date { get; set; }
        public long ip { get; set; }
        public string _managerId { get; set; }
        public string managerName { get; set; }
        public string message { get; set; }

        public string dateStr
        {
            get
            {
                // date holds DateTime ticks in UTC. Only the local time of day is shown, for
                // example "14시 05분 09.042초".
                var t = new DateTime(date, DateTimeKind.Utc).ToLocalTime();
                return string.Format("{0:D2}시 {1:D2}분 {2:D2}.{3:D3}초", t.Hour, t.Minute, t.Second, t.Millisecond);
            }
        }

        public DateTime dateTimeUtc
        {
            get => new DateTime(date, DateTimeKind.Utc);
        }

        /// <summary>
        /// Only the low 32 bits of ip are used.
        /// </summary>
        public string ipStr => norveRio.wCommon.ipUIntToString((uint)ip);
        public string managerNameIdStr => managerName + " (" + _managerId + ")";
        public string managerNameIdStrTrimmed => managerNameIdStr?.Replace(" ", "").ToLowerInvariant();
        public string messageTrimmed => message?.Replace(" ", "").ToLowerInvariant();

        public event PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
