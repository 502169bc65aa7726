using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace VelnoRia.SaveSync
{
    public static class SaveFiles
    {
        /// <summary>
        /// One hash format for the whole program: lowercase hex SHA-256.
        /// </summary>
        public static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        public static string HashFile(string file) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hex(sha.ComputeHash(stream)); }
        static string Hex(byte[] hash) { return string.Concat(hash.Select(b => b.ToString("x2"))); }
        /// <summary>
        /// The Survival save folders of every Steam profile on this PC that exist.
        /// </summary>
        public static string[] Folders() { string users = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Axolot Games", "Scrap Mechanic", "User"); return Directory.Exists(users) ? Directory.GetDirectories(users, "User_*").Select(u => Path.Combine(u, "Save", "Survival")).Where(Directory.Exists).ToArray() : new string[0]; }
        public static void Off(IGame game) { if (game.Running) throw new Exception("Scrap Mechanic draait nog. Sluit de game volledig af; de save wordt pas daarna veilig gesynchroniseerd."); }
        /// <summary>
        /// Every backup gets a new folder under Root\backups\world, holding snapshot.db.
        /// </summary>
        public static string Backup(StateFile state, string world, string file, IGame game)
        {
            Off(game);
            string folder = Path.Combine(state.Root, "backups", world, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            Sqlite.Snapshot(file, Path.Combine(folder, "snapshot.db"));
            return folder;
        }
        /// <summary>
        /// A save already at the path is backed up first. The download is copied beside the target
        /// and swapped in, so a crash leaves either the old or the new save; the old save's
        /// -wal, -shm and -journal files are removed before the swap so they never meet the new one.
        /// </summary>
        public static void Install(StateFile state, Pending p, string download, IGame game)
        {
            Off(game);
            Directory.CreateDirectory(Path.GetDirectoryName(p.Path));
            if (File.Exists(p.Path)) Backup(state, p.World, p.Path, game);
            string temp = p.Path + ".savesync";
            using (FileStream input = File.OpenRead(download)) using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            foreach (string extra in new[] { "-wal", "-shm", "-journal" }) File.Delete(p.Path + extra);
            if (File.Exists(p.Path)) File.Replace(temp, p.Path, null); else File.Move(temp, p.Path);
            if (HashFile(p.Path) != p.BaseHash) throw new Exception("De geplaatste save klopt niet met de serverversie.");
            File.Delete(download);
        }
    }
}
