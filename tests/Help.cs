using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelnoRia.SaveSync;
using VelnoRia.SaveSync.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FakeGame : IGame { public bool Running { get; set; } public void Launch() { Running = true; } }

/// <summary>
/// A fresh stand-in server on the port of VELNORIA_SAVESYNC_SERVER (set by stubs/setup), the URL
/// MainForm reads too, with two worlds and a temp folder for the client's Root.
/// </summary>
public class Setup : IDisposable
{
    public static readonly string Url = Environment.GetEnvironmentVariable("VELNORIA_SAVESYNC_SERVER");
    public readonly SharedSavesServer Server;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "savesync-test-" + Guid.NewGuid().ToString("N"));
    public Setup(double leaseSeconds = 60)
    {
        Server = new SharedSavesServer(new Uri(Url).Port, Path.Combine(Root, "server"), "Tester", "geheim", new[] { new KeyValuePair<string, string>("noordkust", "Noordkust"), new KeyValuePair<string, string>("eiland", "Eiland") }, TimeSpan.FromSeconds(leaseSeconds));
        Server.Start();
    }
    public void Dispose() { Server.Stop(); }

    public static async Task<HttpResponseMessage> Approve(string code) { using (var http = new HttpClient()) return await http.PostAsync(new Uri(new Uri(Url), "pair"), new FormUrlEncodedContent(new Dictionary<string, string> { { "code", code }, { "access", "geheim" } })); }
    /// <summary>
    /// A client state paired through the API, as Pair leaves it.
    /// </summary>
    public async Task<StateFile> Paired()
    {
        var state = new StateFile(Path.Combine(Root, "client"));
        using (var api = new Api(Url))
        {
            var start = await api.Request("api/pair/start", new { deviceName = "Testpc" });
            (await Approve(Json.Str(start, "code"))).EnsureSuccessStatusCode();
            var poll = await api.Request("api/pair/poll", new { id = Json.Str(start, "id"), secret = Json.Str(start, "secret"), ack = true });
            state.Value.Token = Json.Str(poll, "token"); state.Value.ClientId = Json.Str(poll, "clientId"); state.Value.Label = "Testpc"; state.Save();
        }
        return state;
    }
    public Coordinator Coordinator(StateFile state, IGame game) { return new Coordinator(state, new Api(Url), game); }
    /// <summary>
    /// A paired client whose world already has a first save (uploaded as the program's Upload save
    /// does) and a local path for it.
    /// </summary>
    public async Task<Coordinator> Hosting(IGame game = null)
    {
        var engine = Coordinator(await Paired(), game ?? new FakeGame());
        await engine.ManualUpload("noordkust", Db(Path.Combine(Root, "first.db")));
        engine.State.Value.Paths["noordkust"] = Path.Combine(Root, "Survival", "noordkust.db"); engine.State.Save();
        return engine;
    }
    public async Task<Dictionary<string, object>> World(Coordinator engine) { return await engine.Api.Request("api/worlds/noordkust"); }

    /// <summary>
    /// Makes or extends a Scrap Mechanic-like save with the sqlite3 command line.
    /// </summary>
    public static string Db(string file, string sql = "INSERT INTO ScriptData(data) VALUES (randomblob(3000));")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        Sql(file, "CREATE TABLE IF NOT EXISTS ScriptData(id INTEGER PRIMARY KEY, data BLOB); CREATE TABLE IF NOT EXISTS RigidBody(id INTEGER PRIMARY KEY, data BLOB); " + sql);
        return file;
    }
    public static string Sql(string file, string sql)
    {
        using (var process = Process.Start(new ProcessStartInfo("sqlite3", "\"" + file + "\" \"" + sql + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception("sqlite3 failed: " + sql);
            return output.Trim();
        }
    }

    public static T Get<T>(object owner, string field) { return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
    public static string Status(MainForm form) { return Get<Label>(form, "status").Text; }
    public static async Task Until(Func<bool> condition, double seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException("Not reached in " + seconds + " s"); await Task.Delay(100); }
    }
    static SynchronizationContext ui;
    /// <summary>
    /// Shows the program's main window on the one UI thread that all window tests share (Mono's
    /// Windows Forms keeps one), hands it to the test once shown and closes it afterwards, with its
    /// timers, which the program ends with its process.
    /// </summary>
    public async Task Window(string requested, bool hidden, Func<MainForm, Task> body)
    {
        if (ui == null)
        {
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); ui = SynchronizationContext.Current; ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne();
        }
        var done = new TaskCompletionSource<bool>();
        ui.Post(delegate
        {
            var form = new MainForm(requested, hidden, Path.Combine(Root, "client"));
            form.Shown += async delegate { try { await Task.Yield(); await body(form); done.SetResult(true); } catch (Exception error) { done.SetException(error); } finally { Get<System.Windows.Forms.Timer>(form, "timer").Stop(); Get<System.Windows.Forms.Timer>(form, "heartbeat").Stop(); if (!form.IsDisposed) { typeof(MainForm).GetField("allowExit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true); form.Close(); } } };
            form.Show();
        }, null);
        Assert.True(await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(1))) == done.Task, "the window test did not end");
        await done.Task;
    }
}
