/*
 * Builds a Windows Forms window that pairs this PC with a server account, lists shared worlds and
 * starts hosting or uploading a chosen world through a Coordinator that carries out the save-sync
 * steps. A persisted StateFile holds the token, per-world save paths and any pending session.
 * Button enablement is recomputed from that state plus the coordinator's Busy flag after each
 * action. Closing hides the window to a tray icon, and exit is refused while a session is pending
 * or work is busy. Two timers drive background work: a 2 s tick advances the coordinator and
 * reacts to request files, and a 30 s tick sends a heartbeat and refreshes worlds when idle.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using VelnoRia.SaveSync;

public class MainForm : Form {
 /// <summary>
 /// The environment variable overrides the fallback URL; the same value is opened in the browser by
 /// the link label.
 /// </summary>
 static readonly string Server=Environment.GetEnvironmentVariable("VELNORIA_SAVESYNC_SERVER")??"https://saves.example/shared-saves/";
 readonly StateFile state;readonly Api api;readonly Coordinator engine;
 readonly Label status=new Label(),identity=new Label();readonly ComboBox worlds=new ComboBox();
 readonly Button host=new Button(),pair=new Button(),resume=new Button(),cancel=new Button(),upload=new Button();
 readonly CheckBox cloud=new CheckBox();
 /// <summary>
 /// The async handlers can be re-entered, so refreshBusy and pairBusy guard against overlapping
 /// runs; requested keeps a world id until OpenRequested consumes it.
 /// </summary>
 readonly NotifyIcon tray=new NotifyIcon();bool allowExit,refreshBusy,pairBusy;string requested;
 /// <summary>
 /// With only System.Windows.Forms imported, these are WinForms timers, so their ticks run on the
 /// UI thread and may touch controls directly.
 /// </summary>
 readonly Timer timer=new Timer();readonly Timer heartbeat=new Timer();
 /// <summary>
 /// testRoot only relocates the state file; the request files polled in the tick are still read
 /// from Program.Root.
 /// </summary>
 public MainForm(string world,bool hidden,string testRoot=null){requested=world;state=new StateFile(testRoot ?? Program.Root);api=new Api(Server);engine=new Coordinator(state,api,new SteamGame());engine.Status=Say;
  Text="VelnoRia SaveSync";Width=660;Height=540;MinimumSize=new Size(540,480);BackColor=Color.FromArgb(16,24,36);ForeColor=Color.FromArgb(244,235,221);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=9};
  // Row 7 is the status label, the eighth control added, so it alone takes the remaining height
  // while the other rows size to their content.
  for(int i=0;i<root.RowCount;i++)root.RowStyles.Add(new RowStyle(i==7?SizeType.Percent:SizeType.AutoSize,i==7?100:0));
  Controls.Add(root);
  root.Controls.Add(new Label{Text="VELNORIA · SAVESYNC",AutoSize=true,ForeColor=Color.FromArgb(216,163,77),Font=new Font("Segoe UI",15,FontStyle.Bold)});
  identity.AutoSize=true;identity.Text="Koppel deze pc met je bestaande VelnoRia-account.";root.Controls.Add(identity);
  var pairRow=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};pairRow.Controls.Add(Make(pair,"Pc koppelen",async()=>await Pair()));pairRow.Controls.Add(Make(new Button(),"Werelden vernieuwen",async()=>await RefreshWorlds()));root.Controls.Add(pairRow);
  worlds.DropDownStyle=ComboBoxStyle.DropDownList;worlds.Dock=DockStyle.Fill;root.Controls.Add(worlds);
  // The checkbox starts from the persisted confirmation, which HostSelected saves as true once a
  // path has been chosen.
  cloud.Text="Steam Cloud voor Scrap Mechanic staat uit op deze pc";cloud.AutoSize=true;cloud.Checked=state.Value.CloudConfirmed;root.Controls.Add(cloud);
  root.Controls.Add(Make(host,"HOST WORLD",async()=>await HostSelected()));host.BackColor=Color.FromArgb(242,139,53);host.ForeColor=Color.Black;host.Dock=DockStyle.Fill;host.Height=50;
  // The "is the game closed" prompt appears only when the game is not running and the stage is
  // installed or launchRequested; every other pending stage resumes without asking.
  var actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};actions.Controls.Add(Make(resume,"Hervatten / afronden",async()=>{if(state.Value.Pending==null)return;if(!engine.Game.Running&&(state.Value.Pending.Stage=="installed"||state.Value.Pending.Stage=="launchRequested")){if(MessageBox.Show("Is Scrap Mechanic volledig afgesloten? SaveSync zal je lokale save veiligstellen en synchroniseren.",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;}await engine.Resume();}));
  actions.Controls.Add(Make(cancel,"Voorbereiding annuleren",async()=>await engine.CancelPreparation()));
  actions.Controls.Add(Make(upload,"Upload save",async()=>await ManualUpload()));
  root.Controls.Add(actions);
  status.AutoSize=false;status.Dock=DockStyle.Fill;status.Height=95;status.Text="Start gedeelde werelden altijd met HOST WORLD.";root.Controls.Add(status);
  var link=new LinkLabel{Text="Shared Saves en backups openen",AutoSize=true,LinkColor=Color.FromArgb(216,163,77)};link.LinkClicked+=delegate{Process.Start(Server);};root.Controls.Add(link);
  // Exit from the tray is refused while a session is pending or the coordinator is busy; it sets
  // allowExit so that FormClosing lets the close through.
  tray.Icon=SystemIcons.Application;tray.Text="VelnoRia SaveSync";tray.Visible=true;tray.DoubleClick+=delegate{ShowWindow();};var menu=new ContextMenuStrip();menu.Items.Add("Open SaveSync",null,delegate{ShowWindow();});menu.Items.Add("Afsluiten",null,delegate{if(state.Value.Pending!=null||engine.Busy){ShowWindow();Say("Er staat nog een save of lock open. Rond die eerst af. Je kunt dit venster minimaliseren.");return;}allowExit=true;Close();});tray.ContextMenuStrip=menu;
  // Only a user close is turned into hiding, so Windows shutdown or Application.Exit still close
  // the form and dispose the tray icon and API client.
  FormClosing+=delegate(object s,FormClosingEventArgs e){if(!allowExit&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};FormClosed+=delegate{tray.Dispose();api.Dispose();};
  // Starting hidden is skipped when a world was requested, because OpenRequested shows the window
  // anyway.
  Shown+=async delegate{if(hidden&&requested==null)Hide();await Safe(async()=>{await RefreshWorlds();});if(state.Value.Pending!=null)Say("Er is een onderbroken sessie. SaveSync volgt de game of probeert opnieuw te synchroniseren; de lock blijft staan.");if(requested!=null)await OpenRequested();};
  // Each request file is deleted before it is acted on, so it is handled once. The id must be 1 to
  // 80 letters, digits or hyphens: "abc-12" is accepted, "../x" is ignored.
  timer.Interval=2000;timer.Tick+=async delegate{if(engine.Busy)return;await engine.Tick();UpdateButtons();string showRequest=Path.Combine(Program.Root,"show-request.txt");if(File.Exists(showRequest)){File.Delete(showRequest);ShowWindow();}string hostRequest=Path.Combine(Program.Root,"host-request.txt");if(File.Exists(hostRequest)){string id=File.ReadAllText(hostRequest);File.Delete(hostRequest);if(Regex.IsMatch(id,"^[a-zA-Z0-9-]{1,80}$")){requested=id;await OpenRequested();}}};timer.Start();
  // The heartbeat runs even during a session; the world list is refreshed only when nothing is
  // pending or busy.
  heartbeat.Interval=30000;heartbeat.Tick+=async delegate{await engine.Heartbeat();if(state.Value.Pending==null&&!engine.Busy)await Safe(async()=>await RefreshWorlds());};heartbeat.Start();
  UpdateButtons();}
 /// <summary>
 /// Every button click goes through Safe, so an exception thrown by an action shows up as status
 /// text instead of escaping the event handler.
 /// </summary>
 Button Make(Button b,string text,Func<Task> action){b.Text=text;b.AutoSize=true;b.MinimumSize=new Size(120,36);b.BackColor=Color.FromArgb(38,55,73);b.ForeColor=ForeColor;b.FlatStyle=FlatStyle.Flat;b.Click+=async delegate{await Safe(action);};return b;}
 async Task Safe(Func<Task> action){try{await action();}catch(Exception ex){Say(ex.Message);}finally{UpdateButtons();}}
 /// <summary>
 /// Coordinator status callbacks may arrive off the UI thread, so the text is re-posted through
 /// BeginInvoke, and nothing is written once the form is disposed.
 /// </summary>
 void Say(string text){if(IsDisposed)return;if(InvokeRequired){BeginInvoke(new Action<string>(Say),text);return;}status.Text=text;UpdateButtons();}
 void ShowWindow(){Show();WindowState=FormWindowState.Normal;Activate();}
 /// <summary>
 /// The &amp;&amp; short-circuit keeps Pending.Stage from being read when Pending is null;
 /// cancelling is allowed only at the acquired and downloaded stages.
 /// </summary>
 void UpdateButtons(){bool logged=state.Value.Token!=null,pending=state.Value.Pending!=null;host.Enabled=logged&&!pending&&!engine.Busy;upload.Enabled=logged&&!pending&&!engine.Busy;resume.Enabled=pending&&!engine.Busy;cancel.Enabled=pending&&!engine.Busy&&(state.Value.Pending.Stage=="acquired"||state.Value.Pending.Stage=="downloaded");pair.Enabled=!engine.Busy&&!pairBusy;}
 async Task Pair(){
  if(pairBusy||state.Value.Pending!=null)return;
  // A blank or cancelled name aborts before pairBusy is set, so the finally block is not needed on
  // that path.
  string label=Interaction.InputBox("Naam van deze speler/pc (zichtbaar bij de world-lock)","Pc koppelen",state.Value.Label??Environment.MachineName);if(string.IsNullOrWhiteSpace(label))return;pairBusy=true;
  try{
   // The server-supplied URL is opened only when it parses as an absolute http or https address;
   // otherwise the user must rely on the displayed code.
   Say("Koppeling aanvragen…");var data=await api.Request("api/pair/start",new{deviceName=label.Trim()});var id=Json.Str(data,"id");var secret=Json.Str(data,"secret");var code=Json.Str(data,"code");Uri pairUrl;if(Uri.TryCreate(Json.Str(data,"url"),UriKind.Absolute,out pairUrl)&&(pairUrl.Scheme==Uri.UriSchemeHttps||pairUrl.Scheme==Uri.UriSchemeHttp))Process.Start(pairUrl.AbsoluteUri);pair.Enabled=false;Say("Bevestig deze pc op VelnoRia. De code is "+code+". Gebruik je bestaande toegangscode.");
   // Polls up to 120 times at 5 s intervals, about ten minutes. On approval the token is saved and
   // set on the API client before the acknowledging poll, so that call and the following world
   // refresh are authenticated.
   for(int i=0;i<120;i++){await Task.Delay(5000);var poll=await api.Request("api/pair/poll",new{id=id,secret=secret});if(Json.Bool(poll,"approved")){state.Value.Token=Json.Str(poll,"token");state.Value.ClientId=Json.Str(poll,"clientId");state.Value.Label=label.Trim();state.Save();api.Token=state.Value.Token;await api.Request("api/pair/poll",new{id=id,secret=secret,ack=true});await RefreshWorlds();Say("Pc gekoppeld. Kies de wereld en klik HOST WORLD.");return;}}
   Say("Koppeling verlopen. Klik Pc koppelen om opnieuw te beginnen.");
  }finally{pairBusy=false;pair.Enabled=true;UpdateButtons();}
 }
 /// <summary>
 /// The previous selection is kept by matching Id on the new items; if none matches, the first
 /// world is selected. Exceptions propagate to the caller, with refreshBusy always reset.
 /// </summary>
 async Task RefreshWorlds(){if(refreshBusy||state.Value.Token==null)return;refreshBusy=true;try{var me=await api.Request("api/me");identity.Text="Gekoppeld als "+Json.Str(me,"name");var data=await api.Request("api/worlds");var old=worlds.SelectedItem as WorldItem;worlds.Items.Clear();foreach(Dictionary<string,object> w in Json.List(data,"worlds")){var item=new WorldItem{Id=Json.Str(w,"id"),Name=Json.Str(w,"name"),Version=Json.Num(w,"version")};worlds.Items.Add(item);if(old!=null&&old.Id==item.Id)worlds.SelectedItem=item;}if(worlds.SelectedIndex<0&&worlds.Items.Count>0)worlds.SelectedIndex=0;}finally{refreshBusy=false;}}
 /// <summary>
 /// A path already stored for the world skips the dialog. OverwritePrompt is off so an existing .db
 /// can be picked. Characters invalid in file names become underscores, e.g. "Base: One" gives
 /// "Base_ One.db". The start folder is used only when exactly one save folder is found.
 /// </summary>
 string ChoosePath(WorldItem world){string saved;if(state.Value.Paths.TryGetValue(world.Id,out saved))return saved;string[] folders=SaveFiles.Folders();if(folders.Length==0)MessageBox.Show("De Survival-savefolder is nog niet gevonden. Start Scrap Mechanic één keer op deze pc zodat je Steam-profielmap wordt aangemaakt, of kies zelf de juiste Survival-map.",Text);using(var dialog=new SaveFileDialog{Title="Kies de lokale Scrap Mechanic-wereldlocatie",Filter="Scrap Mechanic-save (*.db)|*.db",InitialDirectory=folders.Length==1?folders[0]:Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),FileName=Regex.Replace(world.Name,"[<>:\"/\\\\|?*]","_")+".db",OverwritePrompt=false,AddExtension=true,DefaultExt="db"})return dialog.ShowDialog(this)==DialogResult.OK?dialog.FileName:null;}
 /// <summary>
 /// Checks run in order: a selected world, the Steam Cloud checkbox, then the Steam URL handler in
 /// the registry. Cancelling the path dialog returns before anything is saved.
 /// </summary>
 async Task HostSelected(){var world=worlds.SelectedItem as WorldItem;if(world==null)throw new Exception("Koppel deze pc en selecteer een wereld.");if(!cloud.Checked)throw new Exception("Zet Steam Cloud voor Scrap Mechanic uit in Steam > Bibliotheek > Scrap Mechanic > Eigenschappen > Algemeen. Bevestig daarna het vinkje.");using(var steam=Registry.ClassesRoot.OpenSubKey("steam\\shell\\open\\command"))if(steam==null)throw new Exception("Steam is niet geïnstalleerd. Installeer Steam en Scrap Mechanic op deze pc.");var path=ChoosePath(world);if(path==null)return;state.Value.CloudConfirmed=true;state.Save();await engine.Host(world.Id,path);}
 /// <summary>
 /// requested is cleared before the lookup, so a world missing from the account is reported once
 /// and not retried by later ticks.
 /// </summary>
 async Task OpenRequested(){ShowWindow();if(state.Value.Token==null){Say("Koppel deze pc eerst. Klik daarna opnieuw HOST WORLD op de website.");return;}await Safe(async()=>{await RefreshWorlds();var item=worlds.Items.Cast<WorldItem>().FirstOrDefault(w=>w.Id==requested);requested=null;if(item==null)throw new Exception("Deze wereld is niet beschikbaar voor je account.");worlds.SelectedItem=item;await HostSelected();});}
 /// <summary>
 /// The file picker opens in the first detected save folder, or the roaming AppData folder when
 /// none is found.
 /// </summary>
 async Task ManualUpload(){var world=worlds.SelectedItem as WorldItem;if(world==null)throw new Exception("Selecteer een wereld.");if(!cloud.Checked)throw new Exception("Sluit Scrap Mechanic af en zet Steam Cloud uit voordat je een save uploadt.");using(var picker=new OpenFileDialog{Filter="Scrap Mechanic-save (*.db)|*.db",Title="Kies de bestaande wereld om te uploaden",InitialDirectory=SaveFiles.Folders().FirstOrDefault()??Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)})if(picker.ShowDialog(this)==DialogResult.OK)await engine.ManualUpload(world.Id,picker.FileName);}
}
