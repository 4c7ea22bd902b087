// CentralService: the stand-in for TalveVel's central web service, written for this project.
// It serves the /Manager/ and /Home/ routes that the program calls on 127.0.0.1 (HTTP) and the
// wmsc link on 127.0.0.1:50724, keeps its state in a JSON data file, and plays the store servers
// and client PCs with the figures of this machine. It boots, reboots and formats nothing: such
// commands are only recorded in its log.
//
// Usage: CentralService [data folder] [HTTP port]   (defaults: ./CentralServiceData, 80)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using norveRio;

namespace CentralService
{
    public static class Program
    {
        /// <summary>
        /// The same settings and password as App.encDecHttp and App.encDecPasswordHttp.
        /// </summary>
        public static readonly wEncDec encDec = new wEncDec(50724);
        public const string password = "TalveVel.Manager";

        public static async Task Main(string[] args)
        {
            var state = new State(args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "CentralServiceData"));
            var httpPort = args.Length > 1 ? int.Parse(args[1]) : 80;
            Console.WriteLine($"CentralService: data {state.file}, HTTP 127.0.0.1:{httpPort}, wmsc 127.0.0.1:{ObvaZa.PacketCommon.portNumberForWeb}, dumps 127.0.0.1:{ObvaZa.PacketCommon.portNumberForServerHttp}");
            await Task.WhenAll(new HttpService(state, httpPort).run(), new WmscService(state).run(), HttpService.serveDumps(state));
        }
    }

    /// <summary>
    /// The managers, stores (with servers, disks and clients) and logs, in member names and number
    /// forms that the program's JSON reader takes. Every change is written to the data file.
    /// </summary>
    public class State
    {
        public readonly string file;
        public readonly string dumpsFolder;
        public readonly string logsFolder;
        public JsonObject root;
        public readonly Dictionary<string, string> auths = new Dictionary<string, string>();

        public State(string folder)
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "data.json");
            dumpsFolder = Directory.CreateDirectory(Path.Combine(folder, "dumps")).FullName;
            logsFolder = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
            if (!File.Exists(file)) File.Copy(Path.Combine(AppContext.BaseDirectory, "seed.json"), file);
            root = JsonNode.Parse(File.ReadAllText(file)).AsObject();
        }

        public JsonArray managers => root["managers"].AsArray();
        public JsonArray stores => root["stores"].AsArray();
        public JsonArray logs => root["logs"].AsArray();

        public JsonObject manager(string id) => managers.OfType<JsonObject>().FirstOrDefault(i => (string)i["_id"] == id);
        public JsonObject store(string id) => stores.OfType<JsonObject>().FirstOrDefault(i => string.Equals((string)i["_id"], id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Writes the data file and reads it back, so that every number can be read as any type.
        /// </summary>
        public void save()
        {
            var text = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(file, text);
            root = JsonNode.Parse(text).AsObject();
        }

        /// <summary>
        /// Adds a log entry (from 127.0.0.1) and saves.
        /// </summary>
        public void log(string managerId, string message)
        {
            logs.Add(new JsonObject
            {
                ["_id"] = newId(12),
                ["date"] = DateTime.UtcNow.Ticks,
                ["ip"] = 2130706433L,
                ["_managerId"] = managerId,
                ["managerName"] = managerId != null ? (string)manager(managerId)?["name"] : "wmsc",
                ["message"] = message,
            });
            save();
        }

        public static string newId(int bytes)
        {
            var b = new byte[bytes];
            Random.Shared.NextBytes(b);
            return wCommon.bytesToHexString(b);
        }

        /// <summary>
        /// The manager and every manager below it.
        /// </summary>
        public HashSet<string> subtree(string managerId)
        {
            var ids = new HashSet<string> { managerId };
            for (var added = true; added;)
            {
                added = false;
                foreach (var i in managers.OfType<JsonObject>())
                    if (ids.Contains((string)i["_bossId"]) && ids.Add((string)i["_id"])) added = true;
            }
            return ids;
        }

        public bool mayManage(string callerId, string targetId) =>
            (bool?)manager(callerId)?["isAdmin"] == true || subtree(callerId).Contains(targetId);
    }
}
