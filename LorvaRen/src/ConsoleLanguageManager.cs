using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LorvaRen
{
    /*
     * Console UI language.
     * ------------------------------------------------------------------
     * Source of truth for language is srv/saves/console_lang.cfg (single
     * int = PS4 SystemLanguage id). SetAndApplyLanguage writes it and then
     * propagates the matching value to every emulator's own config so the
     * user never has to touch a setting inside the emulators.
     *
     * GetOrbisLanguageCode(baseDir)                       <- read from store
     * ResolveSafeOrbisLanguageForGame(baseDir,
     *        gameFilePath)                                <- falls back to
     *        English (US) when Turkish is stored but the game lacks the TR pack
     */
    public static class ConsoleLanguageManager
    {
        public sealed class LangOption
        {
            public int    OrbisId;
            public string NpCode;        // np_language for shadps4-issn / users.json
            public string Rpcs3Name;     // enum name used in RPCS3 config.yml
            public string PpssppCode;    // PPSSPP system.iso_code
            public string DisplayName;
            public LangOption(int orbisId, string npCode, string rpcs3Name, string ppssppCode, string displayName)
            {
                OrbisId = orbisId; NpCode = npCode; Rpcs3Name = rpcs3Name;
                PpssppCode = ppssppCode; DisplayName = displayName;
            }
        }

        // 10 supported languages. Turkish (OrbisId=19) is FIRST. Index 1
        // (English US) is the safe global fallback when a per-game Turkish
        // selection resolves against an install with no TR XPKG present.
        public static readonly LangOption[] Options = new LangOption[]
        {
            new LangOption(19, "tr",    "Turkish",              "tr_TR", "TR — Türkçe (Dublaj / Altyazı)"),
            new LangOption( 1, "en",    "English (US)",         "en_US", "EN — English (US)"),
            new LangOption(18, "en",    "English (UK)",         "en_GB", "UK — English (UK)"),
            new LangOption( 8, "ru",    "Russian",              "ru_RU", "RU — Русский"),
            new LangOption( 2, "fr",    "French",               "fr_FR", "FR — Français"),
            new LangOption( 4, "de",    "German",               "de_DE", "DE — Deutsch"),
            new LangOption( 5, "it",    "Italian",              "it_IT", "IT — Italiano"),
            new LangOption( 6, "es",    "Spanish",              "es_ES", "ES — Español"),
            new LangOption(16, "pl",    "Polish",               "pl_PL", "PL — Polski"),
            new LangOption(11, "pt",    "Portuguese (Brazil)",  "pt_BR", "BR — Português (Brasil)"),
        };

        /// <summary>Read the stored language id (0..30). Defaults to English (US).</summary>
        public static int GetOrbisLanguageCode(string baseDir)
        {
            try
            {
                string cfg = GetCfgPath(baseDir);
                if (File.Exists(cfg))
                {
                    int v;
                    // Contents that fail to parse or fall outside 0..30 are ignored and English
                    // (US) is returned.
                    if (int.TryParse(File.ReadAllText(cfg).Trim(), out v))
                        if (v >= 0 && v <= 30) return v;
                }
            }
            catch { }
            // Any read error also lands here, so a missing or damaged file means id 1.
            return 1; // default English (US)
        }

        private static string GetCfgPath(string baseDir)
        {
            return Path.Combine(baseDir, "saves", "console_lang.cfg");
        }

        /// <summary>Lookup an Option by OrbisId. Falls back to English (US).</summary>
        public static LangOption FindOption(int orbisId)
        {
            for (int i = 0; i < Options.Length; i++)
                if (Options[i].OrbisId == orbisId) return Options[i];
            // Options[1] is English (US); reordering the table changes this fallback.
            return Options[1];
        }

        /// <summary>
        /// Inspect the on-disk PS4 game install for the complete TR pack
        /// (lang_turkish_text.xpps + lang_turkish_audio.xpps + psarc/turkish_a.psarc).
        /// Returns true if the install supports a complete Turkish experience
        /// (text + audio + voice banks all present), or if the install layout
        /// is unknown.
        /// </summary>
        public static bool HasCompleteTurkishPack(string ps4GameRoot)
        {
            // Unknown or absent layouts return true so the stored Turkish choice is kept rather
            // than overridden.
            if (string.IsNullOrEmpty(ps4GameRoot)) return true;  // unknown game, trust store
            if (!Directory.Exists(ps4GameRoot))    return true;
            string cache = Path.Combine(ps4GameRoot, "art", "cache");
            if (!Directory.Exists(cache))           return true;

            string textXpkg  = Path.Combine(cache, "lang_turkish_text.xpps");
            string audioXpkg = Path.Combine(cache, "lang_turkish_audio.xpps");
            string voiceArc  = Path.Combine(cache, "psarc", "turkish_a.psarc");
            // Once the cache folder exists, any missing pack file means the install has no usable
            // Turkish.
            if (!File.Exists(textXpkg))  return false;
            if (!File.Exists(audioXpkg)) return false;
            if (!File.Exists(voiceArc))  return false;

            try
            {
                long szText   = new FileInfo(textXpkg).Length;
                long szAudio  = new FileInfo(audioXpkg).Length;
                long szVoice  = new FileInfo(voiceArc).Length;
                // Sanity: a real TR pack is larger than 1 MB / 10 MB / 50 MB
                // each. Anything smaller is a placeholder / partial copy.
                if (szText  <=      1000000L) return false;
                if (szAudio <=     10000000L) return false;
                if (szVoice <=     50000000L) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolve the per-game TR safety net. If the user has Turkish
        /// persisted in the store but THIS game's install lacks the TR
        /// pack, fall back to the global English (US) value.
        /// </summary>
        public static int ResolveSafeOrbisLanguageForGame(string baseDir, string gameFilePath)
        {
            int storeId = GetOrbisLanguageCode(baseDir);

            // Only the Turkish id is checked; every other stored language is returned unchanged.
            if (storeId == 19 && !string.IsNullOrEmpty(gameFilePath))
            {
                try
                {
                    // A file path is reduced to its folder, while a directory path is inspected
                    // directly.
                    string root = File.Exists(gameFilePath)
                        ? Path.GetDirectoryName(gameFilePath)
                        : gameFilePath;
                    if (!HasCompleteTurkishPack(root))
                    {
                        // Partial -> fall back to English (US)
                        return 1; // safe, English (US)
                    }
                }
                catch { }
            }
            return storeId;
        }

        /// <summary>
        /// Persist the chosen language to srv/saves/console_lang.cfg and
        /// propagate the matching value to the user's config files of every
        /// emulator that ships in /engines/. The per-emulator step is what
        /// lets the user NEVER have to touch a setting inside the emulator
        /// itself — when the engine boots it reads its native config file
        /// and already speaks the right language.
        /// </summary>
        public static void SetAndApplyLanguage(string baseDir, int orbisId, out string statusMsg)
        {
            LangOption opt = FindOption(orbisId);
            UTF8Encoding noBom = new UTF8Encoding(false);

            // 1) Source-of-truth for the Settings panel itself.
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                // The id written is the resolved option's, so an unknown id is stored as 1, not as
                // passed.
                File.WriteAllText(GetCfgPath(baseDir), opt.OrbisId.ToString(), noBom);
            }
            catch { }

            int touched = 0;

            // 2) shadps4-issn config.json + custom_configs/<gameId>.json shape
            string[] shadRoots = new string[]
            {
                Path.Combine(baseDir, "engines", "shadps4-issn", "user"),
                Path.Combine(baseDir, "engines", "shadps4",      "user"),
            };
            foreach (string shad in shadRoots)
            {
                if (!Directory.Exists(shad)) continue;
                // Files known to carry the `console_language` key:
                //   user/config.json                               (global)
                //   user/custom_configs/<gameId>.json              (per-game)
                List<string> paths = new List<string>();
                string cfgA = Path.Combine(shad, "config.json");
                if (File.Exists(cfgA)) paths.Add(cfgA);
                string[] overrideDirs = new string[] { "custom_configs" };
                // Each override directory contributes all of its top-level JSON files.
                foreach (string d in overrideDirs)
                {
                    string dir = Path.Combine(shad, d);
                    if (!Directory.Exists(dir)) continue;
                    string[] files = Directory.GetFiles(dir, "*.json");
                    for (int i = 0; i < files.Length; i++) paths.Add(files[i]);
                }
                for (int p = 0; p < paths.Count; p++)
                {
                    try
                    {
                        string txt = File.ReadAllText(paths[p], noBom);
                        string updated = Regex.Replace(
                            txt,
                            "\"console_language\"\\s*:\\s*-?\\d+",
                            "\"console_language\": " + opt.OrbisId);
                        if (!string.Equals(txt, updated, StringComparison.Ordinal))
                            File.WriteAllText(paths[p], updated, noBom);
                        // Counted even when the file already held the value and nothing was
                        // written.
                        touched++;
                    }
                    catch { }
                }

                // shadps4-issn also keeps the NP language code in users.json
                string usersPath = Path.Combine(shad, "users.json");
                if (File.Exists(usersPath))
                {
                    try
                    {
                        string txt = File.ReadAllText(usersPath, noBom);
                        string updated = Regex.Replace(
                            txt,
                            "\"np_language\"\\s*:\\s*\"[^\"]*\"",
                            "\"np_language\": \"" + opt.NpCode + "\"");
                        if (!string.Equals(txt, updated, StringComparison.Ordinal))
                            File.WriteAllText(usersPath, updated, noBom);
                    }
                    catch { }
                }
            }

            // 3) RPCS3 config.yml (preserving comments by regex, not YAML rewrite)
            try
            {
                string rpcs3Cfg = Path.Combine(baseDir, "engines", "rpcs3", "config", "config.yml");
                if (File.Exists(rpcs3Cfg))
                {
                    string txt = File.ReadAllText(rpcs3Cfg, noBom);
                    string updated = Regex.Replace(
                        txt,
                        "Language:\\s*[^\\r\\n]+",
                        "Language: " + opt.Rpcs3Name);
                    if (!string.Equals(txt, updated, StringComparison.Ordinal))
                        { File.WriteAllText(rpcs3Cfg, updated, noBom); touched++; }
                }
            }
            catch { }

            statusMsg = opt.DisplayName + " (" + touched + " profil yeniləndi)";
        }
    }
}
