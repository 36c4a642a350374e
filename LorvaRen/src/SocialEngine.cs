/*
 * Loads and saves a friends list as pipe-separated lines in a text file under saves. Loading
 * returns entries in file order, and saving rewrites the whole file with a header line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorvaRen
{
    public sealed class SocialFriendEntry
    {
        public string GamerTag = "";
        public string FavoriteConsole = "";
        public string StatusNote = "";
        public int Level = 1;
    }

    public static class SocialEngine
    {
        private static string GetFriendsFile(string baseDir) { return Path.Combine(baseDir, "saves", "KairoBox_friends.txt"); }

        public static List<SocialFriendEntry> LoadFriends(string baseDir)
        {
            var list = new List<SocialFriendEntry>();
            try
            {
                string f = GetFriendsFile(baseDir); if (!File.Exists(f)) return list;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length >= 3) {
                        // The level column is optional. A missing level stays 1, and an unparsable
                        // one becomes 0 through TryParse, which Math.Max then raises to 1, as it
                        // does with negatives.
                        int lvl = 1; if (parts.Length > 3) int.TryParse(parts[3].Trim(), out lvl);
                        list.Add(new SocialFriendEntry { GamerTag = parts[0].Trim(), FavoriteConsole = parts[1].Trim(), StatusNote = parts[2].Trim(), Level = Math.Max(1, lvl) });
                    }
                }
            } catch { }
            return list;
        }

        public static void SaveFriends(string baseDir, List<SocialFriendEntry> list)
        {
            try {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                var lines = new List<string> { "# KairoBox 3.0 Friends List" };
                foreach (SocialFriendEntry e in list) {
                    // Entries that are null or have a blank tag are skipped. '|' becomes '/' in
                    // every text field so the saved line splits back into the same columns.
                    if (e != null && !string.IsNullOrWhiteSpace(e.GamerTag))
                        lines.Add(string.Join("|", new[] { e.GamerTag.Replace("|", "/"), (e.FavoriteConsole ?? "").Replace("|", "/"), (e.StatusNote ?? "").Replace("|", "/").Replace("\r", "").Replace("\n", ""), e.Level.ToString() }));
                }
                File.WriteAllLines(GetFriendsFile(baseDir), lines.ToArray(), Encoding.UTF8);
            } catch { }
        }
    }
}
