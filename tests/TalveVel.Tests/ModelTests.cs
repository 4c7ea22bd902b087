/*
 * Tests for the store, manager and log models: each test loads data into the static maps through
 * setMap or setList and then checks the links, searches, counts and live state built from it. Some
 * tests deserialize managers and logs from inline JSON; others build stores by hand. Store.setMap
 * must run before a server or client has a live object, and a reload must keep the live objects of
 * a store id that is already loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using norveRio;
using ObvaZa;
using Xunit;

namespace TalveVel.Tests
{
    /// <summary>
    /// Store, Manager and Log keep static maps, so their tests run in one collection, one at a time.
    /// </summary>
    [Collection("Store map")]
    public class ModelTests
    {
        /// <summary>
        /// Deserializes UTF-8 JSON into a list and fails the test at once if parsing fails, so
        /// later asserts never run on a null list.
        /// </summary>
        private static List<T> json<T>(string text) where T : class
        {
            Assert.True(wJson.deserializeJsonFromBytes(out List<T> list, Encoding.UTF8.GetBytes(text)));
            return list;
        }

        /// <summary>
        /// Loads a boss with two sub managers under it; only the first sub has a tel value, which
        /// the manager search test uses as a search term.
        /// </summary>
        private static void setManagers()
        {
            var managers = json<Manager>("[{\"_id\":\"boss\",\"name\":\"Kim Boss\",\"type\":0,\"syravanIds\":[\"a\",\"b\"]}," +
                "{\"_id\":\"sub\",\"_bossId\":\"boss\",\"name\":\"Lee Sub\",\"type\":1,\"tel\":\"010\"}," +
                "{\"_id\":\"sub2\",\"_bossId\":\"boss\",\"name\":\"Ahn Sub\",\"type\":2}]");
            Manager.setMap(managers.ToDictionary(i => i._id));
        }

        /// <summary>
        /// Every store built here has 3 clients and 5 licences, so the per-manager counts below are
        /// sums of these fixed figures.
        /// </summary>
        private static Store store(string id, string name, string managerId, params Server[] servers) => new Store
        {
            _id = id, name = name, _managerId = managerId, clientCount = 3, clientLicenseCount = 5, servers = servers.ToList(),
        };

        [Fact]
        public void SetMapWiresBackReferencesDiskTreeAndKeepsLive()
        {
            var server = new Server { _id = "AA0000000000000000000001", name = "Disk 1" };
            var child = new Disk { key = 2, parentKey = 1, type = Disk.Type.File };
            var s = store("S1", "Shop", "sub", server);
            // The child disk comes before its parent, so the parent link must be resolved by key
            // after the whole list is read, not in list order.
            s.disks = new List<Disk> { child, new Disk { key = 1, type = Disk.Type.File } };
            var client = new Client { number = 7, _primaryServerId = server._id, diskSettings = new List<DiskSetting> { new DiskSetting { diskKey = 2 } } };
            s.clients = new List<Client> { client };
            Store.setMap(new List<Store> { s });

            Assert.Same(s, Store.getById("S1"));
            Assert.Null(Store.getById(null));
            Assert.Same(s, server.store);
            Assert.Same(s, client.store);
            // The primary server id is also exposed as a string, here the same 24-character id.
            Assert.Equal(server._id, client._primaryServerIdStr);
            Assert.Same(child, client.diskSettings[0].disk);
            Assert.Same(s.getDisk(1), child.parent);
            Assert.Same(child, Assert.Single(s.getDisk(1).children));
            Assert.Same(Client.Live.get("S1", 7), client.live);
            // The key set for disk 2 holds client 7 because that client has a disk setting for
            // disk key 2.
            Assert.Equal(new HashSet<int> { 7 }, s.getDiskClientKeySet(2));

            // The live object is taken before the reload; the same store id must give back this
            // same object rather than a new one.
            var live = s.live;
            var reloaded = store("S1", "Shop", "sub");
            Store.setMap(new List<Store> { reloaded });
            Assert.Same(live, reloaded.live);
            // A store reloaded with no disks gets an empty list, so getDisk and other lookups
            // never meet null.
            Assert.NotNull(reloaded.disks);
        }

        [Fact]
        public void ReloadedStoreFindsDisksByKeyAndGivesClientsDiskSettings()
        {
            var edited = new Disk { key = 5, type = Disk.Type.Logical };
            var s = store("S5", "Shop", "sub");
            s.disks = new List<Disk> { edited };
            Store.setMap(new List<Store> { s });

            var reloaded = store("S5", "Shop", "sub");
            reloaded.disks = new List<Disk> { new Disk { key = 5, type = Disk.Type.Logical } };
            reloaded.clients = new List<Client> { new Client { number = 1 } };
            Store.setMap(new List<Store> { reloaded });

            // Disks are looked up by key on the new store, so a key held from an earlier load
            // still finds a disk.
            Assert.NotNull(reloaded.getDisk(edited.key));
            // A client loaded with no disk settings gets an empty list rather than null.
            Assert.Empty(reloaded.clients[0].diskSettings);
        }

        [Fact]
        public void ClientCopyKeepsEverySettingAndNullLists()
        {
            var client = new Client { number = 3, isHostNameDisabled = true, dontChangeBootOrder = true, hardwareConfig = "hw", gpuVerticalSync = 2, debugUsbTargetName = "usb" };
            // With no lists set on the source, the copy keeps them null instead of making empty
            // lists.
            var copy = client.copy();
            Assert.Null(copy.dnsIp);
            Assert.Null(copy.diskSettings);
            Assert.True(copy.isHostNameDisabled);
            Assert.True(copy.dontChangeBootOrder);
            Assert.Equal("hw", copy.hardwareConfig);
            Assert.Equal(2, copy.gpuVerticalSync);
            Assert.Equal("usb", copy.debugUsbTargetName);

            client.dnsIp = new List<long> { 1 };
            client.diskSettings = new List<DiskSetting> { new DiskSetting { diskKey = 4 } };
            copy = client.copy();
            // The copy gets its own dnsIp list, so changing one client's list leaves the other
            // untouched.
            Assert.NotSame(client.dnsIp, copy.dnsIp);
            Assert.Equal(4, Assert.Single(copy.diskSettings).diskKey);
        }

        [Fact]
        public void UnsavedServerAndUnloadedClientsGiveNoStatusOrSet()
        {
            // This server was never passed through setMap, so it has no live data and no loaded
            // clients behind its store.
            var server = new Server { store = new Store() };
            Assert.Null(server.cpuStr);
            Assert.False(server.isOnline);
            Assert.Null(server.getDiskClientKeySet(1));
            Assert.Null(server.getDiskOnlineClientKeySet(1));
        }

        [Fact]
        public void RuntimeMembersCarryTheDatabaseIgnoreAttribute()
        {
            // These members hold runtime links and must stay out of the LiteDB document, or saving
            // a store would also write its back references.
            Assert.True(Attribute.IsDefined(typeof(DiskSetting).GetProperty("store"), typeof(LiteDB.BsonIgnoreAttribute)));
            Assert.True(Attribute.IsDefined(typeof(Disk).GetField("store"), typeof(LiteDB.BsonIgnoreAttribute)));
            Assert.True(Attribute.IsDefined(typeof(Client).GetProperty("dnsIp"), typeof(LiteDB.BsonIgnoreIfDefaultAttribute)));
        }

        [Fact]
        public void SearchNeedsEveryTermAndCountsGoByManager()
        {
            setManagers();
            Store.setMap(new List<Store>
            {
                store("S1", "Gangnam Shop", "sub", new Server { _id = "01", name = "Disk A" }, new Server { _id = "02", name = "Disk B" }),
                store("S2", "Busan Shop", "sub2", new Server { _id = "03", name = "Disk A" }),
                new Store { _id = "S3", name = "Old Shop", _managerId = "sub", deletedDate = 1, servers = new List<Server>() },
            });

            // Terms are case-insensitive and all must match: one term matches the store name and
            // the other its manager's name.
            Assert.Equal(new[] { "Gangnam Shop" }, Store.getListAsObservable("gangnam LEE").Select(i => i.name));
            // A boss name with its space removed matches all three stores, since each one's
            // manager is under that boss; the deleted store is still found.
            Assert.Equal(3, Store.getListAsObservable("kimboss").Count);
            // Only the store with no deletedDate set is left out of the group ids.
            Assert.Equal(new[] { "S1", "S2" }, Store.getGroupIds());
            // Server search joins the server name without spaces and the store name, so only the
            // Busan server named Disk A matches.
            Assert.Equal(new[] { "03" }, Store.getServerListAsObservable("diska busan").Select(i => i._id));

            // The deleted store still counts for its manager: S1 and S3 give 2 stores, while its 0
            // clients and no servers add nothing to the other counts.
            Assert.Equal(2, Store.getCountByManagerId("sub"));
            Assert.Equal(2, Store.getServerCountByManagerId("sub"));
            Assert.Equal(3, Store.getClientCountByManagerId("sub"));
            Assert.Equal(5, Store.getClientLicenseCountByManagerId("sub2"));
            Assert.Equal("2", Manager.getOne("sub").storeCountStr);
        }

        [Fact]
        public void ManagersFormATreeUnlessSearched()
        {
            setManagers();
            // With no search text the list is a tree walk: the boss, then its two children, with
            // the second-loaded sub before the first.
            Assert.Equal(new[] { "boss", "sub2", "sub" }, Manager.getListAsObservable(null).Select(i => i._id));
            Assert.Equal(2, Manager.getOne("boss").children.Count);
            Assert.Equal("a, b", Manager.getOne("boss").syravanIdsStr);

            // A search returns a flat list that matches on the tel field, and the boss's children
            // are then left empty.
            Assert.Equal(new[] { "sub" }, Manager.getListAsObservable("sub 010").Select(i => i._id));
            Assert.Null(Manager.getOne("boss").children.FirstOrDefault());
            // Boss names are lowercased with spaces removed, and each is followed by a space.
            Assert.Equal("kimboss ", Manager.getOne("sub").bossNamesTrimmed);
        }

        [Fact]
        public void LogsFilterOnEveryTerm()
        {
            Log.setList(json<Log>("[{\"_id\":\"1\",\"date\":0,\"ip\":3232235530,\"_managerId\":\"boss\",\"managerName\":\"Kim\",\"message\":\"Store Register\"}," +
                "{\"_id\":\"2\",\"date\":0,\"ip\":167772161,\"_managerId\":\"sub\",\"managerName\":\"Lee\",\"message\":\"Store Delete\"}]"));
            // The stored ip number matches its dotted form, and the message matches with its space
            // removed.
            Assert.Equal(new[] { "1" }, Log.getListAsObservable("storeregister 192.168.0.10").Select(i => i._id));
            Assert.Equal(2, Log.getListAsObservable("store").Count);
            // Each term matches a different log, and no single log matches both, so nothing is
            // returned.
            Assert.Empty(Log.getListAsObservable("kim delete"));
        }

        [Fact]
        public void StoreLiveKeysWindowsPerStoreAndSocket()
        {
            var a = new Server { _id = "AA0000000000000000000001" };
            var b = new Server { _id = "AA0000000000000000000002" };
            // Window keys come from socketId, which depends only on the server id: two servers
            // with the same id share a key, different ids do not.
            Assert.Equal($"DumpWindow_{a.socketId}", $"DumpWindow_{new Server { _id = a._id }.socketId}");
            Assert.NotEqual($"DumpWindow_{a.socketId}", $"DumpWindow_{b.socketId}");
            Assert.Null(new Client().socketId);

            Assert.Same(Store.Live.get("S9"), Store.Live.get("S9"));
            // Each call with a null id gives a new live object, so stores without an id never
            // share live state.
            Assert.NotSame(Store.Live.get(null), Store.Live.get(null));
            Assert.False(Store.Live.get("S9").showWindow("StoreWindow"));
        }

        [Fact]
        public void SetOfflineClearsFiguresAndDiskSpeeds()
        {
            var server = new Server { _id = "AB0000000000000000000001" };
            Store.setMap(new List<Store> { store("S4", "Shop", "sub", server) });
            var live = server.live;
            live.isOnline = true;
            live.lastOnlineTime = 5;
            live.cpuStr = "50%";
            live.diskSpeeds = new[] { new DiskSpeed { diskKey = 1, diskReadSpeed = 10 } };
            live.versionApp = "2.0";
            var raised = new List<string>();
            server.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            server.setOffline();

            Assert.False(server.isOnline);
            Assert.Equal(0, live.lastOnlineTime);
            Assert.Null(server.cpuStr);
            Assert.Null(server.diskSpeeds);
            // setOffline keeps the app version, but the other half of the version string becomes a
            // dash.
            Assert.Equal("2.0/-", server.version);
            // The diskSpeeds change is raised on the server itself, so bindings to the server see
            // it without watching the live object.
            Assert.Contains("diskSpeeds", raised);
        }
    }
}
