/*
 * Tests the save-file layer: Sqlite.Check and Sqlite.Snapshot, which validate and copy a world
 * database; SaveFiles.Install, which swaps a downloaded save in and backs up the old one; the
 * game-running guard; and StateFile persistence. Each test builds its files under its own
 * temporary directory. Setup helpers create the databases and run SQL against them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelnoRia.SaveSync;
using Xunit;

public class SaveFilesTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh, unique
    /// directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "savesync-files-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void CheckAcceptsOnlyAWorldSave()
    {
        Directory.CreateDirectory(dir);
        // A file of 1000 zero bytes is rejected as too small before any schema is looked at.
        File.WriteAllBytes(Path.Combine(dir, "small.db"), new byte[1000]);
        Assert.Contains("te klein", Assert.ThrowsAny<Exception>(() => Sqlite.Check(Path.Combine(dir, "small.db"))).Message);
        // A valid database whose tables are not the world tables still counts as damaged.
        Setup.Sql(Path.Combine(dir, "other.db"), "CREATE TABLE Other(x); CREATE TABLE More(y); CREATE TABLE Third(z);");
        Assert.Contains("beschadigd", Assert.ThrowsAny<Exception>(() => Sqlite.Check(Path.Combine(dir, "other.db"))).Message);
        Assert.Contains("beschadigd", Assert.ThrowsAny<Exception>(() => Sqlite.Check(Setup.Db(Path.Combine(dir, "empty.db"), ""))).Message);
        Sqlite.Check(Setup.Db(Path.Combine(dir, "good.db")));
    }

    [Fact]
    public void SnapshotIsACheckedSingleFileCopy()
    {
        string source = Setup.Db(Path.Combine(dir, "wal.db"), "PRAGMA journal_mode=WAL; INSERT INTO ScriptData(data) VALUES (randomblob(3000));"), copy = Path.Combine(dir, "copy.db");
        Sqlite.Snapshot(source, copy);
        // Byte 18 of the SQLite header is the write version: 1 means rollback journal and 2 means
        // WAL. The copy therefore stands alone, even though its source ran in WAL mode.
        Assert.Equal(1, File.ReadAllBytes(copy)[18]);
        Assert.False(File.Exists(copy + "-wal"));
        // The row written through the WAL must be present in the copy.
        Assert.Equal("1", Setup.Sql(copy, "SELECT COUNT(*) FROM ScriptData"));
        Assert.ThrowsAny<Exception>(() => Sqlite.Snapshot(Setup.Db(Path.Combine(dir, "empty.db"), ""), Path.Combine(dir, "copy2.db")));
    }

    [Fact]
    public void InstallReplacesTheSaveAndKeepsABackupOfTheOldOne()
    {
        var state = new StateFile(Path.Combine(dir, "root"));
        string download = Setup.Db(Path.Combine(dir, "download.db"), "INSERT INTO ScriptData(data) VALUES (randomblob(9000));");
        var p = new Pending { World = "noordkust", Path = Setup.Db(Path.Combine(dir, "Survival", "w.db")), BaseHash = SaveFiles.HashFile(download) };
        // A stale WAL file next to the old save must not survive the install.
        File.WriteAllText(p.Path + "-wal", "oud");
        SaveFiles.Install(state, p, download, new FakeGame());
        Assert.Equal(p.BaseHash, SaveFiles.HashFile(p.Path));
        Assert.False(File.Exists(p.Path + "-wal"));
        string backup = Directory.GetDirectories(Path.Combine(state.Root, "backups", "noordkust")).Single();
        // Counting 3000-byte rows tells the old save's backup apart from the download, which holds
        // a 9000-byte row.
        Assert.Equal("1", Setup.Sql(Path.Combine(backup, "snapshot.db"), "SELECT COUNT(*) FROM ScriptData WHERE length(data) = 3000"));
    }

    [Fact]
    public async Task NothingTouchesASaveWhileTheGameRuns()
    {
        var game = new FakeGame { Running = true };
        Assert.Contains("Scrap Mechanic draait", Assert.ThrowsAny<Exception>(() => SaveFiles.Off(game)).Message);
        using (var setup = new Setup())
        {
            var engine = setup.Coordinator(await setup.Paired(), game);
            await Assert.ThrowsAnyAsync<Exception>(() => engine.Host("noordkust", Path.Combine(dir, "save.db")));
            Assert.Null(engine.State.Value.Pending);
            // The server world stays at version 0, so the failed host uploaded nothing.
            Assert.Equal(0L, Json.Num(await setup.World(engine), "version"));
        }
    }

    [Fact]
    public void StateSurvivesSaveAndReloadUnreadableForOthers()
    {
        var state = new StateFile(dir);
        state.Value.Token = "geheim-token"; state.Value.Paths["noordkust"] = "/saves/n.db"; state.Value.Pending = new Pending { World = "noordkust", Stage = "playing", BaseVersion = 3 };
        // Saving twice checks that an existing state file can be overwritten.
        state.Save(); state.Save();
        var again = new StateFile(dir);
        Assert.Equal("geheim-token", again.Value.Token);
        Assert.Equal("/saves/n.db", again.Value.Paths["noordkust"]);
        Assert.Equal("playing", again.Value.Pending.Stage);
        Assert.Equal(3, again.Value.Pending.BaseVersion);
        // The token must not appear as plain text in the stored file.
        Assert.DoesNotContain("geheim-token", File.ReadAllText(Path.Combine(dir, "state.bin")));
    }
}
