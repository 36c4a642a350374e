/*
 * Keeps a translation history as appended lines in saves/translator_history.txt, and per-language
 * phrase packs in saves/langpacks/<lang>.txt. History loads newest first, while recording only
 * appends, without reading the file. Pack entries are looked up case-insensitively, and a later
 * entry for the same phrase replaces an earlier one. ExplainGamingPhrase returns a fixed
 * description chosen by keywords, without touching any file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorvaRen
{
    public sealed class TranslatorHistoryEntry
    {
        /// <summary>
        /// Filled from DateTime.UtcNow.Ticks and used only for ordering.
        /// </summary>
        public long UtcTicks;
        public string TargetLang = "az";
        public string SourceText = "";
        public string TranslatedText = "";
    }

    public static class TranslatorStudioEngine
    {
        private static string GetHistoryFile(string baseDir) { return Path.Combine(baseDir, "saves", "translator_history.txt"); }
        private static string GetPacksDir(string baseDir) { return Path.Combine(baseDir, "saves", "langpacks"); }

        public static List<TranslatorHistoryEntry> LoadHistory(string baseDir)
        {
            var list = new List<TranslatorHistoryEntry>();
            try
            {
                string f = GetHistoryFile(baseDir); if (!File.Exists(f)) return list;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length >= 4)
                    {
                        var e = new TranslatorHistoryEntry();
                        // An unparsable tick count stays 0, so that entry sorts last.
                        long.TryParse(parts[0].Trim(), out e.UtcTicks);
                        e.TargetLang = parts[1].Trim();
                        // Both texts are Base64 in the file, so '|' and line breaks inside them
                        // survive. Invalid Base64 leaves the text empty.
                        try { e.SourceText = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2].Trim())); } catch { }
                        try { e.TranslatedText = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3].Trim())); } catch { }
                        // Entries with an empty source are dropped; an empty translation is kept.
                        if (!string.IsNullOrEmpty(e.SourceText)) list.Add(e);
                    }
                }
            }
            catch { }
            // Sorts by tick count, newest first.
            list.Sort((a, b) => b.UtcTicks.CompareTo(a.UtcTicks)); // Newest first
            return list;
        }

        public static void RecordTranslation(string baseDir, string targetLang, string sourceText, string translatedText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceText)) return;
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                string line = string.Join("|", new[] {
                    DateTime.UtcNow.Ticks.ToString(),
                    (targetLang ?? "az").Replace("|", ""),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(sourceText)),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(translatedText ?? ""))
                });
                // Appending never rewrites old lines, so the file only grows.
                File.AppendAllLines(GetHistoryFile(baseDir), new[] { line }, Encoding.UTF8);
            }
            catch { }
        }

        public static Dictionary<string, string> LoadLocalPack(string baseDir, string targetLang)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The packs folder is created even when only reading.
                string d = GetPacksDir(baseDir); Directory.CreateDirectory(d);
                // The code is lower-cased, so "AZ" and "az" share one file; a null code uses "az".
                string f = Path.Combine(d, (targetLang ?? "az").ToLowerInvariant() + ".txt");
                if (!File.Exists(f)) return dict;
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    // Each line splits at its first '='. A repeated phrase keeps its last value,
                    // so an entry appended later by AddLocalPackEntry replaces an older one.
                    int eq = line.IndexOf('='); if (eq > 0) dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return dict;
        }

        public static void AddLocalPackEntry(string baseDir, string targetLang, string sourcePhrase, string translatedPhrase)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePhrase) || string.IsNullOrWhiteSpace(translatedPhrase)) return;
                string d = GetPacksDir(baseDir); Directory.CreateDirectory(d);
                string f = Path.Combine(d, (targetLang ?? "az").ToLowerInvariant() + ".txt");
                // '=' in the source phrase becomes a space so the first '=' stays the separator;
                // the translation may keep '='. For example, "HP=MP" is stored as "HP MP=...".
                string entry = sourcePhrase.Replace("=", " ").Replace("\r", "").Replace("\n", "").Trim() + "=" + translatedPhrase.Replace("\r", "").Replace("\n", "").Trim();
                File.AppendAllLines(f, new[] { entry }, Encoding.UTF8);
            }
            catch { }
        }

        // Offline keyword-based explanation of common game phrases
        public static string ExplainGamingPhrase(string text)
        {
            // Checks run in order and the first match wins. Matching is by substring, so "continue
            // exploring" hits the menu rule before "exp" could select the RPG stat rule.
            string t = (text ?? "").ToLowerInvariant();
            if (t.Contains("new game") || t.Contains("continue") || t.Contains("load game")) return "Menu Navigation: Start a fresh save or resume your previous checkpoint.";
            if (t.Contains("hp") || t.Contains("mp") || t.Contains("exp") || t.Contains("lvl")) return "RPG HUD Stat: Health Points (HP), Magic/Mana (MP), Experience (EXP), Level (LVL).";
            if (t.Contains("save") || t.Contains("memory card") || t.Contains("checkpoint")) return "Progress Prompt: Writes your current state to SRAM / Memory Card.";
            return "In-Game Dialogue / UI Text — save frequently used phrases to your Local Pack for 0-API-cost offline translation.";
        }
    }
}
