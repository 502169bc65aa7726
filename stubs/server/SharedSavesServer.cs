// Stand-in for the group's shared-saves server, which is not on this machine: a small HttpListener
// server on 127.0.0.1, written from the client's calls. It does the real work those calls need
// (pairing with an access code, tokens, world locks with leases, versions, stored saves, resumable
// uploads checked by SHA-256) and keeps its state and saves in a data folder. It is not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace VelnoRia.SaveSync.Stubs
{
    public class SharedSavesServer
    {
        public class World { public string Id, Name, Hash, LockClient, LockLabel, Lease; public long Version, Size; public DateTime Beat; }
        public class Store { public Dictionary<string, string> Tokens = new Dictionary<string, string>(), Labels = new Dictionary<string, string>(), Leases = new Dictionary<string, string>(); public List<World> Worlds = new List<World>(); }
        class PairRequest { public string Id, Secret, Code, Device, Token, ClientId; }
        class Upload { public string Id, Client, World, Mode, Hash, Lease; public long BaseVersion, Size; public HashSet<int> Received = new HashSet<int>(); public object Result; }
        class Refused : Exception { public int Status; public Refused(int status, string message) : base(message) { Status = status; } }

        public const int ChunkSize = 1024 * 1024;
        public readonly string Url, Data;
        readonly string account, accessCode; readonly TimeSpan leaseTime;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, PairRequest> pairs = new Dictionary<string, PairRequest>();
        readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        readonly Store store = new Store();

        public SharedSavesServer(int port, string data, string account, string accessCode, IEnumerable<KeyValuePair<string, string>> worlds, TimeSpan leaseTime)
        {
            Url = "http://127.0.0.1:" + port + "/"; Data = Path.GetFullPath(data); this.account = account; this.accessCode = accessCode; this.leaseTime = leaseTime;
            string file = Path.Combine(Data, "state.json");
            if (File.Exists(file)) store = json.Deserialize<Store>(File.ReadAllText(file));
            foreach (var w in worlds) if (!store.Worlds.Any(x => x.Id == w.Key)) store.Worlds.Add(new World { Id = w.Key, Name = w.Value });
            listener.Prefixes.Add(Url);
        }
        public void Start() { Directory.CreateDirectory(Data); listener.Start(); new Thread(() => { while (listener.IsListening) { HttpListenerContext context; try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; } Handle(context); } }) { IsBackground = true }.Start(); }
        public void Stop() { listener.Close(); }

        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "port", "5127" }, { "data", "shared-saves-data" }, { "name", "Speler" }, { "code", "velnoria" }, { "lease", "120" } };
            var worlds = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < args.Length; i += 2) { string key = args[i].TrimStart('-'), value = args[i + 1]; if (key == "world") { string[] parts = value.Split(new[] { '=' }, 2); worlds.Add(new KeyValuePair<string, string>(parts[0], parts.Length > 1 ? parts[1] : parts[0])); } else options[key] = value; }
            var server = new SharedSavesServer(int.Parse(options["port"]), options["data"], options["name"], options["code"], worlds, TimeSpan.FromSeconds(double.Parse(options["lease"])));
            server.Start();
            Console.WriteLine("Stand-in server op " + server.Url + " (data: " + server.Data + ", toegangscode: " + options["code"] + ")");
            Thread.Sleep(Timeout.Infinite);
        }

        static string Id() { return Guid.NewGuid().ToString("N"); }
        static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2"))); }
        static string Hash(byte[] bytes) { return Hash(new MemoryStream(bytes)); }
        static string HashFile(string file) { using (FileStream stream = File.OpenRead(file)) return Hash(stream); }
        void Save() { File.WriteAllText(Path.Combine(Data, "state.json"), json.Serialize(store)); }
        string SaveFile(World w, long version) { return Path.Combine(Data, "worlds", w.Id, "v" + version + ".db"); }
        /// <summary>
        /// A lease that has had no heartbeat for the lease time lapses here and frees the lock.
        /// </summary>
        bool Live(World w) { if (w.Lease != null && DateTime.UtcNow - w.Beat >= leaseTime) { Free(w); Save(); } return w.Lease != null; }
        object Describe(World w) { return new Dictionary<string, object> { { "id", w.Id }, { "name", w.Name }, { "version", w.Version }, { "latest", w.Hash == null ? null : new { hash = w.Hash, size = w.Size } }, { "lock", Live(w) ? new { clientId = w.LockClient, label = w.LockLabel } : null } }; }
        void Free(World w) { w.Lease = w.LockClient = w.LockLabel = null; }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request; int status = 200; object reply; string html = null;
            try
            {
                string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
                byte[] body; using (var memory = new MemoryStream()) { request.InputStream.CopyTo(memory); body = memory.ToArray(); }
                if (path[0] == "pair") { html = Approve(request, body); reply = null; }
                else if (path.Length == 3 && path[1] == "pair") reply = Pairing(path[2], json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)));
                else
                {
                    string token = (request.Headers["Authorization"] ?? "").Replace("Bearer ", ""), client;
                    if (!store.Tokens.TryGetValue(token, out client)) throw new Refused(401, "Deze pc is niet (meer) gekoppeld. Koppel hem opnieuw.");
                    if (path[1] == "uploads") reply = Chunks(client, path, request, body);
                    else if (request.HttpMethod == "GET" && path.Length == 4 && path[3] == "save") { Download(context.Response, path[2], request.QueryString["version"]); return; }
                    else reply = Api(client, path, body.Length == 0 ? null : json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)));
                }
            }
            catch (Refused refused) { status = refused.Status; reply = new { error = refused.Message }; }
            catch (Exception error) { status = 400; reply = new { error = "Ongeldig verzoek: " + error.Message }; }
            if (html != null) Send(context.Response, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
            else Send(context.Response, status, "application/json", Encoding.UTF8.GetBytes(json.Serialize(reply)));
        }
        static void Send(HttpListenerResponse response, int status, string type, byte[] bytes) { response.StatusCode = status; response.ContentType = type; response.ContentLength64 = bytes.Length; response.OutputStream.Write(bytes, 0, bytes.Length); response.Close(); }

        /// <summary>
        /// The approval page the pairing URL points at: the request whose code the client shows is
        /// approved when the account's access code is given with it.
        /// </summary>
        string Approve(HttpListenerRequest request, byte[] body)
        {
            if (request.HttpMethod == "GET") return "<html><body><h1>VelnoRia: pc bevestigen</h1><form method='post'>Code uit SaveSync: <input name='code'> Toegangscode: <input name='access' type='password'> <button>Bevestigen</button></form></body></html>";
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            PairRequest pair = pairs.Values.FirstOrDefault(p => p.Code == (form["code"] ?? "").Trim().ToUpperInvariant() && p.Token == null);
            if (pair == null) throw new Refused(404, "Onbekende of al bevestigde koppelcode.");
            if (form["access"] != accessCode) throw new Refused(403, "Onjuiste toegangscode.");
            pair.ClientId = Id(); pair.Token = Id() + Id(); store.Tokens[pair.Token] = pair.ClientId; store.Labels[pair.ClientId] = pair.Device; Save();
            return "<html><body><h1>Pc '" + HttpUtility.HtmlEncode(pair.Device) + "' gekoppeld.</h1></body></html>";
        }
        object Pairing(string step, Dictionary<string, object> body)
        {
            if (step == "start") { var pair = new PairRequest { Id = Id(), Secret = Id(), Code = Id().Substring(0, 6).ToUpperInvariant(), Device = (string)body["deviceName"] }; pairs[pair.Id] = pair; return new { id = pair.Id, secret = pair.Secret, code = pair.Code, url = Url + "pair" }; }
            PairRequest found; if (step != "poll" || !pairs.TryGetValue((string)body["id"], out found)) throw new Refused(404, "Onbekend koppelverzoek.");
            if ((string)body["secret"] != found.Secret) throw new Refused(403, "Koppelgeheim klopt niet.");
            if (found.Token == null) return new { approved = false };
            if (body.ContainsKey("ack") && (bool)body["ack"]) pairs.Remove(found.Id);
            return new { approved = true, token = found.Token, clientId = found.ClientId };
        }
        World Find(string id) { World w = store.Worlds.FirstOrDefault(x => x.Id == id); if (w == null) throw new Refused(404, "Onbekende wereld."); return w; }
        object Api(string client, string[] path, Dictionary<string, object> body)
        {
            if (path.Length == 2 && path[1] == "me") return new { name = account };
            if (path.Length == 2 && path[1] == "worlds") return new { worlds = store.Worlds.Select(Describe).ToArray() };
            World w = Find(path[2]);
            if (path.Length == 3) return Describe(w);
            string lease = body != null && body.ContainsKey("lease") ? (string)body["lease"] : null;
            bool ours = Live(w) && w.Lease == lease;
            switch (path[3])
            {
                case "acquire":
                    if (w.Hash == null) throw new Refused(409, "Deze wereld heeft nog geen save. Upload eerst een save.");
                    if (Live(w) && w.LockClient != client) throw new Refused(409, "Deze wereld wordt al gehost door " + w.LockLabel + ".");
                    w.Lease = Id(); w.LockClient = client; w.LockLabel = store.Labels[client]; w.Beat = DateTime.UtcNow; store.Leases[w.Lease] = client + "/" + w.Id; Save();
                    return new { lease = w.Lease, world = Describe(w) };
                case "heartbeat":
                    if (!ours) throw new Refused(409, "De lease is verlopen of niet meer van deze pc.");
                    w.Beat = DateTime.UtcNow; Save(); return new { lease };
                case "unchanged":
                    if (!ours || (string)body["hash"] != w.Hash) throw new Refused(409, "De lease is verlopen of de save is intussen gewijzigd.");
                    Free(w); Save(); return new { hash = w.Hash };
                case "uploads":
                    string key = client + "/" + w.Id + "/" + body["operation"];
                    Upload upload;
                    if (!uploads.TryGetValue(key, out upload))
                    {
                        upload = new Upload { Id = key, Client = client, World = w.Id, Mode = (string)body["mode"], Hash = (string)body["hash"], Size = Convert.ToInt64(body["size"]), Lease = lease, BaseVersion = Convert.ToInt64(body["baseVersion"]) };
                        Allowed(upload, w);
                        upload.Id = Id(); uploads[upload.Id] = upload; uploads[key] = upload;
                    }
                    return new { id = upload.Id, chunkSize = ChunkSize, received = upload.Received.OrderBy(i => i).ToArray(), result = upload.Result };
            }
            throw new Refused(404, "Onbekende route.");
        }
        /// <summary>
        /// lease: only with the live lease on the latest version; manual: not while another client holds
        /// the lock, and only on the latest version; conflict: with a lease this client once held for
        /// the world, however stale.
        /// </summary>
        void Allowed(Upload upload, World w)
        {
            if (upload.Mode == "lease" && (!Live(w) || w.Lease != upload.Lease || upload.BaseVersion != w.Version)) throw new Refused(409, "De lock is niet meer van deze pc of de wereld is intussen gewijzigd.");
            if (upload.Mode == "manual" && ((Live(w) && w.LockClient != upload.Client) || upload.BaseVersion != w.Version)) throw new Refused(409, "De wereld is gereserveerd door " + w.LockLabel + " of intussen gewijzigd.");
            string owner; if (upload.Mode == "conflict" && (upload.Lease == null || !store.Leases.TryGetValue(upload.Lease, out owner) || owner != upload.Client + "/" + w.Id)) throw new Refused(409, "Onbekende lease voor deze wereld.");
            if (upload.Mode != "lease" && upload.Mode != "manual" && upload.Mode != "conflict") throw new Refused(400, "Onbekende uploadmodus.");
        }
        object Chunks(string client, string[] path, HttpListenerRequest request, byte[] body)
        {
            Upload upload; if (path.Length < 4 || !uploads.TryGetValue(path[2], out upload) || upload.Client != client || upload.Id != path[2] || (path[3] != "chunks" && path[3] != "commit")) throw new Refused(404, "Onbekende upload.");
            string folder = Path.Combine(Data, "uploads", upload.Id);
            int count = (int)((upload.Size + ChunkSize - 1) / ChunkSize);
            if (path[3] == "chunks")
            {
                int index = int.Parse(path[4]);
                if (index < 0 || index >= count) throw new Refused(400, "Ongeldig deelnummer.");
                if (request.Headers["X-Chunk-Hash"] != Hash(body)) throw new Refused(400, "De hash van dit deel klopt niet.");
                Directory.CreateDirectory(folder); File.WriteAllBytes(Path.Combine(folder, index.ToString()), body); upload.Received.Add(index); return new { index };
            }
            if (upload.Result != null) return upload.Result;
            if (upload.Received.Count != count) throw new Refused(409, "Nog niet alle delen zijn ontvangen.");
            string file = Path.Combine(folder, "save.db");
            using (FileStream output = File.Create(file)) for (int i = 0; i < count; i++) { byte[] part = File.ReadAllBytes(Path.Combine(folder, i.ToString())); output.Write(part, 0, part.Length); }
            if (new FileInfo(file).Length != upload.Size || HashFile(file) != upload.Hash) throw new Refused(400, "De hash van de upload klopt niet.");
            World w = Find(upload.World);
            if (upload.Mode == "conflict")
            {
                string copy = Path.Combine(Data, "worlds", w.Id, "conflict-" + upload.Id + ".db"); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(file, copy, true);
                upload.Result = new { hash = upload.Hash, version = w.Version, conflictId = upload.Id };
            }
            else
            {
                Allowed(upload, w);
                w.Version++; Directory.CreateDirectory(Path.GetDirectoryName(SaveFile(w, w.Version))); File.Copy(file, SaveFile(w, w.Version), true); w.Hash = upload.Hash; w.Size = upload.Size;
                if (upload.Mode == "lease") Free(w);
                upload.Result = new { hash = upload.Hash, version = w.Version };
            }
            Save(); Directory.Delete(folder, true);
            return upload.Result;
        }
        void Download(HttpListenerResponse response, string world, string version)
        {
            string file = SaveFile(Find(world), long.Parse(version));
            if (!File.Exists(file)) throw new Refused(404, "Deze versie bestaat niet.");
            response.Headers["X-Save-Hash"] = HashFile(file); response.Headers["X-Save-Version"] = version;
            Send(response, 200, "application/octet-stream", File.ReadAllBytes(file));
        }
    }
}
