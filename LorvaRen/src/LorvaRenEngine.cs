/*
 * Stores and derives a player's local profile data: a curated game museum, month-by-console
 * playtime, controller mapping profiles and speedrun personal bests, each kept as a UTF-8 text
 * file in a "saves" folder under the given base directory, plus colour themes read from
 * "saves/themes". Every Load method skips blank and "#" lines, drops lines with too few
 * pipe-separated fields and catches all exceptions, so a missing or damaged file yields an empty
 * or partly filled collection rather than an error. Every Save method recreates the folder and
 * rewrites the whole file with a "#" header line, writing fields in the order the matching Load
 * reads them, and Base64-encodes keys that may hold pipes. EvaluateIdentity turns library counts
 * and the museum into XP, a level, a rank and an achievement list, while InferGenre and
 * GetMonthlyTotals compute display values without touching disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LorvaRen
{
    /// <summary>
    /// Smart Gaming Identity + Personal Museum engine (KairoBox 3.0).
    /// Persists: personal museum (status/rating/showcase), monthly playtime history,
    /// and derives RPG-style PlayBox Identity (XP, level, rank, achievements).
    /// Genre is auto-labeled from title/console using offline heuristics.
    /// </summary>
    public static class GamingIdentityEngine
    {
        /// <summary>
        /// Both files live in the "saves" subfolder; the Save methods create that folder before
        /// writing, and the Load methods treat its absence like an empty file.
        /// </summary>
        private static string GetMuseumFile(string baseDir) { return Path.Combine(baseDir, "saves", "KairoBox_museum.txt"); }
        private static string GetMonthlyHistoryFile(string baseDir) { return Path.Combine(baseDir, "saves", "KairoBox_playtime_history.txt"); }

        /// <summary>
        /// Reads the museum file into a case-insensitive map keyed by decoded game key; a later
        /// line with the same key replaces an earlier one, and an exception stops reading and
        /// returns what was parsed so far.
        /// </summary>
        public static Dictionary<string, MuseumEntry> LoadMuseum(string baseDir)
        {
            Dictionary<string, MuseumEntry> dict = new Dictionary<string, MuseumEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = GetMuseumFile(baseDir);
                if (!File.Exists(f)) return dict;
                // Format: KEY(b64)|STATUS|RATING|SHOWCASE|UPDATED_TICKS|CONSOLE|TITLE|NOTES(b64)
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] p = line.Split('|');
                    // A line needs the first five fields, key through ticks; console, title and
                    // notes are optional trailing fields.
                    if (p.Length < 5) continue;
                    string key = p[0];
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    MuseumEntry e = new MuseumEntry();
                    try
                    {
                        // The key is stored Base64-encoded; text that does not decode is used,
                        // trimmed, as the key instead.
                        key = Encoding.UTF8.GetString(Convert.FromBase64String(p[0].Trim()));
                    }
                    catch { key = p[0].Trim(); }
                    e.GameKey = key;
                    // Status is taken only when the number names a defined enum value, otherwise
                    // the entry keeps its default; rating is clamped into 0..5, so "9" becomes 5
                    // and "-2" becomes 0.
                    int st; if (int.TryParse(p[1], out st) && Enum.IsDefined(typeof(MuseumStatus), st)) e.Status = (MuseumStatus)st;
                    int rt; if (int.TryParse(p[2], out rt)) e.Rating = Math.Max(0, Math.Min(5, rt));
                    e.IsShowcase = (p[3] == "1");
                    // A bad ticks field leaves 0, because TryParse writes 0 on failure.
                    long ut; long.TryParse(p[4], out ut); e.UpdatedUtcTicks = ut;
                    // Console and title are kept exactly as written, without trimming.
                    if (p.Length > 5) e.ConsoleTag = p[5];
                    if (p.Length > 6) e.Title = p[6];
                    if (p.Length > 7 && !String.IsNullOrEmpty(p[7]))
                    {
                        string dec = "";
                        try
                        {
                            // Notes that are not valid Base64 become an empty string rather than
                            // dropping the entry.
                            dec = Encoding.UTF8.GetString(Convert.FromBase64String(p[7]));
                        }
                        catch { dec = ""; }
                        e.Notes = dec;
                    }
                    dict[e.GameKey] = e;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Entries with no status, zero rating, no showcase flag and blank notes are left out, the
        /// same test EvaluateIdentity uses to count curated entries, so such an entry is gone after
        /// the next load.
        /// </summary>
        public static void SaveMuseum(string baseDir, Dictionary<string, MuseumEntry> dict)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                List<string> lines = new List<string>();
                lines.Add("# KairoBox 3.0 Personal Gaming Museum v1");
                foreach (KeyValuePair<string, MuseumEntry> kv in dict)
                {
                    MuseumEntry e = kv.Value;
                    if (e == null) continue;
                    if (e.Status == MuseumStatus.None && e.Rating == 0 && !e.IsShowcase && String.IsNullOrWhiteSpace(e.Notes)) continue;
                    // Escape pipes in fields + serialize safely
                    string notes = String.IsNullOrEmpty(e.Notes) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Notes));
                    string title = (e.Title ?? "").Replace("|", "/").Replace("\r", "").Replace("\n", "");
                    string con = (e.ConsoleTag ?? "").Replace("|", "/").Replace("\r", "").Replace("\n", "");
                    // The key is written from e.GameKey, not from the dictionary key, so an entry
                    // filed under another key reloads under its own GameKey.
                    string b64key = Convert.ToBase64String(Encoding.UTF8.GetBytes(e.GameKey ?? ""));
                    // Rating is written as held with no clamping here; LoadMuseum clamps it when
                    // reading.
                    lines.Add(b64key + "|" + ((int)e.Status) + "|" + e.Rating + "|" + (e.IsShowcase ? 1 : 0) + "|" + e.UpdatedUtcTicks + "|" + con + "|" + title + "|" + notes);
                }
                File.WriteAllLines(GetMuseumFile(baseDir), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Reads month|console|seconds lines into a case-insensitive map keyed "month|console";
        /// lines with an unparsable or non-positive seconds value are skipped and repeated keys are
        /// summed, so lines of 30 and 45 for the same key give 75.
        /// </summary>
        public static Dictionary<string, long> LoadMonthlyHistory(string baseDir)
        {
            Dictionary<string, long> dict = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = GetMonthlyHistoryFile(baseDir);
                if (!File.Exists(f)) return dict;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] p = line.Split('|');
                    if (p.Length < 3) continue;
                    long s; if (!long.TryParse(p[2], out s) || s <= 0) continue;
                    // Both parts are trimmed, and the comparer ignores case, so a console read in
                    // lower case merges with the upper-case key RecordMonthlySecond builds.
                    string k = p[0].Trim() + "|" + p[1].Trim();
                    long cur; dict.TryGetValue(k, out cur);
                    dict[k] = cur + s;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Adds one to the count for the current local month and the given console; the history
        /// file's header names these counts seconds, so each call stands for one second of play.
        /// </summary>
        public static void RecordMonthlySecond(Dictionary<string, long> history, string consoleTag)
        {
            if (history == null) return;
            // The "yyyy-MM" form sorts chronologically as plain text, which GetMonthlyTotals
            // relies on.
            string ym = DateTime.Now.ToString("yyyy-MM");
            // A blank console tag is counted under "OTHER"; any other tag is trimmed and
            // upper-cased.
            string ct = String.IsNullOrWhiteSpace(consoleTag) ? "OTHER" : consoleTag.Trim().ToUpperInvariant();
            string k = ym + "|" + ct;
            long cur; history.TryGetValue(k, out cur);
            history[k] = cur + 1;
        }

        /// <summary>
        /// Keys already hold the "|" between month and console, so each line gets the three fields
        /// LoadMonthlyHistory reads; zero or negative totals are dropped.
        /// </summary>
        public static void SaveMonthlyHistory(string baseDir, Dictionary<string, long> history)
        {
            try
            {
                if (history == null) return;
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                List<string> lines = new List<string>();
                lines.Add("# KairoBox 3.0 Monthly Playtime History (YYYY-MM|Console|Seconds)");
                foreach (KeyValuePair<string, long> kv in history)
                {
                    if (kv.Value <= 0) continue;
                    lines.Add(kv.Key + "|" + kv.Value);
                }
                File.WriteAllLines(GetMonthlyHistoryFile(baseDir), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Null maps count as empty, so a caller with no data still gets level 1 and the full
        /// achievement list.
        /// </summary>
        public static IdentitySummary EvaluateIdentity(long totalSecs, int totalGames, int favCount,
            Dictionary<string, int> byConsoleCount, Dictionary<string, long> byConsoleSecs,
            Dictionary<string, MuseumEntry> museum)
        {
            // Played consoles are those with positive seconds; owned consoles are every key in the
            // count map, whatever its count.
            int distinctPlayed = 0;
            if (byConsoleSecs != null)
                foreach (var kv in byConsoleSecs) { if (kv.Value > 0) distinctPlayed++; }
            int distinctOwned = byConsoleCount != null ? byConsoleCount.Count : 0;
            // The HD check looks only at which console keys are present in byConsoleCount, matched
            // with that map's own comparer.
            bool hdUsed = byConsoleCount != null && (byConsoleCount.ContainsKey("PS2") || byConsoleCount.ContainsKey("PS3") || byConsoleCount.ContainsKey("PS4") || byConsoleCount.ContainsKey("WIIU") || byConsoleCount.ContainsKey("SWITCH") || byConsoleCount.ContainsKey("X360"));
            int completedCount = 0; int curatedCount = 0;
            if (museum != null)
            {
                foreach (KeyValuePair<string, MuseumEntry> kv in museum)
                {
                    MuseumEntry e = kv.Value;
                    if (e == null) continue;
                    if (e.Status == MuseumStatus.Completed) completedCount++;
                    // Curated uses the same test SaveMuseum uses to keep an entry; a completed
                    // entry also counts as curated because its status is not None.
                    if (e.Status != MuseumStatus.None || e.Rating > 0 || e.IsShowcase || !String.IsNullOrWhiteSpace(e.Notes)) curatedCount++;
                }
            }

            List<PlayBoxAchievement> list = new List<PlayBoxAchievement>();
            list.Add(new PlayBoxAchievement { Id = "first_game", Title = "First Game", Description = "Launch and play your first game in KairoBox.", XpReward = 50, Unlocked = totalSecs > 0, ProgressText = totalSecs > 0 ? "Unlocked" : "0 / 1", R = 0,G = 198,B = 132 });
            // Progress values are capped at the goal, so 5400 seconds shows "60/60 min" rather
            // than 90.
            list.Add(new PlayBoxAchievement { Id = "one_hour_club", Title = "1 Hour Club", Description = "Accumulate 1 hour of total playtime.", XpReward = 80, Unlocked = totalSecs >= 3600, ProgressText = String.Format("{0}/60 min", Math.Min(60, (int)(totalSecs / 60))), R = 255,G = 186,B = 20 });
            list.Add(new PlayBoxAchievement { Id = "ten_hours", Title = "10 Hours Played", Description = "Accumulate 10 hours of total playtime.", XpReward = 200, Unlocked = totalSecs >= 36000, ProgressText = String.Format("{0:0.0}/10.0 hr", Math.Min(10.0, totalSecs / 3600.0)), R = 255,G = 140,B = 40 });
            list.Add(new PlayBoxAchievement { Id = "retro_explorer", Title = "Retro Explorer", Description = "Own games across at least 3 consoles.", XpReward = 90, Unlocked = distinctOwned >= 3, ProgressText = String.Format("{0}/3 consoles", Math.Min(3, distinctOwned)), R = 168,G = 108,B = 255 });
            list.Add(new PlayBoxAchievement { Id = "five_console_master", Title = "5 Console Master", Description = "Play games on 5 or more different consoles.", XpReward = 180, Unlocked = distinctPlayed >= 5, ProgressText = String.Format("{0}/5 played", Math.Min(5, distinctPlayed)), R = 0,G = 162,B = 255 });
            list.Add(new PlayBoxAchievement { Id = "ten_games", Title = "10+ Games", Description = "Build a library of 10 or more games.", XpReward = 70, Unlocked = totalGames >= 10, ProgressText = String.Format("{0}/10 games", Math.Min(10, totalGames)), R = 56,G = 189,B = 248 });
            list.Add(new PlayBoxAchievement { Id = "hundred_games", Title = "100 Games Collection", Description = "Collect 100 or more games in KairoBox.", XpReward = 300, Unlocked = totalGames >= 100, ProgressText = String.Format("{0}/100 games", Math.Min(100, totalGames)), R = 244,G = 114,B = 182 });
            list.Add(new PlayBoxAchievement { Id = "hd_console", Title = "HD Era Pioneer", Description = "Add an HD console title (PS2/PS3/PS4/Wii U/Switch).", XpReward = 100, Unlocked = hdUsed, ProgressText = hdUsed ? "Unlocked" : "0 / 1", R = 0,G = 114,B = 224 });
            list.Add(new PlayBoxAchievement { Id = "fav_collector", Title = "Favorite Collector", Description = "Mark at least 3 games as Favorites.", XpReward = 60, Unlocked = favCount >= 3, ProgressText = String.Format("{0}/3 favs", Math.Min(3, favCount)), R = 240,G = 96,B = 120 });
            // Curator unlocks on three curated entries or on one completed entry, so its text can
            // read "1/3 curated" while unlocked.
            list.Add(new PlayBoxAchievement { Id = "museum_curator", Title = "Museum Curator", Description = "Rate, review, or complete 3 games in your Museum.", XpReward = 150, Unlocked = curatedCount >= 3 || (completedCount >= 1), ProgressText = String.Format("{0}/3 curated", Math.Min(3, curatedCount)), R = 45,G = 212,B = 191 });
            int unlockedCount = 0; int bonusXp = 0;
            // Bonus XP is the sum of rewards of unlocked achievements only.
            foreach (PlayBoxAchievement a in list) { if (a.Unlocked) { unlockedCount++; bonusXp += a.XpReward; } }

            // Worked example: 7200 seconds, 12 games, 2 favourites and 1 completed entry give 240
            // + 180 + 50 + 60 = 530 play XP; if only First Game, 1 Hour Club, 10+ Games and Museum
            // Curator unlock (50 + 80 + 70 + 150 = 350), the total is 880.
            int xpFromPlay = (int)(totalSecs / 30) + totalGames * 15 + favCount * 25 + completedCount * 60;
            int xp = xpFromPlay + bonusXp;
            // Each level spans 150 XP starting at level 1: 880 XP gives level 880 / 150 + 1 = 6,
            // with 880 % 150 = 130 XP into it.
            int level = Math.Max(1, (xp / 150) + 1);
            int xpInLevel = xp % 150;
            // Ranks begin at levels 4, 8, 15 and 20, which is 450, 1050, 2100 and 2850 XP; below
            // level 4 the rank is "Retro Explorer".
            string rank = level >= 20 ? "Mythic Curator" : level >= 15 ? "Legend" : level >= 8 ? "Pro Gamer" : level >= 4 ? "Console Veteran" : "Retro Explorer";
            return new IdentitySummary { Xp = xp, Level = level, XpInLevel = xpInLevel, RankName = rank, UnlockedCount = unlockedCount, TotalAchievements = list.Count, Achievements = list };
        }

        /// <summary>
        /// Labels a genre by lower-cased substring matches on the title, testing the keyword groups
        /// in a fixed order and returning the first match, so a title with words from two groups
        /// gets the earlier group's label; the console tag is consulted only when no title word
        /// matches.
        /// </summary>
        public static string InferGenre(string title, string consoleTag)
        {
            string t = (title ?? "").ToLowerInvariant();
            if (t.Contains("mario") || t.Contains("sonic") || t.Contains("crash") || t.Contains("rayman") || t.Contains("donkey kong") || t.Contains("kirby") || t.Contains("megaman") || t.Contains("mega man") || t.Contains("spyro") || t.Contains("klonoa")) return "Platformer";
            if (t.Contains("fifa") || t.Contains("pes") || t.Contains("nba") || t.Contains("nhl") || t.Contains("nfl") || t.Contains("madden") || t.Contains("tony hawk") || t.Contains("tennis") || t.Contains("golf") || t.Contains("boxing") || t.Contains("wwe")) return "Sports";
            if (t.Contains("need for speed") || t.Contains("gran turismo") || t.Contains("mario kart") || t.Contains("burnout") || t.Contains("ridge racer") || t.Contains("f-zero") || t.Contains("wipeout") || t.Contains("racing") || t.Contains("rally") || t.Contains("forza")) return "Racing";
            if (t.Contains("street fighter") || t.Contains("tekken") || t.Contains("mortal kombat") || t.Contains("king of fighters") || t.Contains("smash") || t.Contains("soulcalibur") || t.Contains("guilty gear") || t.Contains("dragon ball") || t.Contains("naruto")) return "Fighting";
            if (t.Contains("final fantasy") || t.Contains("pokemon") || t.Contains("pokémon") || t.Contains("zelda") || t.Contains("chrono") || t.Contains("persona") || t.Contains("dragon quest") || t.Contains("fire emblem") || t.Contains("golden sun") || t.Contains("tales of") || t.Contains("kingdom hearts") || t.Contains("elder scrolls")) return "RPG / Adventure";
            if (t.Contains("resident evil") || t.Contains("silent hill") || t.Contains("metal gear") || t.Contains("god of war") || t.Contains("devil may cry") || t.Contains("gta") || t.Contains("grand theft auto") || t.Contains("castlevania") || t.Contains("metroid") || t.Contains("contra") || t.Contains("halo") || t.Contains("doom") || t.Contains("call of duty")) return "Action";
            if (t.Contains("tetris") || t.Contains("puzzle") || t.Contains("puyo") || t.Contains("lumines") || t.Contains("columns") || t.Contains("dr. mario") || t.Contains("chess")) return "Puzzle";
            if (t.Contains("civilization") || t.Contains("advance wars") || t.Contains("command") || t.Contains("tactics") || t.Contains("xcom") || t.Contains("simcity") || t.Contains("harvest moon")) return "Strategy / Sim";
            if (String.Equals(consoleTag, "ARCADE", StringComparison.OrdinalIgnoreCase) || String.Equals(consoleTag, "NEOGEO", StringComparison.OrdinalIgnoreCase)) return "Arcade";
            // A null title, or a title matching no group on any console other than the two arcade
            // tags, falls back to this label.
            return "Retro / Other";
        }

        /// <summary>
        /// Sums history values per month across all consoles and returns up to maxMonths of the
        /// newest months, ordered oldest first.
        /// </summary>
        public static List<KeyValuePair<string, long>> GetMonthlyTotals(Dictionary<string, long> history, int maxMonths)
        {
            Dictionary<string, long> byMonth = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (history != null)
            {
                foreach (KeyValuePair<string, long> kv in history)
                {
                    // Keys with no "|" or with it first have no month part and are skipped.
                    int bar = kv.Key.IndexOf('|'); if (bar <= 0) continue;
                    string ym = kv.Key.Substring(0, bar);
                    long cur; byMonth.TryGetValue(ym, out cur); byMonth[ym] = cur + kv.Value;
                }
            }
            List<KeyValuePair<string, long>> list = new List<KeyValuePair<string, long>>(byMonth);
            // Sorting the "yyyy-MM" keys descending as text puts the newest month first, so
            // trimming from the end keeps the latest months; Reverse then restores
            // oldest-to-newest order, e.g. five months with maxMonths 3 returns the three latest,
            // earliest of them first.
            list.Sort((a, b) => { return string.Compare(b.Key, a.Key, StringComparison.Ordinal); });
            if (list.Count > maxMonths) list.RemoveRange(maxMonths, list.Count - maxMonths);
            list.Reverse();
            return list;
        }
    }

    /// <summary>
    /// PlayBox Theme Marketplace (local marketplace engine).
    /// Built-in premium presets + parser for local community modding shell theme packets (.pbtheme).
    /// </summary>
    public sealed class PlayBoxThemeDef
    {
        /// <summary>
        /// Community themes take Id from their file name without extension.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Author = "KairoBox";
        public string Description = "";
        /// <summary>
        /// The five Hex fields hold colour strings; their defaults equal the first built-in theme,
        /// so a community file that sets no colours looks like it.
        /// </summary>
        public string ShellHex = "#000000";
        public string SurfaceHex = "#0A0C10";
        public string SurfaceAltHex = "#12161E";
        public string LineHex = "#202734";
        public string AccentHex = "#00A9E0";
        /// <summary>
        /// Set only for themes read from .pbtheme files.
        /// </summary>
        public bool IsCommunity;
    }

    public static class ThemeMarketplaceEngine
    {
        /// <summary>
        /// Builds a new list on each call, so callers may change it without affecting later calls.
        /// </summary>
        public static List<PlayBoxThemeDef> GetBuiltInThemes()
        {
            return new List<PlayBoxThemeDef>
            {
                new PlayBoxThemeDef { Id = "oled_black", Name = "Minimalist OLED Black", Author = "KairoBox Official", Description = "True #000000 OLED dark shell with Switch Cyan accents.", ShellHex = "#000000", SurfaceHex = "#0A0C10", SurfaceAltHex = "#12161E", LineHex = "#202734", AccentHex = "#00A9E0" },
                new PlayBoxThemeDef { Id = "ps2_dashboard", Name = "PS2 Dashboard", Author = "KairoBox Official", Description = "Deep PlayStation 2 midnight blue with cobalt glow.", ShellHex = "#020817", SurfaceHex = "#07132B", SurfaceAltHex = "#0C1E3E", LineHex = "#1B3A6B", AccentHex = "#00A2FF" },
                new PlayBoxThemeDef { Id = "psp_xmb", Name = "PSP XMB Wave", Author = "KairoBox Official", Description = "Sleek PlayStation Portable obsidian & sky-blue XMB palette.", ShellHex = "#050B14", SurfaceHex = "#0B172A", SurfaceAltHex = "#13233D", LineHex = "#243B5E", AccentHex = "#38BDF8" },
                new PlayBoxThemeDef { Id = "xbox_360", Name = "Xbox 360 Blades", Author = "KairoBox Official", Description = "Classic Xbox 360 dark graphite with signature emerald green.", ShellHex = "#060B08", SurfaceHex = "#0E1712", SurfaceAltHex = "#16241C", LineHex = "#243B2E", AccentHex = "#22C55E" }
            };
        }

        /// <summary>
        /// Builds one theme per .pbtheme file, starting from the class defaults with Id and Name
        /// from the file name and Author "Community", then overriding fields from KEY=value lines.
        /// </summary>
        public static List<PlayBoxThemeDef> LoadCommunityThemes(string baseDir)
        {
            List<PlayBoxThemeDef> list = new List<PlayBoxThemeDef>();
            try
            {
                string dir = Path.Combine(baseDir, "saves", "themes");
                if (!Directory.Exists(dir)) return list;
                string[] files = Directory.GetFiles(dir, "*.pbtheme");
                // The catch surrounds this whole loop, so one unreadable file ends the scan and
                // returns only themes added before it.
                foreach (string f in files)
                {
                    PlayBoxThemeDef t = new PlayBoxThemeDef { IsCommunity = true, Id = Path.GetFileNameWithoutExtension(f), Name = Path.GetFileNameWithoutExtension(f), Author = "Community" };
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        // Lines without "=" or with it first are ignored; keys are trimmed and
                        // upper-cased, so "accent = #fff" sets AccentHex, unknown keys are ignored
                        // and a later line for a key overrides an earlier one.
                        int eq = line.IndexOf('='); if (eq <= 0) continue;
                        string k = line.Substring(0, eq).Trim().ToUpperInvariant();
                        // The value is everything after the first "=", trimmed, and is stored
                        // without checking its format.
                        string v = line.Substring(eq + 1).Trim();
                        if (k == "NAME") t.Name = v; else if (k == "AUTHOR") t.Author = v; else if (k == "DESC") t.Description = v;
                        else if (k == "SHELL") t.ShellHex = v; else if (k == "SURFACE") t.SurfaceHex = v; else if (k == "SURFACE_ALT") t.SurfaceAltHex = v; else if (k == "LINE") t.LineHex = v; else if (k == "ACCENT") t.AccentHex = v;
                    }
                    list.Add(t);
                }
            }
            catch { }
            return list;
        }
    }

    /// <summary>
    /// Smart Controller Studio engine: per-device/game/console mapping profiles (KairoBox v3.0).
    /// Device presets + swap A/B + rumble toggle + deadzone per scope.
    /// </summary>
    public sealed class ControllerProfileDef
    {
        /// <summary>
        /// ResolveProfile looks for scopes "GLOBAL", "CON:" plus an upper-case console tag, and
        /// "GAME:" plus a game key.
        /// </summary>
        public string ScopeKey = "GLOBAL";
        public string DevicePreset = "Auto (Detected)";
        public bool SwapAB = false;
        public bool Rumble = true;
        /// <summary>
        /// LoadProfiles clamps this to 5..35 when reading; nothing clamps it when it is set or
        /// saved.
        /// </summary>
        public int DeadzonePercent = 15;
    }

    public static class ControllerStudioEngine
    {
        private static string GetProfilesFile(string baseDir) { return Path.Combine(baseDir, "saves", "controller_profiles.txt"); }

        /// <summary>
        /// The first name equals ControllerProfileDef's default DevicePreset.
        /// </summary>
        public static string[] GetPresetNames()
        {
            return new string[] { "Auto (Detected)", "DualSense (PS5)", "Xbox Series / One", "Nintendo Switch Pro", "Keyboard / WASD" };
        }

        /// <summary>
        /// Reads profiles into a case-insensitive map keyed by decoded scope; later lines for the
        /// same scope win and entries with a blank scope are dropped.
        /// </summary>
        public static Dictionary<string, ControllerProfileDef> LoadProfiles(string baseDir)
        {
            Dictionary<string, ControllerProfileDef> dict = new Dictionary<string, ControllerProfileDef>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = GetProfilesFile(baseDir);
                if (!File.Exists(f)) return dict;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    // Format: SCOPE|DEVICEPRESET|SWAP|RUMBLE|DEADZONE
                    string[] p = line.Split('|'); if (p.Length < 5) continue;
                    ControllerProfileDef def = new ControllerProfileDef();
                    try
                    {
                        // Scope is Base64 on disk; text that fails to decode is used as is.
                        def.ScopeKey = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(p[0].Trim()));
                    }
                    catch { def.ScopeKey = p[0].Trim(); }
                    def.DevicePreset = p[1].Trim();
                    def.SwapAB = (p[2].Trim() == "1");
                    // Swap is on only for "1", while rumble is on for anything except "0", so a
                    // damaged rumble field leaves rumble enabled.
                    def.Rumble = (p[3].Trim() != "0");
                    // The deadzone is clamped into 5..35, so 50 becomes 35 and 2 becomes 5; an
                    // unparsable value keeps the default 15.
                    int dz; if (int.TryParse(p[4].Trim(), out dz)) def.DeadzonePercent = Math.Max(5, Math.Min(35, dz));
                    if (!String.IsNullOrWhiteSpace(def.ScopeKey)) dict[def.ScopeKey] = def;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Writes one line per profile in the column order LoadProfiles reads; pipes in the preset
        /// name become "/" so the five columns stay aligned.
        /// </summary>
        public static void SaveProfiles(string baseDir, Dictionary<string, ControllerProfileDef> dict)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                List<string> lines = new List<string>();
                lines.Add("# KairoBox 3.0 Smart Controller Studio Profiles");
                foreach (KeyValuePair<string, ControllerProfileDef> kv in dict)
                {
                    ControllerProfileDef d = kv.Value;
                    if (d == null || String.IsNullOrWhiteSpace(d.ScopeKey)) continue;
                    string b64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(d.ScopeKey));
                    string pres = (d.DevicePreset ?? "Auto (Detected)").Replace("|", "/");
                    lines.Add(b64 + "|" + pres + "|" + (d.SwapAB ? "1" : "0") + "|" + (d.Rumble ? "1" : "0") + "|" + d.DeadzonePercent);
                }
                File.WriteAllLines(GetProfilesFile(baseDir), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Resolves the effective controller profile for a game: per-game scope = priority; else console scope; else GLOBAL.
        /// </summary>
        public static ControllerProfileDef ResolveProfile(Dictionary<string, ControllerProfileDef> dict, string gameKey, string consoleTag)
        {
            // A null map yields a fresh default profile, as does a map where no scope matches.
            if (dict == null) return new ControllerProfileDef();
            ControllerProfileDef d;
            // Game scope wins over console scope, which wins over GLOBAL; the stored object itself
            // is returned, so changing it changes the map entry.
            if (!String.IsNullOrEmpty(gameKey) && dict.TryGetValue("GAME:" + gameKey, out d)) return d;
            // The console tag is upper-cased before lookup, so in a case-sensitive map only
            // upper-case "CON:" keys can match.
            if (!String.IsNullOrEmpty(consoleTag) && dict.TryGetValue("CON:" + consoleTag.ToUpperInvariant(), out d)) return d;
            if (dict.TryGetValue("GLOBAL", out d)) return d;
            return new ControllerProfileDef();
        }
    }

    /// <summary>
    /// Speedrunner Mode engine (KairoBox v3.0).
    /// Tracks personal best run timers per game/category, provides formatted display, and a weekly speedrun challenge index.
    /// </summary>
    public sealed class SpeedrunRecord
    {
        /// <summary>
        /// GameKey and Category together form the map key "GameKey::Category" in both LoadRecords
        /// and SubmitRun.
        /// </summary>
        public string GameKey = "";
        public string Title = "";
        public string ConsoleTag = "";
        public string Category = "Any%";
        /// <summary>
        /// Best time in milliseconds; records at zero or below are neither loaded nor saved.
        /// </summary>
        public long BestMs = 0;
        public long RecordedUtcTicks = 0;
    }

    public static class SpeedrunEngine
    {
        private static string GetFile(string baseDir) { return Path.Combine(baseDir, "saves", "KairoBox_speedruns.txt"); }

        /// <summary>
        /// Formats as minutes:seconds.hundredths, adding an hours field from one hour up, with
        /// hundredths truncated: 83456 ms gives "01:23.45" and 3723450 ms gives "01:02:03.45";
        /// negative input shows as zero.
        /// </summary>
        public static string FormatTimeMs(long ms)
        {
            if (ms < 0) ms = 0;
            TimeSpan ts = TimeSpan.FromMilliseconds(ms);
            if (ts.TotalHours >= 1.0)
                return String.Format("{0:00}:{1:00}:{2:00}.{3:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds, (ts.Milliseconds / 10));
            // Below one hour TotalMinutes is under 60, so the minutes field holds at most two
            // digits.
            return String.Format("{0:00}:{1:00}.{2:00}", (int)ts.TotalMinutes, ts.Seconds, (ts.Milliseconds / 10));
        }

        /// <summary>
        /// Lines with fewer than four fields, a blank game key or a time not above zero are
        /// skipped; duplicates of a "GameKey::Category" key keep the last line.
        /// </summary>
        public static Dictionary<string, SpeedrunRecord> LoadRecords(string baseDir)
        {
            Dictionary<string, SpeedrunRecord> dict = new Dictionary<string, SpeedrunRecord>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = GetFile(baseDir);
                if (!File.Exists(f)) return dict;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] p = line.Split('|'); if (p.Length < 4) continue;
                    // Format: KEY|CATEGORY|BEST_MS|TICKS|CONSOLE|TITLE
                    string key = p[0].Trim();
                    SpeedrunRecord r = new SpeedrunRecord();
                    // The key is Base64 on disk; text that fails to decode is used as is.
                    try { r.GameKey = Encoding.UTF8.GetString(Convert.FromBase64String(key)); }
                    catch { r.GameKey = key; }
                    r.Category = p[1].Trim();
                    // TryParse writes 0 on failure, which fails the BestMs check below and drops
                    // the line.
                    long.TryParse(p[2].Trim(), out r.BestMs);
                    long.TryParse(p[3].Trim(), out r.RecordedUtcTicks);
                    if (p.Length > 4) r.ConsoleTag = p[4].Trim();
                    if (p.Length > 5) r.Title = p[5].Trim();
                    if (!String.IsNullOrWhiteSpace(r.GameKey) && r.BestMs > 0)
                        dict[r.GameKey + "::" + r.Category] = r;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>
        /// Category, console and title get pipes turned into "/" so the six columns stay aligned;
        /// the title also loses line breaks.
        /// </summary>
        public static void SaveRecords(string baseDir, Dictionary<string, SpeedrunRecord> dict)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                List<string> lines = new List<string>();
                lines.Add("# KairoBox 3.0 Speedrun Personal Bests");
                foreach (var kv in dict)
                {
                    SpeedrunRecord r = kv.Value;
                    if (r == null || r.BestMs <= 0) continue;
                    string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(r.GameKey ?? ""));
                    string cat = (r.Category ?? "Any%").Replace("|", "/");
                    string con = (r.ConsoleTag ?? "").Replace("|", "/");
                    string title = (r.Title ?? "").Replace("|", "/").Replace("\r", "").Replace("\n", "");
                    lines.Add(b64 + "|" + cat + "|" + r.BestMs + "|" + r.RecordedUtcTicks + "|" + con + "|" + title);
                }
                File.WriteAllLines(GetFile(baseDir), lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Attempts to record a new run; updates PB only if faster than previous PB (or no PB exists). Returns true if new PB was set.
        /// </summary>
        public static bool SubmitRun(string baseDir, Dictionary<string, SpeedrunRecord> dict, string gameKey, string title, string consoleTag, string category, long elapsedMs)
        {
            // A null map, blank game key or non-positive time returns false without saving; a
            // blank category becomes "Any%", any other is trimmed.
            if (dict == null || String.IsNullOrWhiteSpace(gameKey) || elapsedMs <= 0) return false;
            string cat = String.IsNullOrWhiteSpace(category) ? "Any%" : category.Trim();
            string key = gameKey + "::" + cat;
            SpeedrunRecord cur;
            // A run is a new best when no record exists for the key, the stored best is not
            // positive, or the run is strictly faster; a tie does not count.
            bool isNew = !dict.TryGetValue(key, out cur) || cur.BestMs <= 0 || elapsedMs < cur.BestMs;
            if (isNew)
            {
                // A new record object replaces the old one, and the whole file is rewritten at
                // once, so each new best is on disk before the method returns.
                dict[key] = new SpeedrunRecord { GameKey = gameKey, Title = title ?? "", ConsoleTag = consoleTag ?? "", Category = cat, BestMs = elapsedMs, RecordedUtcTicks = DateTime.UtcNow.Ticks };
                SaveRecords(baseDir, dict);
            }
            return isNew;
        }

        /// <summary>Picks a deterministic weekly speedrun challenge index from the current year and ISO-style week number.</summary>
        public static int GetWeeklyIndex(int totalCount)
        {
            // A zero or negative count returns 0.
            if (totalCount <= 0) return 0;
            var cal = System.Globalization.CultureInfo.InvariantCulture.Calendar;
            // Weeks start on Monday under the first-four-day rule, so the index stays fixed for a
            // whole week; within a year the seed rises by one per week, so with a count of 10
            // successive weeks step through indexes one apart, wrapping after 9.
            int week = cal.GetWeekOfYear(DateTime.Today, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            int seed = (DateTime.Today.Year * 100) + week;
            return Math.Abs(seed) % totalCount;
        }
    }

    /// <summary>
    /// Performance Profiler: FPS/frame-time average per game (KairoBox v3.0).
    /// </summary>
    public sealed class PerfHistoryEntry
    {
        public string GameKey = "";
        public string Title = "";
        /// <summary>
        /// Defaults describe 60 fps, about 16.6 ms per frame, with Samples at 0.
        /// </summary>
        public double AvgFps = 60.0;
        public double AvgFrameMs = 16.6;
        /// <summary>
        /// Number of samples behind the two averages.
        /// </summary>
        public int Samples = 0;
    }
}
