// CentralService (stand-in): the wmsc link on 127.0.0.1:50724, in the format of wmsc-format.md.
// It plays every server and client of a store with this machine: status figures, processes,
// drives, folders and the files of the dumps and logs folders beside the data file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using norveRio;
using ObvaZa;

namespace CentralService
{
    /// <summary>
    /// Accepts links on the loopback wmsc port, serves each on its own task, and first sends it a
    /// new socket id. Incoming bytes collect in a buffer from which whole packets are cut, and the
    /// leftover tail is carried to the next read. Each packet's JSON body goes to handle, and an
    /// exception there is printed without closing the link. Answers come from this machine: CPU
    /// use, process use and disk speeds are measured against figures kept from the previous call,
    /// so the first call reports zero for them. Relayed connections are loopback sockets held per
    /// link and closed when the link ends, and a request id with no case of its own is only written
    /// to the state's log.
    /// </summary>
    public class WmscService
    {
        private readonly State state;
        private readonly byte[] sign = PacketCommon.signForWmsc;
        private readonly Dictionary<int, double> lastCpuTimes = new Dictionary<int, double>();
        private DateTime lastCpuTime = DateTime.UtcNow;
        private long[] lastStat;
        private DateTime lastDiskTime;
        private Dictionary<string, long[]> lastDiskStats = new Dictionary<string, long[]>();
        private Figures lastFigures = new Figures();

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
                    var figures = lastFigures = machine();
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
                    link.send(PacketCommon.Id.DiskVolumeListResponse, answer(("physicalDrives", physicalDrives()), ("volumes", volumes())));
                    return;
                case PacketCommon.Id.CollectClientsRequest:
                    // The PCs found are this machine's own network adapters.
                    link.send(PacketCommon.Id.CollectClientsResponse, answer(("clients", adapterClients())));
                    return;
                case PacketCommon.Id.ClientSpecRequest:
                    link.send(PacketCommon.Id.ClientSpecResponse, answer(("clientSpecs", clientSpecs(groupId))));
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
        private void status(Link link, string groupId, Figures figures)
        {
            JsonObject store;
            lock (state) store = state.store(groupId)?.DeepClone().AsObject();
            if (store == null || (long)store["deletedDate"] != 0) return;
            var (cpuUsage, totalKb, freeKb) = (figures.cpuUsage, figures.totalKb, figures.freeKb);
            var disk = driveOf(state.file);
            var os = RuntimeInformation.OSDescription;
            var cpuInfos = new JsonArray(new JsonObject { ["name"] = cpuName(), ["usage"] = cpuUsage, ["temperature"] = 0 });
            var nics = this.nics();
            var nicsJson = new JsonArray(nics.Select(i => (JsonNode)new JsonObject { ["description"] = i.description, ["physicalAddress"] = i.physicalAddress, ["speed"] = i.speed }).ToArray());
            var board = baseboard();
            var volumeSizes = volumes();
            var diskPerfDatas = new JsonArray(drives().Select(i => (JsonNode)new JsonObject
            {
                ["drive"] = i.Key.ToString(),
                ["idleTimes"] = new JsonArray(figures.idleTimes.Select(j => (JsonNode)j).ToArray()),
                ["currentDiskQueueLengths"] = new JsonArray(figures.queueLengths.Select(j => (JsonNode)j).ToArray()),
                ["availableFreeSpace"] = i.Value.AvailableFreeSpace,
                ["totalSize"] = i.Value.TotalSize,
            }).ToArray());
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
                    ["nicStr"] = string.Join(", ", nics.Select(i => i.description + i.speedStr)),
                    ["nicHasLowSpeed"] = nics.Any(i => i.speed > 0 && i.speed <= 100 * 1000 * 1000),
                    ["versionApp"] = "stand-in",
                    ["windowsVersion"] = os,
                    ["rdpPort"] = 3389,
                    ["vncPort"] = 5900,
                    ["dumpFileCount"] = Directory.GetFiles(state.dumpsFolder).Length,
                    ["writebackDiskFreeSize"] = disk?.AvailableFreeSpace ?? 0,
                    ["writebackDiskTotalSize"] = disk?.TotalSize ?? 0,
                    ["diskPerfDatas"] = diskPerfDatas.DeepClone(),
                    ["volumeSizes"] = volumeSizes.DeepClone(),
                });
            }
            foreach (var client in store["clients"]?.AsArray().OfType<JsonObject>() ?? new JsonObject[0])
            {
                var number = (int)client["number"];
                var serverId = ((string)client["_primaryServerId"] ?? (string)servers.FirstOrDefault()?["_id"])?.ToUpperInvariant();
                if (serverId != null) statuses.Add(new JsonObject
                {
                    ["number"] = number,
                    ["fromModule"] = true,
                    ["connectedServerId"] = serverId,
                    ["diskReadSpeed"] = figures.readSpeed,
                    ["diskWriteSpeed"] = figures.writeSpeed,
                    ["diskReadBytes"] = figures.readBytes,
                    ["diskWriteBytes"] = figures.writeBytes,
                });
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
                    ["diskPerfDatas"] = diskPerfDatas.DeepClone(),
                    ["baseboard"] = board,
                    ["nics"] = nicsJson.DeepClone(),
                    // Every client boots from its server, never from an SSD of its own.
                    ["isSsdBoot"] = false,
                    ["isEfi"] = OperatingSystem.IsLinux() ? Directory.Exists("/sys/firmware/efi") : null,
                });
            }
            link.send(PacketCommon.Id.StatusResponse, new JsonObject { ["groupId"] = (string)store["_id"], ["statuses"] = statuses });
        }

        /// <summary>
        /// This machine's figures at one StatusRequest.
        /// </summary>
        private class Figures
        {
            public double cpuUsage;
            public long totalKb;
            public long freeKb;
            public long readBytes;
            public long writeBytes;
            public int readSpeed;
            public int writeSpeed;
            public List<int> idleTimes = new List<int>();
            public List<int> queueLengths = new List<int>();
        }

        /// <summary>
        /// CPU use in percent since the last call, memory in KB, and per disk the bytes read and
        /// written, their speed, the idle time in percent and the queue length since the last call,
        /// from /proc where there is one.
        /// </summary>
        private Figures machine()
        {
            var figures = new Figures();
            try
            {
                var stat = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
                if (lastStat != null)
                {
                    var total = stat.Sum() - lastStat.Sum();
                    var idle = stat[3] - lastStat[3];
                    figures.cpuUsage = total > 0 ? 100.0 * (total - idle) / total : 0;
                }
                lastStat = stat;
                var memInfo = File.ReadLines("/proc/meminfo").Select(i => i.Split(':')).ToDictionary(i => i[0], i => long.Parse(i[1].Trim().Split(' ')[0]));
                figures.totalKb = memInfo["MemTotal"];
                figures.freeKb = memInfo.TryGetValue("MemAvailable", out var available) ? available : memInfo["MemFree"];
                diskFigures(figures);
            }
            catch
            {
                figures.totalKb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024;
            }
            return figures;
        }

        /// <summary>
        /// The disks that disks() lists, from /proc/diskstats: sectors of 512 bytes read (5) and
        /// written (9), I/Os in progress (11) and milliseconds busy (12).
        /// </summary>
        private void diskFigures(Figures figures)
        {
            var now = DateTime.UtcNow;
            var elapsedMs = (now - lastDiskTime).TotalMilliseconds;
            lastDiskTime = now;
            var stats = new Dictionary<string, long[]>();
            var names = disks().Select(Path.GetFileName).ToHashSet();
            foreach (var line in File.ReadLines("/proc/diskstats"))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!names.Contains(fields[2])) continue;
                var stat = stats[fields[2]] = fields.Skip(3).Select(long.Parse).ToArray();
                figures.readBytes += stat[2] * 512;
                figures.writeBytes += stat[6] * 512;
                figures.queueLengths.Add((int)stat[8]);
                if (lastDiskStats.TryGetValue(fields[2], out var last))
                {
                    figures.readSpeed += (int)((stat[2] - last[2]) * 512 * 1000 / elapsedMs);
                    figures.writeSpeed += (int)((stat[6] - last[6]) * 512 * 1000 / elapsedMs);
                    figures.idleTimes.Add(Math.Max(0, 100 - (int)((stat[9] - last[9]) * 100 / elapsedMs)));
                }
                else figures.idleTimes.Add(100);
            }
            lastDiskStats = stats;
        }

        private static string readLine(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

        private static string cpuName() =>
            (File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(i => i.StartsWith("model name"))?.Split(':', 2)[1].Trim() : null)
            ?? RuntimeInformation.ProcessArchitecture + " x" + Environment.ProcessorCount;

        /// <summary>
        /// The board's maker and name from the firmware tables; null where they cannot be read.
        /// </summary>
        private static string baseboard()
        {
            var name = $"{readLine("/sys/class/dmi/id/board_vendor")} {readLine("/sys/class/dmi/id/board_name")}".Trim();
            return name.Length > 0 ? name : null;
        }

        /// <summary>
        /// The network adapters that are up and have a hardware address, with their speed in bits
        /// per second where it is known.
        /// </summary>
        private List<Nic> nics() => adapters().Select(i => new Nic
        {
            description = i.Description,
            physicalAddress = i.GetPhysicalAddress().ToString(),
            speed = linkSpeed(i),
        }).ToList();

        private static IEnumerable<NetworkInterface> adapters() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.GetPhysicalAddress().GetAddressBytes().Length == 6);

        /// <summary>
        /// On Linux the kernel's figure in Mbit/s, where -1 (read by .NET as 4294967295) means
        /// unknown; 0 when unknown.
        /// </summary>
        private static long linkSpeed(NetworkInterface adapter)
        {
            if (!OperatingSystem.IsLinux()) return Math.Max(0, adapter.Speed);
            try
            {
                return int.TryParse(readLine($"/sys/class/net/{adapter.Name}/speed"), out var mbps) && mbps > 0 ? mbps * 1000000L : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Every drive as [free, total] bytes.
        /// </summary>
        private static JsonObject volumes() =>
            new JsonObject(drives().Select(i => new KeyValuePair<string, JsonNode>(i.Key.ToString(), new JsonArray(i.Value.AvailableFreeSpace, i.Value.TotalSize))));

        /// <summary>
        /// The disks of /sys/block with a device behind them, by name; none where there is no
        /// /sys/block.
        /// </summary>
        private static string[] disks() => Directory.Exists("/sys/block")
            ? Directory.GetDirectories("/sys/block").Where(i => Directory.Exists(Path.Combine(i, "device"))).OrderBy(i => i, StringComparer.Ordinal).ToArray()
            : new string[0];

        private static string model(string disk) => readLine(Path.Combine(disk, "device", "model")) ?? Path.GetFileName(disk);

        /// <summary>
        /// A disk's or partition's size in bytes from its count of 512-byte sectors.
        /// </summary>
        private static long size(string directory) => long.Parse(readLine(Path.Combine(directory, "size"))) * 512;

        /// <summary>
        /// The disks: model and size.
        /// </summary>
        private static string physicalDrivesStr() =>
            Directory.Exists("/sys/block") ? string.Join(", ", disks().Select(i => $"{model(i)} ({wCommon.byteSizeToString(size(i))})")) : null;

        /// <summary>
        /// The disks as wDiskInfo.PhysicalDrive, in their order, with their partitions; a partition
        /// mounted at the root of a drive that drives() reports has that drive as its logical drive.
        /// </summary>
        private static JsonArray physicalDrives()
        {
            var roots = drives().ToDictionary(i => i.Value.RootDirectory.FullName, i => i.Key);
            var mounts = File.Exists("/proc/mounts") ? File.ReadLines("/proc/mounts").Select(i => i.Split(' ')).Where(i => i.Length > 2 && roots.ContainsKey(i[1])).ToList() : new List<string[]>();
            var list = new JsonArray();
            foreach (var (disk, index) in disks().Select((i, n) => (i, n)))
            {
                var partitions = new JsonArray();
                var partitionDirectories = Directory.GetDirectories(disk).Where(i => File.Exists(Path.Combine(i, "partition"))).OrderBy(i => int.Parse(readLine(Path.Combine(i, "partition"))));
                foreach (var (partition, partitionIndex) in partitionDirectories.Select((i, n) => (i, n)))
                {
                    var item = new JsonObject { ["index"] = partitionIndex, ["size"] = size(partition) };
                    var mount = mounts.FirstOrDefault(i => i[0] == "/dev/" + Path.GetFileName(partition));
                    if (mount != null)
                        item["logicalDrive"] = new JsonObject { ["deviceId"] = roots[mount[1]] + ":", ["fileSystem"] = mount[2], ["volumeName"] = mount[1] };
                    partitions.Add(item);
                }
                var serialNumber = readLine(Path.Combine(disk, "serial")) ?? readLine(Path.Combine(disk, "device", "serial"));
                list.Add(new JsonObject
                {
                    ["index"] = index,
                    ["model"] = model(disk),
                    ["serialNumber"] = string.IsNullOrEmpty(serialNumber) ? null : serialNumber,
                    ["size"] = size(disk),
                    ["partitions"] = partitions,
                });
            }
            return list;
        }
        #endregion Status

        #region Clients
        /// <summary>
        /// The same hardware for every client of the store, by its number.
        /// </summary>
        private JsonObject clientSpecs(string groupId)
        {
            JsonObject store;
            lock (state) store = state.store(groupId)?.DeepClone().AsObject();
            var spec = new JsonObject
            {
                ["baseboard"] = baseboard(),
                ["cpuStrOnly"] = cpuName(),
                ["memoryStrOnly"] = (lastFigures.totalKb / 1024.0 / 1024.0).ToString("N0"),
                ["nicStrOnly"] = string.Join(Environment.NewLine, nics().Select(i => i.description + i.speedStr)),
                ["physicalDrivesStr"] = physicalDrivesStr(),
            };
            var specs = new JsonObject();
            foreach (var client in store?["clients"]?.AsArray().OfType<JsonObject>() ?? new JsonObject[0])
                specs[((int)client["number"]).ToString()] = spec.DeepClone();
            return specs;
        }

        /// <summary>
        /// This machine's adapters with an IPv4 address, as the PCs that collecting clients finds.
        /// </summary>
        private static JsonArray adapterClients()
        {
            var clients = new JsonArray();
            foreach (var adapter in adapters())
            {
                var properties = adapter.GetIPProperties();
                var address = properties.UnicastAddresses.FirstOrDefault(i => i.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null) continue;
                clients.Add(new JsonObject
                {
                    ["mac"] = adapter.GetPhysicalAddress().ToString(),
                    ["addressIp"] = wCommon.ipAddressToIpUInt(address.Address),
                    ["netmaskIp"] = wCommon.ipAddressToIpUInt(address.IPv4Mask),
                    ["gatewayIp"] = wCommon.ipAddressToIpUInt(properties.GatewayAddresses.FirstOrDefault(i => i.Address.AddressFamily == AddressFamily.InterNetwork)?.Address),
                    ["comment"] = adapter.Description,
                });
            }
            return clients;
        }
        #endregion Clients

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
