using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using norveRio;
using ObvaZa;

namespace TalveVel
{
    /// <summary>
    /// The wmsc link to the central service, which relays requests to the store servers and
    /// clients of a group (a store) and hands their answers back. Packets and bodies are written
    /// down in stubs/CentralService/wmsc-format.md.
    /// </summary>
    public class WmscManager
    {
        #region Message
        /// <summary>
        /// The JSON body of every packet. Only the members that a packet uses are present.
        /// </summary>
        [DataContract]
        public class Message
        {
            /// <summary>
            /// With EmitDefaultValue false, null members and a relayId of 0 are left out of the
            /// JSON. For that reason relay ids start at 1.
            /// </summary>
            [DataMember(EmitDefaultValue = false)] public string groupId;
            [DataMember(EmitDefaultValue = false)] public List<string> groupIds;
            [DataMember(EmitDefaultValue = false)] public List<string> targets;
            [DataMember(EmitDefaultValue = false)] public string socketId;
            [DataMember(EmitDefaultValue = false)] public Dictionary<string, string> args;
            [DataMember(EmitDefaultValue = false)] public List<long> numbers;
            [DataMember(EmitDefaultValue = false)] public List<string> names;
            [DataMember(EmitDefaultValue = false)] public List<Status> statuses;
            [DataMember(EmitDefaultValue = false)] public List<ProcessInfo> processes;
            [DataMember(EmitDefaultValue = false)] public Dictionary<string, byte[]> icons;
            [DataMember(EmitDefaultValue = false)] public Dictionary<string, string> drives;
            [DataMember(EmitDefaultValue = false)] public List<DirFile> dirFiles;
            [DataMember(EmitDefaultValue = false)] public List<LogFileInfo> files;
            [DataMember(EmitDefaultValue = false)] public List<Client> clients;
            [DataMember(EmitDefaultValue = false)] public List<wDiskInfo.PhysicalDrive> physicalDrives;
            [DataMember(EmitDefaultValue = false)] public Dictionary<string, long[]> volumes;
            [DataMember(EmitDefaultValue = false)] public Dictionary<string, ClientSpec> clientSpecs;
            [DataMember(EmitDefaultValue = false)] public int relayId;
            [DataMember(EmitDefaultValue = false)] public byte[] data;

            /// <summary>
            /// Null when there are no args or the name is absent.
            /// </summary>
            public string arg(string name) => args != null && args.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// One server or client in a StatusResponse. Servers report their figures; clients are
        /// reported by the server they boot from (fromModule) or by their own agent. Sizes are
        /// [first, second] by disk key or drive letter, as Server.Live keeps them.
        /// </summary>
        public class Status
        {
            public string socketId;
            public bool isServer;
            public bool fromModule;
            public int number;
            public string connectedServerId;
            public string openedIpEndPoint;
            public int pingMs;
            public Cpu[] cpuInfos;
            public string cpuStr;
            public bool cpuHasHighTemp;
            public string memoryStr;
            public ulong? totalVisibleMemory;
            public ulong? freePhysicalMemory;
            public string nicStr;
            public bool nicHasLowSpeed;
            public string versionApp;
            public string versionM;
            public string windowsVersion;
            public ushort rdpPort;
            public ushort vncPort;
            public string vncPassword;
            public int dumpFileCount;
            public ulong writebackDiskFreeSize;
            public ulong writebackDiskTotalSize;
            public string hostName;
            public long? tickCount64;
            public List<DiskPerfData> diskPerfDatas;
            public DiskSpeed[] diskSpeeds;
            public Dictionary<string, long[]> diskSizes;
            public Dictionary<string, long[]> volumeSizes;
            public SortedDictionary<string, string> syncMessageMap;
            public string vhdCompactMessage;
            public string vhdMergeMessage;
            public string diskErrorMessage;
            public int diskReadSpeed;
            public int diskWriteSpeed;
            public long diskReadBytes;
            public long diskWriteBytes;
            public long ramWritebackSizeUsed;
            public ulong writebackSize;
            public int? pxeElapsed;
            public long pxeReadBytes;
            public long pxeWriteBytes;
            public ushort systemArchitecture;
            public string baseboard;
            public Gpu[] gpus;
            public Nic[] nics;
            public bool? isEfi;
            public bool? isSsdBoot;
            public string topProcessName;
            public string topWindowName;
            public List<wDisplay.Monitor> displayMonitors;
        }
        #endregion Message

        /// <summary>
        /// Written into the header of every outgoing packet.
        /// </summary>
        public const byte version = 1;
        /// <summary>
        /// A client source goes offline once its last status is more than 2500 ms older than the
        /// timer.
        /// </summary>
        public const int offlineTimeoutMs = 2500;

        private class Link : wSocket
        {
            public WmscManager manager;

            /// <summary>
            /// A failed connect is handled like a close, so the next domain is tried.
            /// </summary>
            protected override void onConnected(Exception exception)
            {
                if (exception != null) manager.onLinkClosed(this);
            }

            protected override void onReceived(Exception exception, SocketError socketError)
            {
                if (exception != null || recvStream == null) return;
                // Reads every whole packet buffered so far. The loop ends when createFromStream
                // yields null.
                wPacket packet;
                while ((packet = wPacket.createFromStream(manager.sign, recvStream)) != null) manager.receive(packet);
                pullRecvStream();
            }

            protected override void onClosed() => manager.onLinkClosed(this);
        }

        private byte[] sign;
        private string[] domains;
        private ushort port;
        private int domainIndex;
        private Link link;
        /// <summary>
        /// Starts true so connect does nothing before start. Volatile because it is read from other
        /// threads.
        /// </summary>
        private volatile bool isStopped = true;
        private string socketIdHex;
        private readonly Dictionary<string, HashSet<int>> onlineClientNumbers = new Dictionary<string, HashSet<int>>();
        private readonly Dictionary<int, Socket> relays = new Dictionary<int, Socket>();
        private int relayIdLast;

        #region Link
        public void start(byte[] sign, object localEndPoint, string[] domains, ushort port)
        {
            this.sign = sign;
            this.domains = domains;
            this.port = port;
            isStopped = false;
            connect();
        }

        public void stop()
        {
            // Set before closing so a concurrent connect() does not open a new link.
            isStopped = true;
            link?.close(false);
            link = null;
        }

        private void connect()
        {
            lock (this)
            {
                // Returns while a link exists or is connecting, so the 100 ms calls never pile up
                // links. The length check also means onLinkClosed never takes a modulo by zero.
                if (isStopped || link != null || domains == null || domains.Length == 0) return;
                link = new Link { manager = this };
            }
            // A domain may carry the HTTP port ("127.0.0.1:8080"): the link takes the host part.
            link.beginConnect(domains[domainIndex].Split(':')[0], port);
        }

        private void onLinkClosed(Link closed)
        {
            lock (this)
            {
                // A late close of an earlier link is ignored, so it cannot clear the current link
                // or skip a domain.
                if (link != closed) return;
                link = null;
                // Cleared so sendBytes drops packets until the new link receives its
                // SocketIdResponse.
                socketIdHex = null;
                // Rotates through the domains: with 3 domains, a failure at index 2 moves to index
                // 0.
                domainIndex = (domainIndex + 1) % domains.Length;
            }
        }

        /// <summary>
        /// Reconnects a closed link, to the next domain after a failure. Called every 100 ms.
        /// </summary>
        public void sendSetSocketCloseEvent() => connect();

        /// <summary>
        /// The link's id given by the central service, or null while unlinked.
        /// </summary>
        public string getSocketIdAsHexString() => socketIdHex;

        protected virtual void sendBytes(byte[] bytes)
        {
            var link = this.link;
            // Packets sent before a socket exists or before the id arrives are dropped, not
            // queued.
            if (link?.socket != null && socketIdHex != null) link.beginSend(bytes);
        }

        public static byte[] createPacket(byte[] sign, PacketCommon.Id id, Message message)
        {
            // Layout: the wPacket header, then the body length as an int, then the UTF-8 JSON. For
            // example, "{}" is written as length 2 and two bytes.
            var packet = new wPacket(sign, version, (byte)id);
            var body = Encoding.UTF8.GetBytes(wJson.serializeJsonToString(message, false));
            packet.writeInt(body.Length);
            packet.writeBytes(body);
            return packet.getBytes();
        }

        public static Message readMessage(wPacket packet)
        {
            var body = packet.readBytes(packet.readInt());
            // A body that does not parse becomes an empty Message, so handlers see null members
            // rather than an exception.
            return wJson.deserializeJsonFromBytes(out Message message, body) ? message : new Message();
        }

        /// <summary>
        /// Before start sets a sign, PacketCommon.signForWmsc is used.
        /// </summary>
        private void send(PacketCommon.Id id, Message message) => sendBytes(createPacket(sign ?? PacketCommon.signForWmsc, id, message));

        private void send(PacketCommon.Id id, string groupId, IEnumerable<wWmscId> targets, Action<Message> fill = null)
        {
            // Null targets leave the member out of the JSON.
            var message = new Message { groupId = groupId, targets = targets?.Select(i => i.ToString()).ToList() };
            fill?.Invoke(message);
            send(id, message);
        }

        private static Dictionary<string, string> args(params string[] pairs)
        {
            var map = new Dictionary<string, string>();
            // A trailing unpaired item is ignored and a repeated key keeps the last value. For
            // example, args("a","1","b") gives {a:"1"}.
            for (int a = 0; a + 1 < pairs.Length; a += 2) map[pairs[a]] = pairs[a + 1];
            return map;
        }
        #endregion Link

        #region Requests
        /// <summary>
        /// Asks every server and client of the groups for its status, and takes offline the
        /// clients whose status has not come for offlineTimeoutMs.
        /// </summary>
        public void sendStatusRequest(IEnumerable<string> groupIds, bool all)
        {
            // The flag goes as bool.ToString, "True" or "False".
            send(PacketCommon.Id.StatusRequest, new Message { groupIds = groupIds.ToList(), args = args("all", all.ToString()) });
            // Timeouts are checked only here, so clients go offline only while status requests
            // keep being sent.
            checkClientTimeouts(wCommon.getTimerMs());
        }

        public void sendReloadSettingsRequest(string groupId) => send(PacketCommon.Id.ReloadSettingsRequest, groupId, null);
        public void sendUpdateToServer(string groupId, wWmscId socketId, bool shift) => send(PacketCommon.Id.UpdateRequest, groupId, new[] { socketId }, m => m.args = args("shift", shift.ToString()));
        public void sendRestartToServer(string groupId, wWmscId socketId) => send(PacketCommon.Id.Restart, groupId, new[] { socketId });
        public void sendCleanUpWritebackToServer(string groupId, wWmscId socketId) => send(PacketCommon.Id.CleanUpWriteback, groupId, new[] { socketId });
        public void sendDumpFilesDeleteRequest(string groupId, wWmscId socketId) => send(PacketCommon.Id.DumpFilesDeleteRequest, groupId, new[] { socketId });
        public void sendCollectClientsRequest(string groupId) => send(PacketCommon.Id.CollectClientsRequest, groupId, null);
        public void sendCommandRunRequest(string groupId, IEnumerable<wWmscId> socketIds, string command) => send(PacketCommon.Id.CommandRunRequest, groupId, socketIds, m => m.args = args("command", command));
        public void sendCreateChildDisk(string groupId, long parentDiskKey, string fileName, DateTime utc) => send(PacketCommon.Id.CreateChildDiskRequest, groupId, null, m =>
        {
            // Order is [parentDiskKey, ticks]. Ticks are taken as given, and no conversion to UTC
            // is done.
            m.numbers = new List<long> { parentDiskKey, utc.Ticks };
            m.args = args("fileName", fileName);
        });
        public void sendDirectoryListRequest(string groupId, wWmscId socketId, string windowName, string directory, string pattern) => send(PacketCommon.Id.DirectoryListRequest, groupId, new[] { socketId }, m => m.args = args("windowName", windowName, "directory", directory, "pattern", pattern));
        public void sendDriveListRequest(string groupId, wWmscId socketId, string windowName) => send(PacketCommon.Id.DriveListRequest, groupId, new[] { socketId }, m => m.args = args("windowName", windowName));
        public void sendIconListRequest(string groupId, wWmscId socketId, List<string> filePaths) => send(PacketCommon.Id.IconListRequest, groupId, new[] { socketId }, m => m.names = filePaths);
        public void sendPowerOffRequest(string groupId, List<wWmscId> socketIds, bool force) => send(PacketCommon.Id.PowerOffRequest, groupId, socketIds, m => m.args = args("force", force.ToString()));
        public void sendProcessListRequest(string groupId, wWmscId socketId) => send(PacketCommon.Id.ProcessListRequest, groupId, new[] { socketId });
        /// <summary>
        /// The mode travels as the only number.
        /// </summary>
        public void sendRebootRequest(string groupId, List<wWmscId> socketIds, int mode) => send(PacketCommon.Id.RebootRequest, groupId, socketIds, m => m.numbers = new List<long> { mode });
        public void sendTerminateProcessRequest(string groupId, wWmscId socketId, List<int> pids) => send(PacketCommon.Id.TerminateProcessRequest, groupId, new[] { socketId }, m => m.numbers = pids.Select(i => (long)i).ToList());
        public void sendWritebackApplyRequest(string groupId, List<int> clientNumbers) => send(PacketCommon.Id.WritebackApplyRequest, groupId, null, m => m.numbers = clientNumbers.Select(i => (long)i).ToList());
        public void sendWritebackResetRequest(string groupId, List<int> clientNumbers) => send(PacketCommon.Id.WritebackResetRequest, groupId, null, m => m.numbers = clientNumbers.Select(i => (long)i).ToList());
        public void sendVhdCompactRequest(string groupId, wWmscId socketId, List<long> diskKeys) => send(PacketCommon.Id.VhdCompactRequest, groupId, new[] { socketId }, m => m.numbers = diskKeys);
        public void sendVhdMergeRequest(string groupId, wWmscId socketId, long diskKey) => send(PacketCommon.Id.VhdMergeRequest, groupId, new[] { socketId }, m => m.numbers = new List<long> { diskKey });
        public void sendPersonalFormatRequest(string groupId, List<wWmscId> socketIds) => send(PacketCommon.Id.PersonalFormatRequest, groupId, socketIds);
        public void sendPersonalResetRequest(string groupId, List<int> clientNumbers) => send(PacketCommon.Id.PersonalResetRequest, groupId, null, m => m.numbers = clientNumbers.Select(i => (long)i).ToList());
        public void sendVhdFileDeleteRequest(string groupId, List<long> diskKeys) => send(PacketCommon.Id.VhdFileDeleteRequest, groupId, null, m => m.numbers = diskKeys);
        public void sendDiskVolumeListRequest(string groupId, wWmscId socketId) => send(PacketCommon.Id.DiskVolumeListRequest, groupId, new[] { socketId });
        public void sendDiskCleanRequest(string groupId, wWmscId socketId, List<uint> physicalDriveIndexes) => send(PacketCommon.Id.DiskCleanRequest, groupId, new[] { socketId }, m => m.numbers = physicalDriveIndexes.Select(i => (long)i).ToList());
        /// <summary>
        /// Each drive letter goes as a one-character string.
        /// </summary>
        public void sendVolumeFormatRequest(string groupId, wWmscId socketId, List<char> driveLetters) => send(PacketCommon.Id.VolumeFormatRequest, groupId, new[] { socketId }, m => m.names = driveLetters.Select(i => i.ToString()).ToList());
        public void sendVhdRecreateRequest(string groupId, long diskKey, DateTime utc) => send(PacketCommon.Id.VhdRecreateRequest, groupId, null, m => m.numbers = new List<long> { diskKey, utc.Ticks });
        public void sendDumpContentRequest(string groupId, wWmscId socketId, string fileName) => send(PacketCommon.Id.DumpContentRequest, groupId, new[] { socketId }, m => m.args = args("fileName", fileName));
        public void sendDumpDeleteRequest(string groupId, wWmscId socketId, string[] fileNames) => send(PacketCommon.Id.DumpDeleteRequest, groupId, new[] { socketId }, m => m.names = fileNames.ToList());
        public void sendDumpListRequest(string groupId, wWmscId socketId) => send(PacketCommon.Id.DumpListRequest, groupId, new[] { socketId });
        public void sendLogListRequest(string groupId, wWmscId socketId) => send(PacketCommon.Id.LogListRequest, groupId, new[] { socketId });
        public void sendLogContentRequest(string groupId, wWmscId socketId, string fileName) => send(PacketCommon.Id.LogContentRequest, groupId, new[] { socketId }, m => m.args = args("fileName", fileName));
        public void sendLogDeleteRequest(string groupId, wWmscId socketId, string[] fileNames) => send(PacketCommon.Id.LogDeleteRequest, groupId, new[] { socketId }, m => m.names = fileNames.ToList());
        public void sendClientSpecRequest(string groupId) => send(PacketCommon.Id.ClientSpecRequest, groupId, null);
        #endregion Requests

        #region Answers
        /// <summary>
        /// Hands an answer read from the link to its receiver.
        /// </summary>
        public void receive(wPacket packet)
        {
            var id = (PacketCommon.Id)packet.id;
            var message = readMessage(packet);
            switch (id)
            {
                case PacketCommon.Id.SocketIdResponse:
                    // Sending is possible only from here on, because sendBytes needs this id.
                    socketIdHex = message.socketId;
                    return;
                case PacketCommon.Id.StatusResponse:
                    onStatus(message, wCommon.getTimerMs());
                    return;
                case PacketCommon.Id.ClientSpecResponse:
                    onClientSpecs(message);
                    return;
                case PacketCommon.Id.RelayData:
                    onRelayData(message);
                    return;
                case PacketCommon.Id.RelayClose:
                    closeRelay(message.relayId);
                    return;
            }
            // Every other id goes to the windows. Ids no case knows are dropped there.
            onWindowAnswer(id, message);
        }

        /// <summary>
        /// Updates Server.Live and Client.Live of the group from a StatusResponse.
        /// </summary>
        public void onStatus(Message message, int timer)
        {
            // Statuses for an unknown group are ignored.
            var store = Store.getById(message.groupId);
            if (store == null || message.statuses == null) return;
            // Client entries with a number of 0 or less are ignored.
            var clientStatuses = message.statuses.Where(i => !i.isServer && i.number > 0).ToList();
            foreach (var status in message.statuses.Where(i => i.isServer))
            {
                // Servers are matched by socket id string. Statuses from servers not in the store
                // are skipped.
                var server = store.servers.Find(i => i.socketId?.ToString() == status.socketId);
                if (server == null) continue;
                var live = server.live;
                live.isOnline = true;
                live.lastOnlineTime = timer;
                live.openedIpEndPoint = parseIpEndPoint(status.openedIpEndPoint);
                live.pingMs = status.pingMs;
                // For example, 12 becomes "12 ms".
                live.pingMsStr = status.pingMs + " ms";
                live.cpuInfos = status.cpuInfos;
                live.cpuStr = status.cpuStr;
                live.cpuHasHighTemp = status.cpuHasHighTemp;
                live.memoryStr = status.memoryStr;
                live.totalVisibleMemory = status.totalVisibleMemory;
                live.freePhysicalMemory = status.freePhysicalMemory;
                live.nicStr = status.nicStr;
                live.nicHasLowSpeed = status.nicHasLowSpeed;
                live.versionApp = status.versionApp;
                live.versionM = status.versionM;
                live.windowsVersion = status.windowsVersion;
                live.rdpPort = status.rdpPort;
                live.vncPort = status.vncPort;
                live.vncPassword = status.vncPassword;
                live.dumpFileCount = status.dumpFileCount;
                live.writebackDiskFreeSize = status.writebackDiskFreeSize;
                live.writebackDiskTotalSize = status.writebackDiskTotalSize;
                live.diskPerfDatas = status.diskPerfDatas;
                live.diskSpeeds = status.diskSpeeds;
                // Each speed is tagged with the store it came from.
                foreach (var i in status.diskSpeeds ?? new DiskSpeed[0]) i._storeId = store._id;
                // Disk keys must be numeric strings, because long.Parse throws on any other key
                // and stops this update.
                live.diskSizeMap = sizeMap(status.diskSizes, long.Parse);
                // Volume keys are reduced to their first character, so "C:" becomes 'C'. An empty
                // key throws.
                live.volumeSizeMap = sizeMap(status.volumeSizes, i => i[0]);
                live.syncMessageMap = status.syncMessageMap;
                live.vhdCompactMessage = status.vhdCompactMessage;
                live.vhdMergeMessage = status.vhdMergeMessage;
                live.diskErrorMessage = status.diskErrorMessage;
                // Counted from the client entries of this same response by connectedServerId. The
                // shown count uses the module count only.
                live.clientOnlineCountFromModule = clientStatuses.Count(i => i.fromModule && i.connectedServerId == server._id);
                live.clientOnlineCountFromWmsc = clientStatuses.Count(i => !i.fromModule && i.connectedServerId == server._id);
                live.clientOnlineCount = live.clientOnlineCountFromModule;
            }
            foreach (var status in clientStatuses)
            {
                // Module and agent reports are kept apart, each with its own time, and either one
                // keeps the client online.
                var live = Client.Live.get(store._id, status.number);
                if (status.fromModule)
                {
                    live.isOnlineFromModule = true;
                    live.lastOnlineTimeFromModule = timer;
                    live._connectedServerIdFromModule = status.connectedServerId;
                    live.diskReadSpeed = status.diskReadSpeed;
                    live.diskWriteSpeed = status.diskWriteSpeed;
                    live.diskReadBytes = status.diskReadBytes;
                    live.diskWriteBytes = status.diskWriteBytes;
                    live.ramWritebackSizeUsed = status.ramWritebackSizeUsed;
                    live.writebackSize = status.writebackSize;
                    live.pxeElapsed = status.pxeElapsed;
                    live.pxeReadBytes = status.pxeReadBytes;
                    live.pxeWriteBytes = status.pxeWriteBytes;
                    live.systemArchitecture = status.systemArchitecture;
                }
                else
                {
                    live.isOnlineFromWmsc = true;
                    live.lastOnlineTimeFromWmsc = timer;
                    live._connectedServerIdFromWmsc = status.connectedServerId;
                    live.openedIpEndPoint = parseIpEndPoint(status.openedIpEndPoint);
                    live.clientVer = status.versionApp;
                    live.winVer = status.windowsVersion;
                    // A missing host name is stored as "" rather than null.
                    live.hostName = status.hostName ?? "";
                    live.cpus = status.cpuInfos;
                    live.cpuHasHighTemp = status.cpuHasHighTemp;
                    // Memory is set only when the total is reported. A missing free size counts as
                    // 0.
                    live.memory = status.totalVisibleMemory != null ? new Memory { totalVisibleMemory = status.totalVisibleMemory.Value, freePhysicalMemory = status.freePhysicalMemory ?? 0 } : null;
                    live.tickCount64 = status.tickCount64;
                    live.rdpPort = status.rdpPort;
                    live.vncPort = status.vncPort;
                    live.vncPassword = status.vncPassword;
                    live.diskPerfDatas = status.diskPerfDatas;
                    live.baseboard = status.baseboard;
                    live.gpus = status.gpus;
                    live.nics = status.nics;
                    live.isEfi = status.isEfi;
                    live.isSsdBoot = status.isSsdBoot;
                    live.topProcessName = status.topProcessName;
                    live.topWindowName = status.topWindowName;
                    live.displayMonitors = status.displayMonitors;
                }
                // Shared with checkClientTimeouts, which runs from the request side.
                lock (onlineClientNumbers)
                {
                    if (!onlineClientNumbers.TryGetValue(store._id, out var numbers)) onlineClientNumbers[store._id] = numbers = new HashSet<int>();
                    numbers.Add(status.number);
                }
            }
            // Every client row is refreshed, not only those in this response.
            foreach (var client in store.clients ?? new List<Client>()) client.changedAll();
            foreach (var server in store.servers)
            {
                if (!server.isOnline) continue;
                server.changedAll();
                onServerChanged(store, server);
            }
            store.refreshByServer();
        }

        /// <summary>
        /// Takes offline, one source at a time, the clients whose status stopped coming.
        /// </summary>
        public void checkClientTimeouts(int timer)
        {
            List<KeyValuePair<string, int>> expired = new List<KeyValuePair<string, int>>();
            lock (onlineClientNumbers)
            {
                foreach (var group in onlineClientNumbers)
                {
                    // Copied because numbers are removed inside the loop.
                    foreach (var number in group.Value.ToArray())
                    {
                        var live = Client.Live.get(group.Key, number);
                        bool changed = false;
                        // A missing time counts as 0. For example, last 10000 and timer 12600
                        // differ by 2600, which is over 2500, so the source goes offline.
                        if (live.isOnlineFromModule && timer - (int)(live.lastOnlineTimeFromModule ?? 0) > offlineTimeoutMs)
                        {
                            live.isOnlineFromModule = false;
                            live.onOfflineFromModule();
                            changed = true;
                        }
                        if (live.isOnlineFromWmsc && timer - (int)(live.lastOnlineTimeFromWmsc ?? 0) > offlineTimeoutMs)
                        {
                            live.isOnlineFromWmsc = false;
                            live.onOfflineFromWmsc();
                            changed = true;
                        }
                        // A number stops being checked once Live reports it fully offline.
                        if (!live.isOnline)
                        {
                            live.onOffline();
                            group.Value.Remove(number);
                        }
                        if (changed) expired.Add(new KeyValuePair<string, int>(group.Key, number));
                    }
                }
            }
            // Rows are refreshed after the lock is released, and only for numbers whose state
            // changed.
            foreach (var i in expired)
                Store.getById(i.Key)?.clients?.Find(j => j.number == i.Value)?.changedAll();
        }

        /// <summary>
        /// Fills the hardware texts of each client in a ClientSpecResponse, by client number, and
        /// refreshes its row.
        /// </summary>
        private void onClientSpecs(Message message)
        {
            var store = Store.getById(message.groupId);
            if (store == null || message.clientSpecs == null) return;
            foreach (var spec in message.clientSpecs)
            {
                // Keys that are not client numbers are skipped.
                if (!int.TryParse(spec.Key, out var number)) continue;
                var live = Client.Live.get(store._id, number);
                live.baseboard = spec.Value.baseboard;
                live.cpuStrOld = spec.Value.cpuStrOnly;
                live.memoryStrOld = spec.Value.memoryStrOnly;
                live.gpuStrOld = spec.Value.gpuStrOnly;
                live.nicStrOld = spec.Value.nicStrOnly;
                live.physicalDrivesStr = spec.Value.physicalDrivesStr;
                store.clients?.Find(i => i.number == number)?.changedAll();
            }
        }

        private static SortedDictionary<TKey, Tuple<long, long>> sizeMap<TKey>(Dictionary<string, long[]> sizes, Func<string, TKey> key)
        {
            var map = new SortedDictionary<TKey, Tuple<long, long>>();
            // Each array needs at least two items, and fewer throws. A repeated mapped key keeps
            // the last value.
            foreach (var i in sizes ?? new Dictionary<string, long[]>()) map[key(i.Key)] = Tuple.Create(i.Value[0], i.Value[1]);
            return map;
        }

        private static IPEndPoint parseIpEndPoint(string str)
        {
            var index = str?.LastIndexOf(':') ?? -1;
            return index > 0 && IPAddress.TryParse(str.Substring(0, index), out var ip) && int.TryParse(str.Substring(index + 1), out var port) ? new IPEndPoint(ip, port) : null;
        }

        /// <summary>
        /// Refreshes the server's row in the open StoreWindow (from the network thread).
        /// </summary>
        protected virtual void onServerChanged(Store store, Server server)
        {
            (store.live.getWindow("StoreWindow") as _Store.StoreWindow)?.serverChangedAll(server._id);
        }

        /// <summary>
        /// Answers to the tool windows, found by their key in the group's Live.
        /// </summary>
        private void onWindowAnswer(PacketCommon.Id id, Message message)
        {
            var live = Store.Live.get(message.groupId);
            var store = Store.getById(message.groupId);
            switch (id)
            {
                // The window keys must match the names the windows registered under in the group's
                // Live.
                case PacketCommon.Id.CollectClientsResponse:
                    (live.getWindow($"CollectClientsWindow_{store?.groupId}") as _Store.CollectClientsWindow)?.addClients(message.clients ?? new List<Client>());
                    break;
                // The window name, directory and pattern come back in the args, so the answer
                // reaches the window that asked.
                case PacketCommon.Id.DirectoryListResponse:
                    (live.getWindow(message.arg("windowName")) as RemoteFileSelectWindow)?.setDirFiles(message.arg("directory"), message.arg("pattern"), message.dirFiles);
                    break;
                case PacketCommon.Id.DriveListResponse:
                    // Keys are reduced to their first letter and sorted. An empty key throws.
                    var drives = message.drives?.Select(i => Tuple.Create(i.Key[0], i.Value)).OrderBy(i => i.Item1).ToList() ?? new List<Tuple<char, string>>();
                    // The same name may belong to either window type, so both casts are tried.
                    var window = live.getWindow(message.arg("windowName"));
                    (window as RemoteFileSelectWindow)?.setDrives(drives);
                    (window as _Store.DiskLogicalWindow)?.setDrives(drives);
                    break;
                case PacketCommon.Id.IconListResponse:
                    (live.getWindow($"ProcessListWindow_{message.socketId}") as _Store.ProcessListWindow)?.setIcons(message.icons ?? new Dictionary<string, byte[]>());
                    break;
                case PacketCommon.Id.ProcessListResponse:
                    (live.getWindow($"ProcessListWindow_{message.socketId}") as _Store.ProcessListWindow)?.setProcessListView(message.processes ?? new List<ProcessInfo>());
                    break;
                case PacketCommon.Id.DiskVolumeListResponse:
                    (live.getWindow($"DiskVolumeListWindow_{message.socketId}") as _Store.DiskVolumeListWindow)?.setListView(message.physicalDrives ?? new List<wDiskInfo.PhysicalDrive>(), sizeMap(message.volumes, i => i[0]));
                    break;
                case PacketCommon.Id.DumpListResponse:
                    (live.getWindow($"DumpWindow_{message.socketId}") as _Store.DumpWindow)?.setDumpListBox(message.files ?? new List<LogFileInfo>());
                    break;
                case PacketCommon.Id.DumpContentResponse:
                    (live.getWindow($"DumpWindow_{message.socketId}") as _Store.DumpWindow)?.setDumpTextBox(message.arg("fileName"), message.arg("content"));
                    break;
                case PacketCommon.Id.LogListResponse:
                    (live.getWindow($"LogWindow_{message.socketId}") as _Store.LogWindow)?.setLogListBox(message.files ?? new List<LogFileInfo>());
                    break;
                case PacketCommon.Id.LogContentResponse:
                    (live.getWindow($"LogWindow_{message.socketId}") as _Store.LogWindow)?.setLogTextBox(message.arg("fileName"), message.arg("content"));
                    break;
            }
        }
        #endregion Answers

        #region Relay
        /// <summary>
        /// Listens on a free port of 127.0.0.1 for the viewer's connection and carries it over the
        /// link to the port of the target socket. Returns the local port.
        /// </summary>
        public int startRelay(string groupId, wWmscId socketId, ushort port)
        {
            // Port 0 lets the system pick a free port. Only loopback connections are accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Not awaited: it returns at its first await, so the port is returned while listening
            // goes on.
            acceptRelay(listener, groupId, socketId, port);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private async void acceptRelay(TcpListener listener, string groupId, wWmscId socketId, ushort port)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync();
            }
            catch
            {
                return;
            }
            finally
            {
                // Stopped after the first accept or failure, so each relay carries exactly one
                // viewer connection.
                listener.Stop();
            }
            int relayId;
            lock (relays)
            {
                // Ids start at 1, because a relayId of 0 would be left out of the JSON.
                relayId = ++relayIdLast;
                relays[relayId] = socket;
            }
            // Sent only after the socket is registered, so RelayData for this id already finds it.
            send(PacketCommon.Id.RelayOpen, groupId, new[] { socketId }, m =>
            {
                m.relayId = relayId;
                m.numbers = new List<long> { port };
            });
            pumpRelay(relayId, socket);
        }

        private async void pumpRelay(int relayId, Socket socket)
        {
            // Each read of up to 16384 bytes goes out as one RelayData packet.
            var buffer = new byte[16384];
            try
            {
                // The stream does not own the socket, and closeRelay closes it.
                using (var stream = new NetworkStream(socket, false))
                {
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // Copies only the bytes read, since the buffer is reused.
                        send(PacketCommon.Id.RelayData, new Message { relayId = relayId, data = buffer.Take(count).ToArray() });
                    }
                }
            }
            catch
            {
            }
            // Sent when the viewer ends or a read fails. closeRelay then ignores a second close
            // from either side.
            send(PacketCommon.Id.RelayClose, new Message { relayId = relayId });
            closeRelay(relayId);
        }

        private void onRelayData(Message message)
        {
            Socket socket;
            lock (relays) relays.TryGetValue(message.relayId, out socket);
            try
            {
                // Data for an unknown or closed relay is dropped.
                socket?.Send(message.data ?? new byte[0]);
            }
            catch
            {
                closeRelay(message.relayId);
            }
        }

        private void closeRelay(int relayId)
        {
            Socket socket;
            lock (relays)
            {
                // A relay already closed is a no-op, so both sides may close it.
                if (!relays.TryGetValue(relayId, out socket)) return;
                relays.Remove(relayId);
            }
            socket.Close();
        }
        #endregion Relay
    }
}
