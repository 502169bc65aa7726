/*
 * Client-side support for syncing a game's SQLite save with an HTTPS server. StateFile keeps
 * per-user state on disk as DPAPI-encrypted JSON and replaces it through a temp file. Api sends
 * JSON requests with a bearer token and turns failed or non-JSON responses into ApiException; it
 * also uploads raw chunks and streams downloads. A download is accepted only after its headers,
 * its file hash and a SQLite integrity check all match. Sqlite talks to the system SQLite library
 * through P/Invoke: Check validates a save file, and Snapshot copies a live database with the
 * online backup API and then checks the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VelnoRia.SaveSync
{
    /// <summary>
    /// Carries the HTTP status code so callers can tell server rejections apart by code rather than
    /// by message text.
    /// </summary>
    public class ApiException : Exception
    {
        public int Status;
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    public static class Json
    {
        /// <summary>
        /// A new serializer per call, with MaxJsonLength raised to 4 * 1024 * 1024 = 4,194,304
        /// characters so larger payloads are not rejected.
        /// </summary>
        static JavaScriptSerializer New() { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }
        public static string Write(object value) { return New().Serialize(value); }
        public static T Read<T>(string text) { return New().Deserialize<T>(text); }
        public static Dictionary<string, object> Object(string text) { return Read<Dictionary<string, object>>(text); }
        /// <summary>
        /// Obj, Num and List index the dictionary directly, so a missing key throws
        /// KeyNotFoundException, while Str and Bool treat a missing key as null or false.
        /// </summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> value, string key) { return (Dictionary<string, object>)value[key]; }
        /// <summary>
        /// Returns null both when the key is absent and when its JSON value is null.
        /// </summary>
        public static string Str(Dictionary<string, object> value, string key) { return value.ContainsKey(key) && value[key] != null ? Convert.ToString(value[key]) : null; }
        /// <summary>
        /// A present key with a JSON null value converts to 0, not an exception.
        /// </summary>
        public static long Num(Dictionary<string, object> value, string key) { return Convert.ToInt64(value[key]); }
        public static bool Bool(Dictionary<string, object> value, string key) { return value.ContainsKey(key) && Convert.ToBoolean(value[key]); }
        public static object[] List(Dictionary<string, object> value, string key) { return ((System.Collections.IEnumerable)value[key]).Cast<object>().ToArray(); }
    }

    /// <summary>
    /// JavaScriptSerializer writes and reads public fields, so these must stay public for the data
    /// to persist with LocalState.
    /// </summary>
    public class Pending { public string World, Name, Lease, BaseHash, Path, Stage, UploadPath, UploadHash, Operation; public long BaseVersion, UploadSize; public bool SawGame; }
    /// <summary>
    /// Paths starts empty so a fresh state needs no null checks; loading from disk replaces it with
    /// the stored map.
    /// </summary>
    public class LocalState { public string Token, ClientId, Label; public bool CloudConfirmed; public Dictionary<string, string> Paths = new Dictionary<string, string>(); public Pending Pending; }
    public class StateFile
    {
        public readonly string Root;
        public LocalState Value;
        /// <summary>
        /// With no state.bin, a default LocalState is used. An existing file is decrypted for the
        /// current Windows user, so a file from another account or machine throws instead of
        /// loading.
        /// </summary>
        public StateFile(string root) { Root = Path.GetFullPath(root); Directory.CreateDirectory(Root); Value = new LocalState(); string file = Path.Combine(Root, "state.bin"); if (File.Exists(file)) { byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser); Value = Json.Read<LocalState>(Encoding.UTF8.GetString(plain)); } }
        /// <summary>
        /// The encrypted bytes are flushed to disk in state.bin.tmp and then swapped in with
        /// File.Replace, or moved on the first save. A crash mid-write leaves the previous
        /// state.bin intact.
        /// </summary>
        public void Save() { string file = Path.Combine(Root, "state.bin"), temp = file + ".tmp"; byte[] plain = Encoding.UTF8.GetBytes(Json.Write(Value)), encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); } if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); }
    }

    public class Api : IDisposable
    {
        public string Token;
        public readonly Uri Base;
        readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Plain HTTP is accepted only for loopback addresses. The TLS 1.2 setting is process-wide
        /// through ServicePointManager and affects other HTTP clients too.
        /// </summary>
        public Api(string url) { Base = new Uri(url); if (Base.Scheme != "https" && !Base.IsLoopback) throw new Exception("SaveSync vereist HTTPS."); http.Timeout = TimeSpan.FromSeconds(100); ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
        /// <summary>
        /// Sends a GET when body is null and a POST with a JSON body otherwise. The parsed JSON
        /// object is returned only for success statuses.
        /// </summary>
        public async Task<Dictionary<string, object>> Request(string route, object body = null)
        {
            using (HttpRequestMessage message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(Base, route)))
            {
                // The Authorization header is added only once a token has been set, so
                // unauthenticated calls can go through the same method.
                if (Token != null) message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
                if (body != null) message.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await http.SendAsync(message))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> result;
                    // Every response, error responses included, must be a JSON object. Anything
                    // else becomes an ApiException carrying the HTTP status.
                    try { result = Json.Object(text); }
                    catch { throw new ApiException((int)response.StatusCode, "De VelnoRia-server gaf geen geldig antwoord. De lock blijft staan."); }
                    // The server's "error" field becomes the message when present; otherwise a
                    // generic text is used.
                    if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, Json.Str(result, "error") ?? "Verzoek mislukt.");
                    return result;
                }
            }
        }
        public async Task Chunk(string id, int index, byte[] bytes)
        {
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, new Uri(Base, "api/uploads/" + id + "/chunks/" + index)))
            {
                message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
                // The per-chunk hash travels in a header so the server can check each chunk on its
                // own.
                message.Headers.TryAddWithoutValidation("X-Chunk-Hash", SaveFiles.Hash(bytes));
                message.Content = new ByteArrayContent(bytes);
                // Error bodies are parsed as JSON to pull out the server's "error" message.
                using (HttpResponseMessage response = await http.SendAsync(message)) if (!response.IsSuccessStatusCode) { string text = await response.Content.ReadAsStringAsync(); Dictionary<string, object> result = Json.Object(text); throw new ApiException((int)response.StatusCode, Json.Str(result, "error")); }
            }
        }
        public async Task Download(string route, string destination, string expectedHash, long version)
        {
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, new Uri(Base, route)))
            {
                message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // to disk instead of buffered in memory.
                using (HttpResponseMessage response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, "De save kon niet worden gedownload.");
                    // The metadata is checked before anything is written. Version is compared as
                    // its decimal string, so version 7 needs the header value exactly "7".
                    if (!response.Headers.Contains("X-Save-Hash") || response.Headers.GetValues("X-Save-Hash").First() != expectedHash || !response.Headers.Contains("X-Save-Version") || response.Headers.GetValues("X-Save-Version").First() != version.ToString()) throw new Exception("De downloadmetadata wijkt af van de gereserveerde versie.");
                    // FileMode.Create truncates any existing destination. Flush(true) forces the
                    // bytes to disk before the hash is computed.
                    using (Stream input = await response.Content.ReadAsStreamAsync()) using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true)) { await input.CopyToAsync(output); output.Flush(true); }
                }
            }
            // The hash is recomputed from the written file rather than trusting the header, and
            // the SQLite check runs only after the hash matches.
            if (SaveFiles.HashFile(destination) != expectedHash) throw new Exception("De downloadhash klopt niet. De lokale wereld is niet vervangen.");
            Sqlite.Check(destination);
        }
        public void Dispose() { http.Dispose(); }
    }

    public class SteamGame : IGame
    {
        /// <summary>
        /// Returns true if at least one process has that name. The Process objects are disposed in
        /// finally to release their handles even if the check throws.
        /// </summary>
        public bool Running { get { Process[] found = Process.GetProcessesByName("ScrapMechanic"); try { return found.Length > 0; } finally { foreach (Process process in found) process.Dispose(); } } }
        /// <summary>
        /// A shell URI only launches through the shell, which is why UseShellExecute is set.
        /// </summary>
        public void Launch() { Process.Start(new ProcessStartInfo("steam://rungameid/387990") { UseShellExecute = true }); }
    }

    public static class Sqlite
    {
        /// <summary>
        /// The SQLite build that ships with Windows, so no native library has to be bundled.
        /// </summary>
        const string Dll = "winsqlite3.dll";
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] name, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_close(IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int size, out IntPtr stmt, IntPtr tail);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr stmt, int column);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr sqlite3_backup_init(IntPtr dest, [MarshalAs(UnmanagedType.LPStr)] string destName, IntPtr source, [MarshalAs(UnmanagedType.LPStr)] string sourceName);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_backup_step(IntPtr backup, int pages);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int sqlite3_backup_finish(IntPtr backup);
        /// <summary>
        /// SQLite's C API reads strings up to a NUL terminator, so one is appended before the bytes
        /// are passed in.
        /// </summary>
        static byte[] Utf8(string text) { return Encoding.UTF8.GetBytes(text + "\0"); }
        /// <summary>
        /// A nonzero return means failure, but SQLite may still hand back a connection on failure;
        /// it is closed here so it does not leak.
        /// </summary>
        static IntPtr Open(string file, int flags) { IntPtr db; if (sqlite3_open_v2(Utf8(file), out db, flags, IntPtr.Zero) != 0) { if (db != IntPtr.Zero) sqlite3_close(db); throw new Exception("De SQLite-save kan niet veilig worden geopend. Sluit Scrap Mechanic volledig af."); } return db; }
        /// <summary>
        /// Copies a NUL-terminated UTF-8 string out of native memory. A null pointer, such as from
        /// a NULL column, gives "".
        /// </summary>
        static string Text(IntPtr p) { if (p == IntPtr.Zero) return ""; int n = 0; while (Marshal.ReadByte(p, n) != 0) n++; byte[] bytes = new byte[n]; Marshal.Copy(p, bytes, 0, n); return Encoding.UTF8.GetString(bytes); }
        /// <summary>
        /// Runs a single statement and returns column 0 of the first row as text, or "" when there
        /// are no rows.
        /// </summary>
        static string Query(IntPtr db, string sql)
        {
            IntPtr stmt; byte[] bytes = Utf8(sql);
            if (sqlite3_prepare_v2(db, bytes, bytes.Length, out stmt, IntPtr.Zero) != 0) throw new Exception("De savecontrole kon niet worden uitgevoerd.");
            // 100 is SQLITE_ROW and 101 is SQLITE_DONE. Any other step result is treated as
            // corruption.
            try { int status = sqlite3_step(stmt); if (status != 100 && status != 101) throw new Exception("De SQLite-save is beschadigd."); return status == 100 ? Text(sqlite3_column_text(stmt, 0)) : ""; }
            finally { sqlite3_finalize(stmt); }
        }
        public static void Check(string file)
        {
            // Files under 4096 bytes are rejected before SQLite ever opens them.
            if (new FileInfo(file).Length < 4096) throw new Exception("De save is leeg of te klein.");
            // Flag 1 is SQLITE_OPEN_READONLY, so validation never modifies the file.
            IntPtr db = Open(file, 1);
            try
            {
                Query(db, "PRAGMA trusted_schema=OFF");
                // The save is accepted only if quick_check reports "ok", both tables exist under
                // any letter case (a count of exactly "2"), and ScriptData has at least one row.
                if (Query(db, "PRAGMA quick_check") != "ok" || Query(db, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND lower(name) IN ('scriptdata','rigidbody')") != "2" || Query(db, "SELECT COUNT(*) FROM ScriptData") == "0") throw new Exception("De Scrap Mechanic-save is beschadigd of bevat geen wereldgegevens.");
            }
            finally { sqlite3_close(db); }
        }
        public static void Snapshot(string source, string destination)
        {
            IntPtr src = Open(source, 1), dst = IntPtr.Zero, backup = IntPtr.Zero;
            try
            {
                // 2 | 4 is read-write plus create, so the destination file is created if it does
                // not exist.
                dst = Open(destination, 2 | 4);
                backup = sqlite3_backup_init(dst, "main", src, "main");
                if (backup == IntPtr.Zero) throw new Exception("Snapshot kon niet worden gestart.");
                int status = 0; Stopwatch timer = Stopwatch.StartNew();
                // Copies 1024 pages per step for up to two minutes. BUSY (5) or LOCKED (6) waits
                // 250 ms and retries, OK (0) continues, and DONE (101) ends the loop.
                while (timer.Elapsed < TimeSpan.FromMinutes(2)) { status = sqlite3_backup_step(backup, 1024); if (status == 101) break; if (status != 0 && status != 5 && status != 6) throw new Exception("Snapshot mislukt."); if (status == 5 || status == 6) Thread.Sleep(250); }
                // If the deadline passes, status still holds the last non-DONE result, which is
                // reported as the source still being locked.
                if (status != 101) throw new Exception("De save is nog vergrendeld. Probeer opnieuw nadat Scrap Mechanic is afgesloten.");
                if (sqlite3_backup_finish(backup) != 0) throw new Exception("Snapshot kon niet worden afgerond.");
                // The handle is zeroed after finishing so the finally block does not finish it a
                // second time. DELETE journal mode leaves the copy as a single file with no WAL
                // side files.
                backup = IntPtr.Zero; Query(dst, "PRAGMA journal_mode=DELETE");
            }
            finally { if (backup != IntPtr.Zero) sqlite3_backup_finish(backup); if (dst != IntPtr.Zero) sqlite3_close(dst); sqlite3_close(src); }
            // The copy is checked only after every handle is closed, so Check opens a finished,
            // standalone file.
            Check(destination);
        }
    }
}
