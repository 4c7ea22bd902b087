// CentralService (stand-in): the wmsc link on 127.0.0.1:50724, in the format of wmsc-format.md.
// It plays every server and client of a store with this machine: status figures, processes,
// drives, folders and the files of the dumps and logs folders beside the data file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using norveRio;
using ObvaZa;

namespace CentralService
{
    public class WmscService
    {
        private readonly State state;
        private readonly byte[] sign = PacketCommon.signForWmsc;
        private readonly Dictionary<int, double> lastCpuTimes = new Dictionary<int, double>();
        private DateTime lastCpuTime = DateTime.UtcNow;
        private long[] lastStat;

        public WmscService(State state)
        {
            this.state = state;
        }

        public async Task run()
        {
            var listener = new TcpListener(IPAddress.Loopback, PacketCommon.portNumberForWeb);
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => serve(client));
            }
        }

        /// <summary>
        /// One link: its socket id first, then request after request.
        /// </summary>
        private class Link
        {
            public NetworkStream stream;
            public Dictionary<int, Socket> relays = new Dictionary<int, Socket>();

            public void send(PacketCommon.Id id, JsonObject message)
            {
                var packet = new wPacket(PacketCommon.signForWmsc, 1, (byte)id);
                var body = Encoding.UTF8.GetBytes(message.ToJsonString());
                packet.writeInt(body.Length);
                packet.writeBytes(body);
                var bytes = packet.getBytes();
                lock (this) stream.Write(bytes, 0, bytes.Length);
            }
        }

        private async Task serve(TcpClient client)
        {
            var link = new Link { stream = client.GetStream() };
            try
            {
                link.send(PacketCommon.Id.SocketIdResponse, new JsonObject { ["socketId"] = State.newId(8) });
                var buffer = new MemoryStream();
                var chunk = new byte[65536];
                int count;
                while ((count = await link.stream.ReadAsync(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Seek(0, SeekOrigin.End);
                    buffer.Write(chunk, 0, count);
                    buffer.Position = 0;
                    wPacket packet;
                    while ((packet = wPacket.createFromStream(sign, buffer)) != null)
                    {
                        var message = JsonNode.Parse(packet.readBytes(packet.readInt())).AsObject();
                        try
                        {
                            handle(link, (PacketCommon.Id)packet.id, message);
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception);
                        }
                    }
                    var rest = new MemoryStream();
                    buffer.CopyTo(rest);
                    buffer = rest;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("wmsc link closed: " + exception.Message);
            }
            client.Close();
            lock (link.relays) foreach (var i in link.relays.Values) i.Close();
        }

        private static string arg(JsonObject message, string name) => (string)message["args"]?[name];

        private static List<long> numbers(JsonObject message) => message["numbers"]?.AsArray().Select(i => (long)i).ToList() ?? new List<long>();

        private static List<string> names(JsonObject message) => message["names"]?.AsArray().Select(i => (string)i).ToList() ?? new List<string>();

        private void handle(Link link, PacketCommon.Id id, JsonObject message)
        {
            var groupId = (string)message["groupId"];
            var target = message["targets"]?.AsArray().Select(i => (string)i).FirstOrDefault();
            JsonObject answer(params (string, JsonNode)[] members)
            {
                var result = new JsonObject { ["groupId"] = groupId, ["socketId"] = target };
                foreach (var (name, value) in members) result[name] = value;
                return result;
            }
            JsonObject args(params string[] keys) => new JsonObject(keys.Select(i => new KeyValuePair<string, JsonNode>(i, arg(message, i))));
            switch (id)
            {
                case PacketCommon.Id.StatusRequest:
                    // The figures of this machine are taken once per request, so that every group gets
                    // the CPU use since the last request.
                    var figures = machine();
                    foreach (var i in message["groupIds"]?.AsArray() ?? new JsonArray()) status(link, (string)i, figures);
                    return;
                case PacketCommon.Id.ProcessListRequest:
                    link.send(PacketCommon.Id.ProcessListResponse, answer(("processes", processes())));
                    return;
                case PacketCommon.Id.IconListRequest:
                    link.send(PacketCommon.Id.IconListResponse, answer(("icons", new JsonObject())));
                    return;
                case PacketCommon.Id.DriveListRequest:
                    link.send(PacketCommon.Id.DriveListResponse, answer(("args", args("windowName")), ("drives", new JsonObject(drives().Select(i => new KeyValuePair<string, JsonNode>(i.Key.ToString(), i.Value.VolumeLabel))))));
                    return;
                case PacketCommon.Id.DirectoryListRequest:
                    link.send(PacketCommon.Id.DirectoryListResponse, answer(("args", args("windowName", "directory", "pattern")), ("dirFiles", directory(arg(message, "directory"), arg(message, "pattern")))));
                    return;
                case PacketCommon.Id.DiskVolumeListRequest:
                    link.send(PacketCommon.Id.DiskVolumeListResponse, answer(("physicalDrives", new JsonArray()), ("volumes", new JsonObject(drives().Select(i => new KeyValuePair<string, JsonNode>(i.Key.ToString(), new JsonArray(i.Value.AvailableFreeSpace, i.Value.TotalSize)))))));
                    return;
                case PacketCommon.Id.CollectClientsRequest:
                    // No client PC boots from this machine, so none is waiting to be registered.
                    link.send(PacketCommon.Id.CollectClientsResponse, answer(("clients", new JsonArray())));
                    return;
                case PacketCommon.Id.DumpListRequest:
                    link.send(PacketCommon.Id.DumpListResponse, answer(("files", files(state.dumpsFolder))));
                    return;
                case PacketCommon.Id.LogListRequest:
                    link.send(PacketCommon.Id.LogListResponse, answer(("files", files(state.logsFolder))));
                    return;
                case PacketCommon.Id.DumpContentRequest:
                    link.send(PacketCommon.Id.DumpContentResponse, answer(("args", content(state.dumpsFolder, arg(message, "fileName")))));
                    return;
                case PacketCommon.Id.LogContentRequest:
                    link.send(PacketCommon.Id.LogContentResponse, answer(("args", content(state.logsFolder, arg(message, "fileName")))));
                    return;
                case PacketCommon.Id.DumpDeleteRequest:
                    delete(state.dumpsFolder, names(message));
                    return;
                case PacketCommon.Id.LogDeleteRequest:
                    delete(state.logsFolder, names(message));
                    return;
                case PacketCommon.Id.DumpFilesDeleteRequest:
                    delete(state.dumpsFolder, Directory.GetFiles(state.dumpsFolder).Select(Path.GetFileName).ToList());
                    return;
                case PacketCommon.Id.RelayOpen:
                    relayOpen(link, (int)message["relayId"], (int)numbers(message).FirstOrDefault());
                    return;
                case PacketCommon.Id.RelayData:
                    relayData(link, (int)message["relayId"], message["data"]);
                    return;
                case PacketCommon.Id.RelayClose:
                    relayClose(link, (int)message["relayId"]);
                    return;
            }
            // Updates, restarts, reboots, power off, write-back, VHD and personal-disk operations
            // and commands are recorded, not carried out.
            lock (state) state.log(null, $"{id} {groupId} {message.ToJsonString()}");
        }

        #region Status
        /// <summary>
        /// Every server of the group online with this machine's figures, and every client online
        /// from its server and from its agent.
        /// </summary>
        private void status(Link link, string groupId, (double, long, long) figures)
        {
            JsonObject store;
            lock (state) store = state.store(groupId)?.DeepClone().AsObject();
            if (store == null || (long)store["deletedDate"] != 0) return;
            var (cpuUsage, totalKb, freeKb) = figures;
            var disk = driveOf(state.file);
            var os = RuntimeInformation.OSDescription;
            var cpuInfos = new JsonArray(new JsonObject { ["name"] = RuntimeInformation.ProcessArchitecture + " x" + Environment.ProcessorCount, ["usage"] = cpuUsage, ["temperature"] = 0 });
            var statuses = new JsonArray();
            var servers = store["servers"]?.AsArray().OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            foreach (var server in servers)
            {
                statuses.Add(new JsonObject
                {
                    ["socketId"] = ((string)server["_id"]).ToUpperInvariant(),
                    ["isServer"] = true,
                    ["openedIpEndPoint"] = $"127.0.0.1:{PacketCommon.portNumberForServer}",
                    ["pingMs"] = 0,
                    ["cpuInfos"] = cpuInfos.DeepClone(),
                    ["cpuStr"] = $"{cpuUsage:0}%",
                    ["memoryStr"] = $"{(totalKb - freeKb) / 1048576.0:0.0} / {totalKb / 1048576.0:0.0} GB",
                    ["totalVisibleMemory"] = totalKb,
                    ["freePhysicalMemory"] = freeKb,
                    ["nicStr"] = "loopback",
                    ["versionApp"] = "stand-in",
                    ["windowsVersion"] = os,
                    ["rdpPort"] = 3389,
                    ["vncPort"] = 5900,
                    ["dumpFileCount"] = Directory.GetFiles(state.dumpsFolder).Length,
                    ["writebackDiskFreeSize"] = disk?.AvailableFreeSpace ?? 0,
                    ["writebackDiskTotalSize"] = disk?.TotalSize ?? 0,
                });
            }
            foreach (var client in store["clients"]?.AsArray().OfType<JsonObject>() ?? new JsonObject[0])
            {
                var number = (int)client["number"];
                var serverId = ((string)client["_primaryServerId"] ?? (string)servers.FirstOrDefault()?["_id"])?.ToUpperInvariant();
                if (serverId != null) statuses.Add(new JsonObject { ["number"] = number, ["fromModule"] = true, ["connectedServerId"] = serverId });
                statuses.Add(new JsonObject
                {
                    ["number"] = number,
                    ["socketId"] = (string)client["mac"],
                    ["connectedServerId"] = serverId,
                    ["openedIpEndPoint"] = wCommon.ipUIntToString((uint)((long?)client["addressIp"] ?? 0)) + ":" + PacketCommon.portNumberForClient,
                    ["hostName"] = string.IsNullOrEmpty((string)client["name"]) ? $"PC-{number:D3}" : (string)client["name"],
                    ["versionApp"] = "stand-in",
                    ["windowsVersion"] = os,
                    ["cpuInfos"] = cpuInfos.DeepClone(),
                    ["totalVisibleMemory"] = totalKb,
                    ["freePhysicalMemory"] = freeKb,
                    ["tickCount64"] = Environment.TickCount64,
                });
            }
            link.send(PacketCommon.Id.StatusResponse, new JsonObject { ["groupId"] = (string)store["_id"], ["statuses"] = statuses });
        }

        /// <summary>
        /// CPU use in percent since the last call, and memory in KB, from /proc where there is one.
        /// </summary>
        private (double, long, long) machine()
        {
            double usage = 0;
            long totalKb = 0, freeKb = 0;
            try
            {
                var stat = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
                if (lastStat != null)
                {
                    var total = stat.Sum() - lastStat.Sum();
                    var idle = stat[3] - lastStat[3];
                    usage = total > 0 ? 100.0 * (total - idle) / total : 0;
                }
                lastStat = stat;
                var memInfo = File.ReadLines("/proc/meminfo").Select(i => i.Split(':')).ToDictionary(i => i[0], i => long.Parse(i[1].Trim().Split(' ')[0]));
                totalKb = memInfo["MemTotal"];
                freeKb = memInfo.TryGetValue("MemAvailable", out var available) ? available : memInfo["MemFree"];
            }
            catch
            {
                totalKb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024;
            }
            return (usage, totalKb, freeKb);
        }
        #endregion Status

        #region Lists
        private JsonArray processes()
        {
            var now = DateTime.UtcNow;
            var elapsedMs = Math.Max(1, (now - lastCpuTime).TotalMilliseconds) * Environment.ProcessorCount;
            lastCpuTime = now;
            var list = new JsonArray();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var cpuMs = process.TotalProcessorTime.TotalMilliseconds;
                    var usage = lastCpuTimes.TryGetValue(process.Id, out var last) ? (cpuMs - last) / elapsedMs : 0;
                    lastCpuTimes[process.Id] = cpuMs;
                    string fileName = null;
                    try { fileName = process.MainModule?.FileName; } catch { }
                    list.Add(new JsonObject
                    {
                        ["pid"] = process.Id,
                        ["processName"] = process.ProcessName,
                        ["fileName"] = fileName,
                        ["workingSet"] = process.WorkingSet64,
                        ["cpuUsagePerf"] = Math.Max(0, usage),
                        ["sid"] = process.SessionId,
                        ["title"] = process.MainWindowTitle,
                        ["userName"] = "",
                    });
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>
        /// The drives by letter; on a system without letters the root is drive C.
        /// </summary>
        private static SortedDictionary<char, DriveInfo> drives()
        {
            var map = new SortedDictionary<char, DriveInfo>();
            if (OperatingSystem.IsWindows())
                foreach (var i in DriveInfo.GetDrives().Where(i => i.IsReady)) map[i.Name[0]] = i;
            else map['C'] = new DriveInfo("/");
            return map;
        }

        private static DriveInfo driveOf(string path) =>
            DriveInfo.GetDrives().Where(i => i.IsReady && Path.GetFullPath(path).StartsWith(i.RootDirectory.FullName)).OrderByDescending(i => i.RootDirectory.FullName.Length).FirstOrDefault();

        private static string localPath(string directory) =>
            OperatingSystem.IsWindows() ? directory : "/" + directory.Substring(Math.Min(2, directory.Length)).Replace('\\', '/').TrimStart('/');

        private static JsonArray directory(string directory, string pattern)
        {
            try
            {
                var info = new DirectoryInfo(localPath(directory));
                var list = new JsonArray();
                foreach (var i in info.GetDirectories().Cast<FileSystemInfo>().Concat(info.GetFiles(string.IsNullOrEmpty(pattern) ? "*" : pattern)))
                {
                    list.Add(new JsonObject
                    {
                        ["name"] = i.Name,
                        ["size"] = (i as FileInfo)?.Length ?? 0,
                        ["fileAttributes"] = (int)i.Attributes,
                        ["creationTimeUtc"] = i.CreationTimeUtc.Ticks,
                        ["lastWriteTimeUtc"] = i.LastWriteTimeUtc.Ticks,
                        ["isEnabled"] = true,
                    });
                }
                return list;
            }
            catch
            {
                // No list tells the program that the folder could not be read.
                return null;
            }
        }

        private static JsonArray files(string folder) =>
            new JsonArray(new DirectoryInfo(folder).GetFiles().Select(i => (JsonNode)new JsonObject { ["fileName"] = i.Name, ["fileSize"] = i.Length }).ToArray());

        private static JsonObject content(string folder, string fileName)
        {
            var path = Path.Combine(folder, Path.GetFileName(fileName ?? ""));
            return new JsonObject { ["fileName"] = fileName, ["content"] = File.Exists(path) ? File.ReadAllText(path) : "" };
        }

        private void delete(string folder, List<string> fileNames)
        {
            foreach (var i in fileNames) File.Delete(Path.Combine(folder, Path.GetFileName(i)));
            lock (state) state.log(null, $"{Path.GetFileName(folder)} 삭제: {string.Join(", ", fileNames)}");
        }
        #endregion Lists

        #region Relay
        /// <summary>
        /// Connects the relayed connection to the port on this machine and carries its bytes back.
        /// </summary>
        private void relayOpen(Link link, int relayId, int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Connected before the next packet is read, so the data that follows finds it.
                socket.Connect(IPAddress.Loopback, port);
                lock (link.relays) link.relays[relayId] = socket;
            }
            catch
            {
                socket.Close();
                link.send(PacketCommon.Id.RelayClose, new JsonObject { ["relayId"] = relayId });
                return;
            }
            _ = relayPump(link, relayId, socket);
        }

        private static async Task relayPump(Link link, int relayId, Socket socket)
        {
            try
            {
                var buffer = new byte[16384];
                int count;
                while ((count = await socket.ReceiveAsync(buffer, SocketFlags.None)) > 0)
                    link.send(PacketCommon.Id.RelayData, new JsonObject { ["relayId"] = relayId, ["data"] = new JsonArray(buffer.Take(count).Select(i => (JsonNode)(int)i).ToArray()) });
            }
            catch
            {
            }
            relayClose(link, relayId);
            try { link.send(PacketCommon.Id.RelayClose, new JsonObject { ["relayId"] = relayId }); } catch { }
        }

        private static void relayData(Link link, int relayId, JsonNode data)
        {
            Socket socket;
            lock (link.relays) link.relays.TryGetValue(relayId, out socket);
            var bytes = data is JsonArray array ? array.Select(i => (byte)(int)i).ToArray() : Convert.FromBase64String((string)data ?? "");
            socket?.Send(bytes);
        }

        private static void relayClose(Link link, int relayId)
        {
            Socket socket;
            lock (link.relays)
            {
                if (!link.relays.Remove(relayId, out socket)) return;
            }
            socket.Close();
        }
        #endregion Relay
    }
}
