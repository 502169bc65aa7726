/*
 * Moves a shared world save through a persisted sequence of stages: acquire a server lock,
 * download and verify the latest save, install it, launch the game, wait for the game to exit,
 * snapshot and check the save, then upload it or report it unchanged before clearing the pending
 * record. Each stage change is written to State at once, so Resume can continue from the recorded
 * stage after a restart. Tick and Heartbeat are meant to be called repeatedly; Busy keeps Host,
 * Tick, Resume and ManualUpload from overlapping, while Heartbeat has its own flag and ignores
 * Busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;

namespace VelnoRia.SaveSync {
public class Coordinator
{
    public readonly StateFile State; public readonly Api Api; public readonly IGame Game;
    /// <summary>
    /// Defaults to an empty delegate so Say can invoke it without a null check.
    /// </summary>
    public Action<string> Status = delegate {};
    public bool Busy;
    private bool heartbeatBusy;
    /// <summary>
    /// MinValue means the game has not yet been seen missing; Tick uses this to debounce game exit.
    /// </summary>
    private DateTime absentSince = DateTime.MinValue;
    /// <summary>
    /// The persisted token is handed to Api so requests made after a restart reuse the saved
    /// credential.
    /// </summary>
    public Coordinator(StateFile state, Api api, IGame game) { State = state; Api = api; Game = game; Api.Token = State.Value.Token; }
    private void Say(string text) { Status(text); }

    /// <summary>
    /// The lock is requested before any Pending record exists, so if the acquire request throws,
    /// nothing is stored and Busy is reset.
    /// </summary>
    public async Task Host(string world, string localPath) {
        if (Busy || State.Value.Pending != null) throw new Exception("Rond eerst de huidige gedeelde wereld af.");
        SaveFiles.Off(Game); if (!Path.IsPathRooted(localPath) || !localPath.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) throw new Exception("Kies een absoluut .db-savepad.");
        Busy=true;
        try {
            Say("World-lock aanvragen…");
            var result = await Api.Request("api/worlds/"+world+"/acquire", new {});
            var w=Json.Obj(result,"world"); var latest=Json.Obj(w,"latest");
            // The fresh Operation GUID becomes part of the upload file name and the upload
            // operation id, so retries of this session reuse both.
            var p=new Pending { World=world, Name=Json.Str(w,"name"), Lease=Json.Str(result,"lease"), BaseVersion=Json.Num(w,"version"), BaseHash=Json.Str(latest,"hash"), Path=localPath, Stage="acquired", Operation=Guid.NewGuid().ToString() };
            State.Value.Pending=p; State.Value.Paths[world]=localPath; State.Save();
            await Prepare(p);
        } finally { Busy=false; }
    }
    private async Task Prepare(Pending p) {
        SaveFiles.Off(Game);
        string download = Path.Combine(State.Root, "download-"+p.World+".db");
        Say("Nieuwste save downloaden en controleren…");
        await Api.Download("api/worlds/"+p.World+"/save?version="+p.BaseVersion, download, p.BaseHash, p.BaseVersion);
        // Resume reruns Prepare for the "acquired" and "downloaded" stages, so the download is
        // repeated after an interruption at either stage.
        p.Stage="downloaded"; State.Save();
        await Task.Run(()=>SaveFiles.Install(State,p,download,Game)); p.Stage="installed"; State.Save();
        // "launchRequested" is saved before Game.Launch; if the game is not running when Resume
        // runs, this stage goes straight to Complete.
        Say("Save geplaatst. Scrap Mechanic starten…"); p.Stage="launchRequested"; State.Save(); Game.Launch();
        Say("Open en host in Scrap Mechanic de wereld ‘"+p.Name+"’. SaveSync blijft actief.");
    }

    public async Task Heartbeat() {
        if (heartbeatBusy || State.Value.Pending == null) return;
        heartbeatBusy=true; var p=State.Value.Pending;
        // Stage is mapped to the server state: "playing" stays "playing", "uploadPrepared" becomes
        // "uploading", and every earlier stage is reported as "preparing".
        try { await Api.Request("api/worlds/"+p.World+"/heartbeat", new {lease=p.Lease,state=p.Stage=="playing"?"playing":(p.Stage=="uploadPrepared"?"uploading":"preparing")}); }
        catch(Exception e) { Say("Synchronisatieverbinding verbroken. De wereld blijft gereserveerd. "+e.Message); }
        finally { heartbeatBusy=false; }
    }
    /// <summary>
    /// While the game runs, absence is reset and the installed or launch-requested stages become
    /// "playing". Otherwise completion needs two checks at least 5 seconds apart. For ticks at 0s,
    /// 2s and 6s, the first records the time, the second returns because 2s is under 5s, and the
    /// third calls Complete.
    /// </summary>
    public async Task Tick() {
        if (Busy || State.Value.Pending==null) return;
        var p=State.Value.Pending;
        if (Game.Running) { absentSince=DateTime.MinValue; if (p.Stage=="installed" || p.Stage=="launchRequested") { p.Stage="playing"; p.SawGame=true; State.Save(); Say("Scrap Mechanic draait. Deze wereld is voor jou gereserveerd."); } return; }
        if (p.Stage!="playing" && p.Stage!="uploadPrepared") return;
        if (absentSince==DateTime.MinValue) { absentSince=DateTime.UtcNow; return; }
        if (DateTime.UtcNow-absentSince < TimeSpan.FromSeconds(5)) return;
        // A failure leaves Pending and absentSince in place, so the next Tick retries Complete
        // straight away.
        Busy=true; try { await Complete(p); } catch(Exception e) { Say("Save nog niet gesynchroniseerd; lock blijft staan. "+e.Message); } finally { Busy=false; }
    }
    public async Task Resume() {
        if (Busy || State.Value.Pending==null) return; Busy=true;
        try {
            // A running game is simply followed again once the save is installed; acquired or
            // downloaded stages redo preparation, which refuses while the game runs, and every later
            // stage goes to completion.
            var p=State.Value.Pending; if (Game.Running && p.Stage!="acquired" && p.Stage!="downloaded") { p.Stage="playing"; p.SawGame=true; State.Save(); Say("Lopende game opnieuw gevolgd."); return; }
            if (p.Stage=="acquired" || p.Stage=="downloaded") await Prepare(p); else await Complete(p);
        } finally { Busy=false; }
    }

    public async Task CancelPreparation() {
        if (Busy || State.Value.Pending==null) return; SaveFiles.Off(Game);
        // Cancelling is only allowed before installation. The server is told the save is
        // unchanged, using the base hash, before Pending is cleared.
        var p=State.Value.Pending; if (p.Stage!="acquired" && p.Stage!="downloaded") throw new Exception("De save is al geplaatst. Gebruik Hervatten / afronden om de lokale save veilig te synchroniseren.");
        await Api.Request("api/worlds/"+p.World+"/unchanged", new {lease=p.Lease,hash=p.BaseHash}); State.Value.Pending=null; State.Save(); Say("Voorbereiding geannuleerd. De serverwereld is ongewijzigd.");
    }

    private async Task Complete(Pending p) {
        SaveFiles.Off(Game);
        if (p.Stage!="uploadPrepared") {
        Say("Game afgesloten. Lokale backup en snapshot maken…");
        p.UploadPath=Path.Combine(State.Root, "pending-"+p.World+"-"+p.Operation+".db");
        // The backup is taken before the snapshot, and any old upload file is deleted so the
        // snapshot starts from an empty target.
        await Task.Run(()=>{ SaveFiles.Backup(State,p.World,p.Path,Game); if (File.Exists(p.UploadPath)) File.Delete(p.UploadPath); Sqlite.Snapshot(p.Path,p.UploadPath); SaveFiles.Off(Game); });
        // Stability check: hash the snapshot, wait 1.5 seconds, snapshot again into a ".check"
        // file and compare the two. A mismatch throws before the stage changes, so the next
        // attempt snapshots again. Once the stage is "uploadPrepared", later retries skip this
        // block and reuse the file.
        string first=SaveFiles.HashFile(p.UploadPath); await Task.Delay(1500); SaveFiles.Off(Game); string second=p.UploadPath+".check"; await Task.Run(()=>Sqlite.Snapshot(p.Path,second)); bool stable=first==SaveFiles.HashFile(second); File.Delete(second); if (!stable) throw new Exception("De save wordt nog gewijzigd. Upload uitgesteld."); p.UploadHash=first; p.UploadSize=new FileInfo(p.UploadPath).Length; p.Stage="uploadPrepared"; State.Save();
        }
        Dictionary<string,object> result=null; ApiException conflict=null; Say("Nieuwste save uploaden. De lock blijft staan tot de server alles heeft gecontroleerd…");
        try {
            // When the snapshot hash equals the downloaded base hash, no bytes are sent.
            if (p.UploadHash==p.BaseHash) result=await Api.Request("api/worlds/"+p.World+"/unchanged",new{lease=p.Lease,hash=p.BaseHash});
            else result=await Upload(p,"lease");
        } catch(ApiException e) { if (e.Status!=409) throw; conflict=e; }
        if (conflict!=null) {
            var w=await Api.Request("api/worlds/"+p.World,null);
            // If the version is unchanged and the lock still belongs to this client, the 409 is
            // rethrown to keep everything for a retry. Otherwise the save is uploaded in conflict
            // mode under a "-conflict" operation id.
            if (Json.Num(w,"version")==p.BaseVersion && w["lock"]!=null && Json.Str(Json.Obj(w,"lock"),"clientId")==State.Value.ClientId) throw conflict;
            Say("De oude lock is gewijzigd. Save bewaren als herstelkopie…"); result=await Upload(p,"conflict");
        }
        // Pending is cleared only after the server echoes the expected hash. A failure to delete
        // the local copy afterwards is ignored.
        if (Json.Str(result,"hash")!=p.UploadHash) throw new Exception("De server heeft de savehash niet bevestigd. Lokale kopie en lock worden behouden.");
        State.Value.Pending=null; State.Save(); try{File.Delete(p.UploadPath);}catch(IOException){}
        Say(result.ContainsKey("conflictId") ? "Je save is veilig bewaard als herstelkopie. Vraag de beheerder de versies en een eventuele oude lock te controleren." : "Save veilig gesynchroniseerd. De wereld is beschikbaar voor de volgende host.");
        absentSince=DateTime.MinValue;
    }
    /// <summary>
    /// When the session already carries a result, it is returned without sending chunks. Otherwise
    /// chunks listed in "received" are skipped. The count is a ceiling: a size of 2500 with a chunk
    /// size of 1000 gives (2500+999)/1000 = 3 chunks, the last holding 500 bytes.
    /// </summary>
    private async Task<Dictionary<string,object>> Upload(Pending p,string mode) { string op=mode=="conflict"?p.Operation+"-conflict":p.Operation; var session=await Api.Request("api/worlds/"+p.World+"/uploads",new{operation=op,baseVersion=p.BaseVersion,hash=p.UploadHash,size=p.UploadSize,lease=p.Lease,mode=mode}); if (session["result"]!=null) return Json.Obj(session,"result"); string id=Json.Str(session,"id"); int chunk=(int)Json.Num(session,"chunkSize"); var have=new HashSet<int>(Json.List(session,"received").Select(Convert.ToInt32));
        // ReadAsync may return fewer bytes than asked, so reads loop until the buffer is full. A
        // read of 0 means the file is shorter than UploadSize.
        using(var f=new FileStream(p.UploadPath,FileMode.Open,FileAccess.Read,FileShare.Read)) { for(int i=0;i<(p.UploadSize+chunk-1)/chunk;i++){ if(have.Contains(i))continue; f.Position=(long)i*chunk; var buf=new byte[(int)Math.Min(chunk,p.UploadSize-f.Position)]; int r=0; while(r<buf.Length){int n=await f.ReadAsync(buf,r,buf.Length-r); if(n==0)throw new Exception("Lokale uploadkopie is onvolledig."); r+=n;} await Api.Chunk(id,i,buf); Say("Uploaden: "+Math.Round((i+1)*100.0/((p.UploadSize+chunk-1)/chunk))+"%"); } }
        return await Api.Request("api/uploads/"+id+"/commit",new{}); }
    /// <summary>
    /// This Pending object is never stored in State and has no lease. The snapshot comes from the
    /// backup directory and is uploaded in "manual" mode against the current server version.
    /// </summary>
    public async Task ManualUpload(string world,string file) {
        if (Busy || State.Value.Pending != null) throw new Exception("Rond eerst de huidige host-sessie af.");
        SaveFiles.Off(Game); Busy=true; try {
        var w=await Api.Request("api/worlds/"+world,null); string root=await Task.Run(()=>SaveFiles.Backup(State,world,file,Game)); string snap=Path.Combine(root,"snapshot.db");
        var p=new Pending { World=world, BaseVersion=Json.Num(w,"version"), UploadPath=snap, UploadHash=SaveFiles.HashFile(snap), UploadSize=new FileInfo(snap).Length, Operation=Guid.NewGuid().ToString() };
        var committed=await Upload(p,"manual"); if (Json.Str(committed,"hash")!=p.UploadHash) throw new Exception("De serverhash klopt niet."); Say("Save veilig opgeslagen als v"+Json.Num(committed,"version")+".");
    } finally { Busy=false; } }
}
}
