using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelnoRia.SaveSync;
using Xunit;

public class ErrorPathTests
{
    [Fact]
    public async Task ApiTurnsNonJsonAndErrorsIntoApiException()
    {
        using (var setup = new Setup())
        using (var api = new Api(Setup.Url))
        {
            // A GET on pair returns the HTML approval page with status 200, so this exception
            // comes from the body not being JSON rather than from the status.
            Assert.Equal(200, (await Assert.ThrowsAsync<ApiException>(() => api.Request("pair"))).Status);
            // No pairing was done, so no Authorization token is sent and the server answers 401
            // with its "niet (meer) gekoppeld" message.
            var refused = await Assert.ThrowsAsync<ApiException>(() => api.Request("api/me"));
            Assert.Equal(401, refused.Status);
            Assert.Contains("gekoppeld", refused.Message);
        }
    }

    [Fact]
    public async Task DownloadRefusesAnotherVersionOrHashAndWritesNothing()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            // Hosting uploaded the first save, so version 1 exists on the server and the world's
            // latest hash is that save's hash.
            string hash = Json.Str(Json.Obj(await setup.World(engine), "latest"), "hash"), file = Path.Combine(setup.Root, "download.db"), route = "api/worlds/noordkust/save?version=1";
            // The route serves version 1, so expecting version 2 must fail, and so must expecting
            // a hash other than the stored one.
            await Assert.ThrowsAnyAsync<Exception>(() => engine.Api.Download(route, file, hash, 2));
            await Assert.ThrowsAnyAsync<Exception>(() => engine.Api.Download(route, file, new string('0', 64), 1));
            // Neither refused download may leave a file at the target path.
            Assert.False(File.Exists(file));
            await engine.Api.Download(route, file, hash, 1);
            Assert.Equal(hash, SaveFiles.HashFile(file));
        }
    }

    [Fact]
    public async Task UploadResumesAndSkipsReceivedChunks()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            await engine.Host("noordkust", engine.State.Value.Paths["noordkust"]);
            ((FakeGame)engine.Game).Running = false;
            var p = engine.State.Value.Pending;
            // Adding a 1,500,000-byte blob makes the snapshot larger than the server's
            // 1,048,576-byte ChunkSize, so the upload needs two chunks.
            Setup.Db(p.Path, "INSERT INTO ScriptData(data) VALUES (randomblob(1500000));");
            p.UploadPath = Path.Combine(setup.Root, "upload.db"); Sqlite.Snapshot(p.Path, p.UploadPath);
            p.UploadHash = SaveFiles.HashFile(p.UploadPath); p.UploadSize = new FileInfo(p.UploadPath).Length; p.Stage = "uploadPrepared"; engine.State.Save();
            // The session key is client/world/operation, so when Resume opens an upload for the
            // same operation it gets this session back, with chunk 0 already listed as received.
            var session = await engine.Api.Request("api/worlds/noordkust/uploads", new { operation = p.Operation, baseVersion = p.BaseVersion, hash = p.UploadHash, size = p.UploadSize, lease = p.Lease, mode = "lease" });
            await engine.Api.Chunk(Json.Str(session, "id"), 0, File.ReadAllBytes(p.UploadPath).Take((int)Json.Num(session, "chunkSize")).ToArray());
            // Were the first chunk sent again, the server's file would no longer have the announced hash.
            using (var file = File.OpenWrite(p.UploadPath)) file.Write(new byte[4096], 0, 4096);
            // Resume must send only chunk 1; the commit joins it with the chunk 0 the server
            // stored earlier, and the result must match the hash announced before the file was
            // altered.
            await engine.Resume();
            Assert.Null(engine.State.Value.Pending);
            Assert.Equal(p.UploadHash, Json.Str(Json.Obj(await setup.World(engine), "latest"), "hash"));
        }
    }

    [Fact]
    public async Task CompleteOn409RethrowsWhileTheLockIsOursElseKeepsARecoveryCopy()
    {
        using (var setup = new Setup())
        {
            var engine = await setup.Hosting();
            await engine.Host("noordkust", engine.State.Value.Paths["noordkust"]);
            ((FakeGame)engine.Game).Running = false; Setup.Db(engine.State.Value.Pending.Path);
            // A lease the server never issued gets a 409 on the lease-mode upload, while the real
            // lock stays live and held by this pc within the default 60-second lease.
            engine.State.Value.Pending.Lease = "niet-de-lease";
            Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => engine.Resume())).Status);
            // A fresh StateFile reads the stage from disk, showing that the failed Resume left the
            // session at uploadPrepared.
            Assert.Equal("uploadPrepared", new StateFile(engine.State.Root).Value.Pending.Stage);
        }
        using (var setup = new Setup(leaseSeconds: 1))
        {
            var engine = await setup.Hosting();
            string said = null; engine.Status = text => said = text;
            await engine.Host("noordkust", engine.State.Value.Paths["noordkust"]);
            ((FakeGame)engine.Game).Running = false; Setup.Db(engine.State.Value.Pending.Path);
            // Waiting 1.5 seconds lets the 1-second lease lapse, so the server no longer holds
            // this pc's lock when Resume uploads.
            await Task.Delay(1500);
            await engine.Resume();
            Assert.Null(engine.State.Value.Pending);
            Assert.StartsWith("Je save is veilig bewaard als herstelkopie", said);
            // A conflict upload is stored as conflict-<id>.db and does not bump the world's
            // version, so the world stays at v1 with exactly one conflict file.
            Assert.Equal(1L, Json.Num(await setup.World(engine), "version"));
            Assert.Single(Directory.GetFiles(Path.Combine(setup.Server.Data, "worlds", "noordkust"), "conflict-*.db"));
        }
    }
}
