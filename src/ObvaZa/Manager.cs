/*
 * Holds manager accounts in one static map keyed by _id, which setMap replaces as a whole, and
 * offers lookup, keyword search and tree-ordered listing over that map. Stored fields are
 * persisted through LiteDB. The parent and children links are BsonIgnore and are filled through
 * the wParentChildren methods, where isParent ties a manager to the one whose _id equals its
 * _bossId. Display strings are computed on each read, some from Store counts, so refreshByStore
 * and changed raise PropertyChanged to make bound views read them again.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using norveRio;

namespace ObvaZa
{
    public class Manager : wParentChildren, IComparable, INotifyPropertyChanged
    {
        #region Data

        #region Main

        #region Descendant
        /// <summary>
        /// Not persisted. It is null until clearChildren assigns a new list, so clearChildren must
        /// run before addChild.
        /// </summary>
        [BsonIgnore]
        public List<wParentChildren> children;
        #endregion

        #region Ascendant
        [BsonIgnore]
        public wParentChildren parent;
        #endregion

        #endregion


        /// <summary>
        /// Every static lookup reads this map. setMap swaps the reference instead of editing
        /// entries, so readers see either the old map or the new one as a whole.
        /// </summary>
        static IReadOnlyDictionary<string, Manager> map = new Dictionary<string, Manager>();
        #endregion Data

        #region Data Invokers

        #region Main

        #region Descendant
        public static IEnumerable<Manager> getListAsIEnumerable() => map.Values;
        /// <summary>
        /// Lowercases keyword, splits it on spaces and drops empty pieces. With no pieces left, it
        /// returns the list produced by wParentChildrenStatic.calc. Otherwise a manager is kept
        /// only when every keyword appears in at least one searched field, and the kept managers
        /// are ordered by name, then _id. Example: "kim 010" keeps a manager whose nameTrimmed is
        /// "kimlee" and whose tel contains "010", but drops one that matches only "kim".
        /// </summary>
        public static ObservableCollection<Manager> getListAsObservable(string keyword)
        {
            var keywords = keyword?.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToArray();
            if (keywords?.Length > 0)
            {
                // wParentChildrenStatic.reset runs over every manager in the map, not just the
                // matches, before the filtered list is built.
                wParentChildrenStatic.reset(map.Values);
                return new ObservableCollection<Manager>(
                    (from i in map.Values
                     where keywords.All(j =>
                            i._id.ToLowerInvariant().Contains(j) ||
                            i.lastLoginDateStr.Contains(j) ||
                            i.nameTrimmed?.Contains(j) == true ||
                            i.registerDateStr.Contains(j) ||
                            i.tel?.Contains(j) == true
                     )
                     orderby i.name, i._id
                     select i)
                );
            }
            else return new ObservableCollection<Manager>(wParentChildrenStatic.calc(map.Values, true));
        }
        /// <summary>
        /// A null id and an unknown id both return null instead of throwing.
        /// </summary>
        public static Manager getOne(string _id) => _id != null && map.TryGetValue(_id, out var manager) ? manager : null;
        /// <summary>
        /// The four count strings are read from Store on every access and never cached. After store
        /// data changes, this raises PropertyChanged for them on every manager in the map.
        /// </summary>
        public static void refreshByStore()
        {
            foreach (var e in map.Values)
            {
                e.changed("storeCountStr");
                e.changed("serverCountStr");
                e.changed("clientCountStr");
                e.changed("clientLicenseCountStr");
            }
        }
        /// <summary>
        /// Managers that are only in the previous map can no longer be found by getOne or listed.
        /// </summary>
        public static void setMap(Dictionary<string, Manager> map) => Manager.map = map;
        #endregion

        #endregion

        #endregion Data Invokers

        public string _bossId { get; set; }
        public string bossName { get; set; }
        public long deletedDate { get; set; }
        public string _id { get; set; }
        public long lastLoginDate { get; set; }
        public string name { get; set; }
        public List<string> syravanIds { get; set; }
        public string pw { get; set; }
        public long registerDate { get; set; }
        public string tel { get; set; }
        public ManagerType type { get; set; }
        public Dictionary<string, int> unitCostMap { get; set; }

        #region Secondary
        public string bossNameTrimmed => bossName?.Replace(" ", "").ToLowerInvariant();
        /// <summary>
        /// Walks up the boss chain from this manager's _bossId, adding each ancestor's nameTrimmed
        /// followed by a space. It stops at a null id or at an id that is not in the map. Example:
        /// if the boss is "Park Min" and that boss's boss is "Lee", the result is "parkmin lee ",
        /// and this manager's own name is left out.
        /// </summary>
        public string bossNamesTrimmed
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                var _bossId = this._bossId;
                while (_bossId != null)
                {
                    var manager = getOne(_bossId);
                    if (manager == null) break;
                    sb.Append(manager.nameTrimmed);
                    sb.Append(' ');
                    _bossId = manager._bossId;
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Read from Store each time; refreshByStore is what tells bound views to read the count
        /// strings again.
        /// </summary>
        public int clientCount => Store.getClientCountByManagerId(_id);
        public int clientLicenseCount => Store.getClientLicenseCountByManagerId(_id);
        public string clientCountStr => clientCount.ToString();
        public string clientLicenseCountStr => clientLicenseCount.ToString();
        /// <summary>
        /// deletedDate, registerDate and lastLoginDate hold UTC ticks. A value of 0 means unset and
        /// shows as "-"; any other value is shown in local time.
        /// </summary>
        public string deletedDateStr => deletedDate != 0 ? new DateTime(deletedDate, DateTimeKind.Utc).ToLocalTime().dateTimeToDateString() : "-";
        public bool isDeleted => deletedDate != 0;
        public string lastLoginDateStr => lastLoginDate != 0 ? new DateTime(lastLoginDate, DateTimeKind.Utc).ToLocalTime().dateTimeToString(false) : "-";
        public string nameIdStr => $"{name} ({_id})";
        /// <summary>
        /// Removes spaces and lowercases, so "Kim Lee" becomes "kimlee" and searches ignore spacing
        /// and case.
        /// </summary>
        public string nameTrimmed => name?.Replace(" ", "").ToLowerInvariant();
        public string syravanIdsStr => syravanIds.arrayConcatenate(", ");
        public string registerDateStr => registerDate != 0 ? new DateTime(registerDate, DateTimeKind.Utc).ToLocalTime().dateTimeToDateString() : "-";
        public int serverCount => Store.getServerCountByManagerId(_id);
        public string serverCountStr => serverCount.ToString();
        public int storeCount => Store.getCountByManagerId(_id);
        public string storeCountStr => storeCount.ToString();

        /// <summary>
        /// Maps the two known ManagerType values to fixed labels and any other value to "?".
        /// </summary>
        public string typeStr
        {
            get
            {
                switch (type)
                {
                    case ManagerType.Provider: return "업체";
                    case ManagerType.Monitor: return "사장";
                    default: return "?";
                }
            }
        }
        public override string ToString() => $"{name} ({_id})";
        #endregion

        #region Supporters
        /// <summary>
        /// Orders by name, then by _id, both with string.CompareTo. obj must be a Manager or the
        /// cast throws, and the same instance returns 0 without comparing fields.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = (Manager)obj;
            if (this == other) return 0;
            
            var compared = name.CompareTo(other.name);
            if (compared != 0) return compared;

            return _id.CompareTo(other._id);
        }
        #endregion

        #region Interface Implementations
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name and does nothing when no handler is attached.
        /// </summary>
        public void changed(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion

        #region wParentChildren
        public void addChild(wParentChildren child) => children.Add(child);
        public void clearChildren() => children = new List<wParentChildren>();
        public List<wParentChildren> getChildren() => children;
        public wParentChildren getParent() => parent;
        /// <summary>
        /// Casts the argument to Manager, so only Managers can be tested. Returns true when this
        /// manager's _bossId equals that manager's _id.
        /// </summary>
        public bool isParent(wParentChildren parent) => _bossId == ((Manager)parent)._id;
        public void setParent(wParentChildren parent) => this.parent = parent;
        #endregion
        #endregion Interface Implementations
    }
}
