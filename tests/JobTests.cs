using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelnoRia.SaveSync;
using Xunit;

/// <summary>
/// One test a job of the program, each through its own code as the program joins it.
/// </summary>
public class JobTests
{
    [Fact]
    public void StartInstallsRelaunchesAndRegisters()
    {
        string home = Path.Combine(Path.GetTempPath(), "savesync-home-" + Guid.NewGuid().ToString("N")), exe = typeof(MainForm).Assembly.Location;
        string installed = Path.Combine(home, ".local", "share", "VelnoRia", "SaveSync", "VelnoRia.SaveSync.exe"), classes = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes", "velnoria-savesync", "shell", "open", "command", "values.xml");
        Directory.CreateDirectory(Path.Combine(home, "Desktop")); File.WriteAllText(Path.Combine(home, "Desktop", "VelnoRia SaveSync.lnk"), "");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" --tray") { UseShellExecute = false };
        // HOME points at a fresh temp folder and the XDG variables are removed, so the install and
        // the Mono registry files the assertions read land under that folder.
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables.Remove("XDG_DATA_HOME"); start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        try
        {
            // The started process must exit within 30 seconds.
            using (var process = Process.Start(start)) Assert.True(process.WaitForExit(30000));
            // The protocol registration is then polled for up to 30 seconds; if it never appears,
            // the ReadAllText below throws.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(classes) && DateTime.UtcNow < end) System.Threading.Thread.Sleep(200);
            // The installed copy must have the same SHA-256 as the assembly under test.
            Assert.Equal(SaveFiles.HashFile(exe), SaveFiles.HashFile(installed));
            // values.xml stores the command XML-escaped, so the quoted installed path followed by
            // a quoted %1 appears with &quot;.
            Assert.Contains(installed + "&quot; &quot;%1", File.ReadAllText(classes));
            // The autostart entry under the Run key must start the program with --tray.
            Assert.Contains("--tray", File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml")));
        }
        finally { Process.Start("pkill", "-f " + home).WaitForExit(); }
    }

    [Fact]
    public async Task PairThisPc()
    {
        using (var setup = new Setup())
        {
            var path = Path.Combine(setup.Root, "client");
            await setup.Window(null, false, async form =>
            {
                // This task starts before pair is clicked, so it is already polling open forms
                // when the name dialog appears; it types the device name and presses the dialog's
                // accept button.
                Func<Task> answer = async () =>
                {
                    await Setup.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Controls.OfType<TextBox>().Any()));
                    var box = Application.OpenForms.Cast<Form>().First(f => f.Controls.OfType<TextBox>().Any());
                    box.Controls.OfType<TextBox>().First().Text = "Zolder-pc"; ((Button)box.AcceptButton).PerformClick();
                };
                var answered = answer();
                Setup.Get<Button>(form, "pair").PerformClick();
                await answered;
                await Setup.Until(() => Setup.Status(form).Contains("De code is"));
                // The status text carries the pairing code, which the server makes six characters
                // long, right after "De code is ".
                string code = Setup.Status(form).Split(new[] { "De code is " }, StringSplitOptions.None)[1].Substring(0, 6);
                (await Setup.Approve(code)).EnsureSuccessStatusCode();
                await Setup.Until(() => Setup.Status(form).StartsWith("Pc gekoppeld"));
                // Tester is the account name Setup gives the server, and the server knows two
                // worlds.
                Assert.Equal("Gekoppeld als Tester", Setup.Get<Label>(form, "identity").Text);
                Assert.Equal(2, Setup.Get<ComboBox>(form, "worlds").Items.Count);
            });
            // The token and label are read back from disk, not from the form's memory.
            var state = new StateFile(path);
            Assert.NotNull(state.Value.Token);
            Assert.Equal("Zolder-pc", state.Value.Label);
        }
    }

    [Fact]
    public async Task RefreshWorldsKeepsTheSelection()
    {
        using (var setup = new Setup())
        {
            // This coordinator uses the client folder the window also reads, so its upload changes
            // the server behind the window's back.
            var engine = setup.Coordinator(await setup.Paired(), new FakeGame());
            await setup.Window(null, false, async form =>
            {
                var worlds = Setup.Get<ComboBox>(form, "worlds");
                await Setup.Until(() => worlds.Items.Count == 2);
                worlds.SelectedIndex = 1;
                await engine.ManualUpload("eiland", Setup.Db(Path.Combine(setup.Root, "eiland.db")));
                ((Button)form.Controls[0].Controls[2].Controls[1]).PerformClick();
                // Eiland shows version 1 only after the refresh button has reloaded the list, and
                // the selection must stay on eiland rather than reset.
                await Setup.Until(() => ((WorldItem)worlds.SelectedItem).Version == 1);
                Assert.Equal("eiland", ((WorldItem)worlds.SelectedItem).Id);
            });
        }
    }

    /// <summary>
    /// velnoria-savesync://host/noordkust with --tray: the window shows and hosts the world through
    /// Steam (the stand-in game), then follows the game and syncs the unchanged save back.
    /// </summary>
    [Fact]
    public async Task HostWorldFromARequestAndSyncBack()
    {
        using (var setup = new Setup())
        {
            Environment.SetEnvironmentVariable("SCRAPMECHANIC_SECONDS", "3");
            var engine = await setup.Hosting(new SteamGame());
            engine.State.Value.CloudConfirmed = true; engine.State.Save();
            string path = engine.State.Value.Paths["noordkust"];
            // Even with hidden set to true, a host request must bring the window up, as the
            // Visible assertion below requires.
            await setup.Window("noordkust", true, async form =>
            {
                await Setup.Until(() => Setup.Status(form).StartsWith("Scrap Mechanic draait"));
                Assert.True(form.Visible);
                var world = await setup.World(engine);
                // The installed save must match the server's latest hash, and the lock must belong
                // to this client while the game runs.
                Assert.Equal(Json.Str(Json.Obj(world, "latest"), "hash"), SaveFiles.HashFile(path));
                Assert.Equal(engine.State.Value.ClientId, Json.Str(Json.Obj(world, "lock"), "clientId"));
                await Setup.Until(() => Setup.Status(form).StartsWith("Save veilig gesynchroniseerd"));
            });
            var after = await setup.World(engine);
            Assert.Null(after["lock"]);
            // The save came back unchanged, so the lock is released without a new version and the
            // session is cleared on disk.
            Assert.Equal(1L, Json.Num(after, "version"));
            Assert.Null(new StateFile(engine.State.Root).Value.Pending);
        }
    }

    [Fact]
    public async Task SyncBackUploadsAChangedSaveFiveSecondsAfterTheGameClosed()
    {
        using (var setup = new Setup())
        {
            var game = new FakeGame();
            var engine = await setup.Hosting(game);
            string path = engine.State.Value.Paths["noordkust"];
            await engine.Host("noordkust", path);
            // One tick with the game running moves the session to playing.
            await engine.Tick();
            Assert.Equal("playing", engine.State.Value.Pending.Stage);
            // Adding a row changes the save, and the game is marked closed from this moment.
            Setup.Db(path); game.Running = false;
            var closed = Stopwatch.StartNew();
            // The loop ticks every 500 ms for up to 15 seconds; during the first five seconds the
            // session must still be pending, so nothing is uploaded earlier than that.
            while (engine.State.Value.Pending != null && closed.Elapsed < TimeSpan.FromSeconds(15)) { await engine.Tick(); if (closed.Elapsed < TimeSpan.FromSeconds(5)) Assert.NotNull(engine.State.Value.Pending); await Task.Delay(500); }
            Assert.Null(engine.State.Value.Pending);
            var world = await setup.World(engine);
            // The changed save becomes v2, and the lease-mode commit frees the lock.
            Assert.Equal(2L, Json.Num(world, "version"));
            Assert.Null(world["lock"]);
            // The local save keeps both rows: the one from Hosting's first save and the one added
            // here.
            Assert.Equal("2", Setup.Sql(path, "SELECT COUNT(*) FROM ScriptData"));
        }
    }

    [Fact]
    public async Task HeartbeatKeepsTheLeaseAndReportsAFailure()
    {
        using (var setup = new Setup(leaseSeconds: 2))
        {
            var engine = await setup.Hosting();
            string said = null; engine.Status = text => said = text;
            await engine.Host("noordkust", engine.State.Value.Paths["noordkust"]);
            // Four heartbeats one second apart span twice the 2-second lease, so the lock survives
            // only if every heartbeat renews it.
            for (int i = 0; i < 4; i++) { await Task.Delay(1000); await engine.Heartbeat(); }
            Assert.Equal(engine.State.Value.ClientId, Json.Str(Json.Obj(await setup.World(engine), "lock"), "clientId"));
            // The server refuses a heartbeat with an unknown lease with 409; the failure must be
            // reported through Status while the session is kept.
            engine.State.Value.Pending.Lease = "verlopen";
            await engine.Heartbeat();
            Assert.StartsWith("Synchronisatieverbinding verbroken", said);
            Assert.NotNull(engine.State.Value.Pending);
        }
    }

    [Fact]
    public async Task ResumeRedoesPreparationThenCompletesAfterARestart()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            string blocked = Path.Combine(setup.Root, "blocked");
            File.WriteAllText(blocked, "");
            // A file named blocked sits where a folder is needed, so Host fails after downloading
            // and before installing, leaving the stage at downloaded.
            await Assert.ThrowsAnyAsync<Exception>(() => engine.Host("noordkust", Path.Combine(blocked, "noordkust.db")));
            Assert.Equal("downloaded", engine.State.Value.Pending.Stage);
            File.Delete(blocked);
            engine.Game.Launch();
            // While the game runs, Resume must refuse and leave the stage unchanged.
            await Assert.ThrowsAnyAsync<Exception>(() => engine.Resume());
            Assert.Equal("downloaded", engine.State.Value.Pending.Stage);
            ((FakeGame)engine.Game).Running = false;
            // With the game closed, Resume installs the save and launches the game again.
            await engine.Resume();
            Assert.Equal("launchRequested", engine.State.Value.Pending.Stage);
            Assert.True(engine.Game.Running);
            // A new coordinator on the same state folder, with a game that is not running, stands
            // for a restarted program, which must finish the session and release the lock.
            var restarted = setup.Coordinator(new StateFile(engine.State.Root), new FakeGame());
            await restarted.Resume();
            Assert.Null(restarted.State.Value.Pending);
            Assert.Null((await setup.World(engine))["lock"]);
        }
    }

    [Fact]
    public async Task CancelPreparationOnlyBeforeInstall()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            string path = engine.State.Value.Paths["noordkust"], blocked = Path.Combine(setup.Root, "blocked");
            File.WriteAllText(blocked, "");
            // Host fails before installing here, which is the only point at which cancelling is
            // allowed.
            await Assert.ThrowsAnyAsync<Exception>(() => engine.Host("noordkust", Path.Combine(blocked, "noordkust.db")));
            await engine.CancelPreparation();
            Assert.Null(engine.State.Value.Pending);
            var world = await setup.World(engine);
            Assert.Null(world["lock"]);
            Assert.Equal(1L, Json.Num(world, "version"));
            // This Host succeeds and installs the save; cancelling afterwards must be refused with
            // "al geplaatst" and keep the session, even though the game was set to not running.
            await engine.Host("noordkust", path);
            ((FakeGame)engine.Game).Running = false;
            Assert.Contains("al geplaatst", (await Assert.ThrowsAnyAsync<Exception>(() => engine.CancelPreparation())).Message);
            Assert.NotNull(engine.State.Value.Pending);
        }
    }

    [Fact]
    public async Task UploadSaveStoresANewVersion()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            string said = null; engine.Status = text => said = text;
            string save = Setup.Db(Path.Combine(setup.Root, "eigen.db"), "INSERT INTO ScriptData(data) VALUES (randomblob(5000));");
            await engine.ManualUpload("noordkust", save);
            Assert.Equal("Save veilig opgeslagen als v2.", said);
            var world = await setup.World(engine);
            // Exactly one backup folder must hold a snapshot whose hash equals the new latest
            // hash, and that snapshot must contain the 5000-byte row.
            string backup = Directory.GetDirectories(Path.Combine(engine.State.Root, "backups", "noordkust")).Single(d => File.Exists(Path.Combine(d, "snapshot.db")) && SaveFiles.HashFile(Path.Combine(d, "snapshot.db")) == Json.Str(Json.Obj(world, "latest"), "hash"));
            Assert.Equal("1", Setup.Sql(Path.Combine(backup, "snapshot.db"), "SELECT COUNT(*) FROM ScriptData WHERE length(data) = 5000"));
        }
    }

    [Fact]
    public async Task RequestFilesShowTheWindowAndHostOnlyValidWorlds()
    {
        using (var setup = new Setup())
        {
            await setup.Paired();
            // Request files are dropped in Program.Root, which the window watches.
            Directory.CreateDirectory(Program.Root);
            await setup.Window(null, true, async form =>
            {
                await Setup.Until(() => !form.Visible);
                File.WriteAllText(Path.Combine(Program.Root, "show-request.txt"), "show");
                await Setup.Until(() => form.Visible);
                // A world id containing a path is consumed (the file is deleted) without being
                // hosted and without the "not available" status.
                File.WriteAllText(Path.Combine(Program.Root, "host-request.txt"), "kapot/../pad");
                await Setup.Until(() => !File.Exists(Path.Combine(Program.Root, "host-request.txt")));
                // The short wait gives the window time to update its status before the assertion.
                await Task.Delay(500);
                Assert.DoesNotContain("niet beschikbaar", Setup.Status(form));
                // An unknown but well-formed world id gets the status saying the world is not
                // available for the account.
                File.WriteAllText(Path.Combine(Program.Root, "host-request.txt"), "onbekend");
                await Setup.Until(() => Setup.Status(form) == "Deze wereld is niet beschikbaar voor je account.");
            });
        }
    }

    [Fact]
    public async Task WindowHidesToTrayAndExitWaitsForTheSession()
    {
        using (var setup = new Setup())
        {
            await setup.Window(null, false, async form =>
            {
                var menu = Setup.Get<NotifyIcon>(form, "tray").ContextMenuStrip.Items;
                // Closing the window hides it to the tray instead of disposing it.
                form.Close();
                Assert.False(form.Visible || form.IsDisposed);
                menu[0].PerformClick();
                Assert.True(form.Visible);
                // With a session pending, the Exit item (menu entry 1) must refuse, keep the form,
                // and say why.
                Setup.Get<StateFile>(form, "state").Value.Pending = new Pending { World = "noordkust", Stage = "acquired" };
                menu[1].PerformClick();
                Assert.StartsWith("Er staat nog een save of lock open", Setup.Status(form));
                Assert.False(form.IsDisposed);
                Setup.Get<StateFile>(form, "state").Value.Pending = null;
                // Once the session is cleared, Exit closes and disposes the form.
                menu[1].PerformClick();
                await Setup.Until(() => form.IsDisposed);
            });
        }
    }

    [Fact]
    public async Task InterruptedSessionIsReportedAndFollowedAgain()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            await engine.Host("noordkust", engine.State.Value.Paths["noordkust"]);
            // Host plus one tick leave a session at playing in the client folder, which the window
            // built on the same folder then finds at start-up.
            await engine.Tick();
            string notice = null;
            await setup.Window(null, false, async form =>
            {
                await Setup.Until(() => Setup.Status(form).StartsWith("Er is een onderbroken sessie"));
                notice = Setup.Status(form);
                await Setup.Until(() => Setup.Status(form).StartsWith("Save veilig gesynchroniseerd"));
            });
            // The start-up notice must say that the lock stays in place, and the session must
            // still finish and be cleared on disk.
            Assert.Contains("de lock blijft staan", notice);
            Assert.Null(new StateFile(engine.State.Root).Value.Pending);
        }
    }
}
