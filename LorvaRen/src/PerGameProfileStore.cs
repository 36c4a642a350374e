using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DInput;

namespace DInput
{
    public sealed class GameGpuProfile
    {
        // False when the game has no saved profile; the window then keeps its current settings.
        public bool HasProfile;
        public bool FsrEnabled;
        public bool CrtEnabled;
        public bool BilinearEnabled;
        public bool FrameGen2xEnabled;
        public bool PerfHudEnabled;
    }
}

namespace LorvaRen
{
    /// <summary>
    /// The graphics settings remembered for one game, as KEY=value lines in
    /// saves/game_profiles/&lt;game key&gt;.cfg.
    /// </summary>
    public static class PerGameProfileStore
    {
        private static string GetPath(string baseDir, string gameFilePath)
        {
            // Same key as the hd_tweaks files.
            return Path.Combine(baseDir, "saves", "game_profiles", HdGameTweaksManager.GetFileKey(gameFilePath) + ".cfg");
        }

        /// <summary>
        /// Never throws; a missing or unreadable file gives a profile with HasProfile false.
        /// </summary>
        public static GameGpuProfile Load(string baseDir, string gameFilePath)
        {
            var p = new GameGpuProfile();
            try
            {
                string path = GetPath(baseDir, gameFilePath);
                if (!File.Exists(path)) return p;
                var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                string s;
                p.FsrEnabled = v.TryGetValue("FSR", out s) && s == "1";
                p.CrtEnabled = v.TryGetValue("CRT", out s) && s == "1";
                p.BilinearEnabled = v.TryGetValue("BILINEAR", out s) && s == "1";
                p.FrameGen2xEnabled = v.TryGetValue("FRAMEGEN_2X", out s) && s == "1";
                p.PerfHudEnabled = v.TryGetValue("PERF_HUD", out s) && s == "1";
                p.HasProfile = true;
            }
            catch { }
            return p;
        }

        public static void Save(string baseDir, string gameFilePath, bool fsr, bool crt, bool bilinear, bool frameGen2x, bool perfHud)
        {
            try
            {
                string path = GetPath(baseDir, gameFilePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string[] lines =
                {
                    "FSR=" + (fsr ? "1" : "0"),
                    "CRT=" + (crt ? "1" : "0"),
                    "BILINEAR=" + (bilinear ? "1" : "0"),
                    "FRAMEGEN_2X=" + (frameGen2x ? "1" : "0"),
                    "PERF_HUD=" + (perfHud ? "1" : "0")
                };
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
