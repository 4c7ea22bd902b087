// CentralService (stand-in): the HTTP routes under /Manager/ and /Home/ that TalveVel calls.
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace CentralService
{
    public class HttpService
    {
        private readonly State state;
        private readonly HttpListener listener = new HttpListener();

        public HttpService(State state, int port)
        {
            this.state = state;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public async Task run()
        {
            listener.Start();
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => handle(context));
            }
        }

        /// <summary>
        /// The servers' own HTTP port (PacketCommon.portNumberForServerHttp) on 127.0.0.1: GET
        /// /Dump/{file} gives a file of the dumps folder.
        /// </summary>
        public static async Task serveDumps(State state)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{ObvaZa.PacketCommon.portNumberForServerHttp}/Dump/");
            listener.Start();
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = Path.Combine(state.dumpsFolder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
                if (context.Request.HttpMethod == "GET" && File.Exists(path))
                {
                    context.Response.ContentType = "application/octet-stream";
                    var bytes = File.ReadAllBytes(path);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
            }
        }

        private class Request
        {
            public string path;
            public NameValueCollection form;
            public JsonObject json;
            public NameValueCollection headers;
            public string callerId;
            public string field(string name) => form[name];
        }

        private void handle(HttpListenerContext context)
        {
            HttpStatusCode status;
            byte[] answer = null;
            try
            {
                var body = readBody(context.Request);
                var isJson = context.Request.ContentType?.StartsWith("application/json") == true;
                var text = Encoding.UTF8.GetString(body);
                var request = new Request
                {
                    path = context.Request.Url.AbsolutePath,
                    form = HttpUtility.ParseQueryString(isJson ? "" : text),
                    json = isJson ? JsonNode.Parse(text)?.AsObject() : null,
                    headers = context.Request.Headers,
                };
                lock (state)
                {
                    var auth = request.form["auth"] ?? request.headers["__auth"];
                    if (auth != null) state.auths.TryGetValue(auth, out request.callerId);
                    (status, answer) = route(request);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                status = HttpStatusCode.InternalServerError;
            }
            context.Response.StatusCode = (int)status;
            if (answer != null) context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private static byte[] readBody(HttpListenerRequest request)
        {
            using var memory = new MemoryStream();
            request.InputStream.CopyTo(memory);
            var bytes = memory.ToArray();
            // ClientAddModify sends its JSON gzipped.
            if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
            {
                using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
                using var plain = new MemoryStream();
                gzip.CopyTo(plain);
                bytes = plain.ToArray();
            }
            return bytes;
        }

        private static (HttpStatusCode, byte[]) ok() => (HttpStatusCode.OK, null);

        private static (HttpStatusCode, byte[]) encrypted(JsonNode json) =>
            (HttpStatusCode.OK, Program.encDec.encryptAndCompressUTF8(json.ToJsonString(), Program.password));

        private static (HttpStatusCode, byte[]) page(string title) =>
            (HttpStatusCode.OK, Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1><p>CentralService stand-in.</p></body></html>"));

        private static string decrypt(string hex) => string.IsNullOrEmpty(hex) ? null : Program.encDec.decrypt(hex, Program.password);

        private (HttpStatusCode, byte[]) route(Request request)
        {
            switch (request.path)
            {
                case "/Home/History": return page("업데이트 내역");
                case "/Home/Term": return page("이용 약관");
                case "/Manager/Login": return login(request);
                case "/Manager/ManagerRegister": return managerRegister(request);
            }
            if (request.callerId == null) return (HttpStatusCode.Unauthorized, null);
            switch (request.path)
            {
                case "/Manager/StoreGetList": return encrypted(state.stores);
                case "/Manager/ManagerGetList": return managerGetList();
                case "/Manager/ManagerModify": return managerModify(request);
                case "/Manager/ManagerDelete": return managerDelete(request, false);
                case "/Manager/ManagerDeleteCompletely": return managerDelete(request, true);
                case "/Manager/StoreRegister": return storeRegister(request);
                case "/Manager/StoreDelete": return storeDelete(request, false);
                case "/Manager/StoreDeleteCompletely": return storeDelete(request, true);
                case "/Manager/StoreModify1":
                case "/Manager/StoreModify2":
                case "/Manager/StoreModify3":
                case "/Manager/StoreModifyMemo": return storeModify(request);
                case "/Manager/ServerAddModify": return serverAddModify(request);
                case "/Manager/ServerDelete": return removeFromStore(request, "servers", "_serverIds", i => (string)i["_id"]);
                case "/Manager/DiskAddModify": return diskAddModify(request);
                case "/Manager/DiskDelete": return removeFromStore(request, "disks", "diskKeys", i => ((long)i["key"]).ToString());
                case "/Manager/DiskMemoModify": return diskMemoModify(request);
                case "/Manager/ClientAddModify": return clientAddModify(request);
                case "/Manager/LogGetDateList": return logGetDateList(request);
                case "/Manager/LogGetList": return logGetList(request);
            }
            return (HttpStatusCode.NotFound, null);
        }

        #region Managers
        private (HttpStatusCode, byte[]) login(Request request)
        {
            var id = decrypt(request.field("id"))?.ToLowerInvariant();
            var manager = state.manager(id);
            if (manager == null || (long)manager["deletedDate"] != 0 || (string)manager["pw"] != decrypt(request.field("pw")))
                return (HttpStatusCode.Unauthorized, null);
            var auth = State.newId(16);
            state.auths[auth] = id;
            manager["lastLoginDate"] = DateTime.UtcNow.Ticks;
            state.log(id, "로그인");
            return encrypted(new JsonObject { ["auth"] = auth, ["isAdmin"] = (bool?)manager["isAdmin"] ?? false });
        }

        private (HttpStatusCode, byte[]) managerGetList()
        {
            var list = new JsonArray();
            foreach (var i in state.managers.OfType<JsonObject>())
            {
                var manager = i.DeepClone().AsObject();
                manager.Remove("pw");
                manager["bossName"] = (string)state.manager((string)i["_bossId"])?["name"];
                list.Add(manager);
            }
            return encrypted(list);
        }

        private static JsonArray ids(string text) =>
            new JsonArray((text ?? "").Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).Select(i => (JsonNode)i).ToArray());

        /// <summary>
        /// A new manager: under the signed-in one (RegisterAnother) or on its own (RegisterMe).
        /// </summary>
        private (HttpStatusCode, byte[]) managerRegister(Request request)
        {
            var id = decrypt(request.field("_id"))?.ToLowerInvariant();
            var bossId = decrypt(request.field("_bossId"));
            if (string.IsNullOrEmpty(id)) return (HttpStatusCode.BadRequest, null);
            if (bossId != null && (request.callerId == null || !state.mayManage(request.callerId, bossId))) return (HttpStatusCode.Unauthorized, null);
            if (state.manager(id) != null) return (HttpStatusCode.Conflict, null);
            state.managers.Add(new JsonObject
            {
                ["_id"] = id,
                ["_bossId"] = bossId,
                ["name"] = request.field("name"),
                ["tel"] = request.field("tel"),
                ["pw"] = decrypt(request.field("pw")) ?? "",
                ["type"] = int.Parse(request.field("type") ?? "0"),
                ["isAdmin"] = false,
                ["registerDate"] = DateTime.UtcNow.Ticks,
                ["lastLoginDate"] = 0L,
                ["deletedDate"] = 0L,
                ["syravanIds"] = ids(decrypt(request.field("nsmIds"))),
            });
            state.log(request.callerId ?? id, $"관리자 등록: {id}");
            return ok();
        }

        private (HttpStatusCode, byte[]) managerModify(Request request)
        {
            var id = decrypt(request.field("_newId"));
            var manager = state.manager(id);
            if (manager == null || !state.mayManage(request.callerId, id)) return (HttpStatusCode.Unauthorized, null);
            manager["name"] = request.field("name");
            manager["tel"] = request.field("tel");
            if (id != request.callerId) manager["type"] = int.Parse(request.field("type") ?? "0");
            manager["syravanIds"] = ids(decrypt(request.field("nsmIds")));
            // An empty password leaves the password as it is.
            var pw = decrypt(request.field("newPw"));
            if (!string.IsNullOrEmpty(pw)) manager["pw"] = pw;
            state.log(request.callerId, $"관리자 수정: {id}");
            return ok();
        }

        private (HttpStatusCode, byte[]) managerDelete(Request request, bool completely)
        {
            var id = decrypt(request.field("_managerId"));
            var manager = state.manager(id);
            if (manager == null) return (HttpStatusCode.NotFound, null);
            if (id == request.callerId || !state.mayManage(request.callerId, id)) return (HttpStatusCode.Conflict, null);
            if (completely)
            {
                var subtree = state.subtree(id);
                foreach (var i in state.managers.OfType<JsonObject>().Where(i => subtree.Contains((string)i["_id"])).ToList()) state.managers.Remove(i);
            }
            else manager["deletedDate"] = DateTime.UtcNow.Ticks;
            state.log(request.callerId, (completely ? "관리자 완전 삭제: " : "관리자 삭제: ") + id);
            return ok();
        }
        #endregion Managers

        #region Stores
        private (HttpStatusCode, byte[]) storeRegister(Request request)
        {
            var json = request.json;
            var store = new JsonObject
            {
                ["_id"] = State.newId(12),
                ["_managerId"] = (string)json["_managerId"],
                ["name"] = (string)json["name"],
                ["type"] = (int)json["type"],
                ["registerDate"] = DateTime.UtcNow.Ticks,
                ["deletedDate"] = 0L,
                ["clientCount"] = 0,
                ["clientLicenseCount"] = (int)json["clientLicenseCount"],
                ["clientLicenseType"] = (int)json["clientLicenseType"],
                ["writebackResetTimer"] = 600,
                ["servers"] = new JsonArray(),
                ["disks"] = new JsonArray(),
                ["clients"] = new JsonArray(),
            };
            state.stores.Add(store);
            state.log(request.callerId, $"매장 등록: {store["name"]}");
            return ok();
        }

        private (HttpStatusCode, byte[]) storeDelete(Request request, bool completely)
        {
            foreach (var id in request.form.GetValues("_storeIds") ?? new string[0])
            {
                var store = state.store(id);
                if (store == null) continue;
                if (completely) state.stores.Remove(store);
                else store["deletedDate"] = DateTime.UtcNow.Ticks;
                state.log(request.callerId, (completely ? "매장 완전 삭제: " : "매장 삭제: ") + store["name"]);
            }
            return ok();
        }

        /// <summary>
        /// StoreModify1, 2, 3 and Memo: copies the fields given with the store's _id.
        /// </summary>
        private (HttpStatusCode, byte[]) storeModify(Request request)
        {
            var store = state.store((string)request.json["_id"]);
            if (store == null) return (HttpStatusCode.NotFound, null);
            foreach (var i in request.json.Where(i => i.Key != "_id")) store[i.Key] = i.Value?.DeepClone();
            state.log(request.callerId, $"매장 수정: {store["name"]} ({request.path.Substring("/Manager/".Length)})");
            return ok();
        }

        private JsonObject headerStore(Request request) => state.store(request.headers["__storeId"]);

        private (HttpStatusCode, byte[]) serverAddModify(Request request)
        {
            var store = headerStore(request);
            if (store == null) return (HttpStatusCode.NotFound, null);
            var json = request.json;
            var id = ((string)json["id"])?.ToUpperInvariant();
            var servers = store["servers"].AsArray();
            var server = servers.OfType<JsonObject>().FirstOrDefault(i => ((string)i["_id"])?.ToUpperInvariant() == id);
            if (server == null)
            {
                if (request.headers["__type"] != "Add") return (HttpStatusCode.NotFound, null);
                servers.Add(server = new JsonObject { ["_id"] = id, ["lastOpenedIpUInt"] = 0L });
            }
            server["name"] = (string)json["name"];
            server["type"] = (string)json["type"];
            server["bindIp"] = (long)json["bindIp"];
            server["isDisabled"] = (bool?)json["isDisabled"] ?? false;
            state.log(request.callerId, $"서버 {request.headers["__type"]}: {store["name"]} / {server["name"]}");
            return ok();
        }

        private (HttpStatusCode, byte[]) diskAddModify(Request request)
        {
            var store = headerStore(request);
            if (store == null) return (HttpStatusCode.NotFound, null);
            var disks = store["disks"].AsArray();
            foreach (var i in request.json["disks"].AsArray().OfType<JsonObject>())
            {
                var disk = disks.OfType<JsonObject>().FirstOrDefault(j => (long)j["key"] == (long)i["key"]);
                if (disk == null) disks.Add(disk = new JsonObject());
                foreach (var j in i) disk[j.Key] = j.Value?.DeepClone();
            }
            state.log(request.callerId, $"디스크 {request.headers["__type"]}: {store["name"]}");
            return ok();
        }

        /// <summary>
        /// ServerDelete and DiskDelete: removes the items whose keys the form repeats.
        /// </summary>
        private (HttpStatusCode, byte[]) removeFromStore(Request request, string listName, string field, Func<JsonObject, string> key)
        {
            var store = state.store(request.field("_storeId"));
            if (store == null) return (HttpStatusCode.NotFound, null);
            var keys = (request.form.GetValues(field) ?? new string[0]).Select(i => i.ToUpperInvariant()).ToHashSet();
            var list = store[listName].AsArray();
            foreach (var i in list.OfType<JsonObject>().Where(i => keys.Contains(key(i).ToUpperInvariant())).ToList()) list.Remove(i);
            state.log(request.callerId, $"{listName} 삭제: {store["name"]} ({string.Join(", ", keys)})");
            return ok();
        }

        private (HttpStatusCode, byte[]) diskMemoModify(Request request)
        {
            var disk = state.store(request.field("_storeId"))?["disks"].AsArray().OfType<JsonObject>().FirstOrDefault(i => ((long)i["key"]).ToString() == request.field("diskKey"));
            if (disk == null) return (HttpStatusCode.NotFound, null);
            disk["memo"] = request.field("diskMemo");
            state.log(request.callerId, $"디스크 메모 수정: {disk["key"]}");
            return ok();
        }

        /// <summary>
        /// Add appends the clients sent; Modify replaces the store's client list with them.
        /// </summary>
        private (HttpStatusCode, byte[]) clientAddModify(Request request)
        {
            var store = headerStore(request);
            if (store == null) return (HttpStatusCode.NotFound, null);
            var sent = request.json["clients"].AsArray();
            var clients = request.headers["__type"] == "Add" ? store["clients"] as JsonArray : null;
            if (clients == null) store["clients"] = clients = new JsonArray();
            foreach (var i in sent) clients.Add(i.DeepClone());
            store["clientCount"] = clients.Count;
            state.log(request.callerId, $"클라이언트 {request.headers["__type"]}: {store["name"]} ({sent.Count})");
            return ok();
        }
        #endregion Stores

        #region Logs
        /// <summary>
        /// The days that have logs, as ticks of the local day (timezone minutes east of UTC).
        /// </summary>
        private (HttpStatusCode, byte[]) logGetDateList(Request request)
        {
            var offset = TimeSpan.FromMinutes(int.Parse(request.field("timezone") ?? "0"));
            var days = state.logs.Select(i => (new DateTime((long)i["date"]) + offset).Date.Ticks).Distinct().OrderByDescending(i => i);
            return encrypted(new JsonArray(days.Select(i => (JsonNode)i).ToArray()));
        }

        private (HttpStatusCode, byte[]) logGetList(Request request)
        {
            var from = long.Parse(request.field("utcDate") ?? "0");
            var to = from + TimeSpan.TicksPerDay;
            return encrypted(new JsonArray(state.logs.Where(i => (long)i["date"] >= from && (long)i["date"] < to).Select(i => i.DeepClone()).ToArray()));
        }
        #endregion Logs
    }
}
