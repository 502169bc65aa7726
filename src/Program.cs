/*
 * Makes sure the client runs from a per-user folder under LocalApplicationData. When started from
 * anywhere else, it copies itself there if that copy is missing or its hash differs, then
 * relaunches the installed copy with the same arguments. The installed copy registers a
 * velnoria-savesync URL handler, a Run-key autostart with --tray and a desktop shortcut. A
 * per-user mutex allows one running client: a later launch passes its request to it by writing
 * host-request.txt or show-request.txt into the same folder, then exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using VelnoRia.SaveSync;

public static class Program {
  public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoRia", "SaveSync");
  [STAThread] public static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try {
      Directory.CreateDirectory(Root);
      string current = Assembly.GetExecutingAssembly().Location;
      string installed = Path.Combine(Root, "VelnoRia.SaveSync.exe");
      if (!string.Equals(current, installed, StringComparison.OrdinalIgnoreCase)) {
        // Hashes that match skip the copy. An IOException while overwriting is reported as the
        // installed client still being open, and the launch ends there.
        if (!File.Exists(installed) || SaveFiles.HashFile(current) != SaveFiles.HashFile(installed)) {
          try { File.Copy(current, installed, true); }
          catch (IOException) { MessageBox.Show("Sluit de huidige SaveSync-client eerst voordat je deze versie installeert.", "VelnoRia SaveSync"); return; }
        }
        // Arguments are passed on so a URL or --tray reaches the installed copy, which then takes
        // the branch below.
        Process.Start(new ProcessStartInfo(installed, Arguments(args)) { UseShellExecute = true });
        return;
      }
      Register(installed);
      // The user name in the mutex name gives each user one client; first is false when another
      // process already owns it.
      bool first; using (var mutex = new Mutex(true, "Local\\VelnoRia.SaveSync." + Environment.UserName, out first)) {
        if (!first) {
          string requested = WorldArgument(args);
          if (requested != null) File.WriteAllText(Path.Combine(Root, "host-request.txt"), requested);
          else File.WriteAllText(Path.Combine(Root, "show-request.txt"), "show");
          return;
        }
        Application.Run(new MainForm(WorldArgument(args), args.Contains("--tray"), null));
      }
    } catch (Exception error) { MessageBox.Show(error.Message + "\nJe lokale saves en server-locks blijven behouden.", "VelnoRia SaveSync", MessageBoxButtons.OK, MessageBoxIcon.Error); }
  }
  /// <summary>
  /// Quotes are removed from each argument before it is wrapped in quotes, so no argument can end
  /// its own quoting.
  /// </summary>
  static string Arguments(string[] args) { return string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "") + "\"")); }
  static string WorldArgument(string[] args) { foreach (string arg in args) { Uri uri; if (Uri.TryCreate(arg, UriKind.Absolute, out uri) && uri.Scheme == "velnoria-savesync" && uri.Host == "host") { string candidate = uri.AbsolutePath.Trim('/'); if (Regex.IsMatch(candidate, "^[a-zA-Z0-9-]{1,80}$")) return candidate; } } return null; }
  static void Register(string exe) {
    // Windows substitutes %1 with the opened URL, which WorldArgument then reads.
    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\velnoria-savesync")) { key.SetValue("", "URL:VelnoRia SaveSync"); key.SetValue("URL Protocol", ""); using (var cmd = key.CreateSubKey("shell\\open\\command")) cmd.SetValue("", "\"" + exe + "\" \"%1\""); }
    using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) run.SetValue("VelnoRia SaveSync", "\"" + exe + "\" --tray");
    var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VelnoRia SaveSync.lnk");
    // An existing shortcut is left untouched.
    if (!File.Exists(link)) { dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); dynamic shortcut = shell.CreateShortcut(link); shortcut.TargetPath = exe; shortcut.WorkingDirectory = Root; shortcut.Save(); }
  }
}
/// <summary>
/// ToString gives the display text, e.g. Name "Forest" and Version 3 give "Forest · v3".
/// </summary>
public class WorldItem { public string Id; public string Name; public long Version; public override string ToString() { return Name + " · v" + Version; } }
