/*
 * Checks for and installs application updates, and finds, checks and imports the BIOS, key and
 * firmware files that the emulators need. The updater runs on thread-pool threads:
 * CheckForUpdatesAsync downloads a JSON manifest and reads four string fields from it into an
 * UpdateCheckResult. DownloadAndLaunchUpdateAsync takes that result, streams the installer to a
 * temporary file, checks its SHA-256 against the manifest and starts it. BiosValidator builds a
 * fixed table of BiosSpec entries and searches the disk for each one, giving a BiosCheckResult
 * whose status depends on whether a file was found and whether its MD5 is listed. ImportBiosFile
 * copies a file chosen by the user into the folder that the scan searches first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Animation;

namespace LorvaRen
{
    /// <summary>
    /// Outcome of one manifest check. The defaults mean "not successful, no update", so a check
    /// that throws before any field is set still reports LatestVersion equal to CurrentVersion and
    /// empty strings rather than nulls.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool Success = false;
        public bool UpdateAvailable = false;
        public string LatestVersion = AutoUpdater.CurrentVersion;
        /// <summary>
        /// Can be empty even when Success is true, because Extract returns "" for a missing key;
        /// DownloadAndLaunchUpdateAsync then refuses the download.
        /// </summary>
        public string DownloadUrl = "";
        /// <summary>
        /// Hex digest from the manifest. The download step trims it and compares it
        /// case-insensitively, and refuses to start when it is empty or only whitespace.
        /// </summary>
        public string ExpectedSha256 = "";
        public string Notes = "";
        /// <summary>
        /// Set only on the failure path, from the exception message.
        /// </summary>
        public string Error = "";
    }

    /// <summary>
    /// Both async methods queue their work on the thread pool and call their callbacks on that pool
    /// thread, not on the caller's thread, so a UI caller has to marshal back to its own thread
    /// before touching controls.
    /// </summary>
    public static class AutoUpdater
    {
        /// <summary>
        /// Compared with the manifest version by IsNewer, sent in the User-Agent header, and used
        /// as the default LatestVersion. It must stay parseable by System.Version for the numeric
        /// comparison to apply.
        /// </summary>
        public const string CurrentVersion = "3.0.0";
        private const string DefaultManifestUrl = "https://app-updates.example/version.json";

        public static string GetManifestUrl(string baseDir)
        {
            try
            {
                string p = Path.Combine(baseDir, "saves", "update_url.txt");
                if (File.Exists(p))
                {
                    string u = File.ReadAllText(p, Encoding.UTF8).Trim();
                    if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return u;
                }
            }
            catch (Exception ex) { PlayBoxLog.Warn("AutoUpdater config read: " + ex.Message); }
            return DefaultManifestUrl;
        }

        /// <summary>
        /// Returns at once. The worker downloads the manifest, pulls out version, downloadUrl,
        /// sha256 and notes, and calls onDone exactly once on both the success and the failure
        /// path; onDone may be null. Success means only that the manifest was fetched, so the URL
        /// and digest can still be empty.
        /// </summary>
        public static void CheckForUpdatesAsync(string baseDir, Action<UpdateCheckResult> onDone)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate
            {
                var result = new UpdateCheckResult();
                try
                {
                    // SecurityProtocol is process-wide, so this affects every later request in the
                    // process. If setting it throws, the error is ignored and the request goes
                    // ahead.
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    string url = GetManifestUrl(baseDir);
                    string json = "";
                    using (var wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers.Add("User-Agent", "PlayBox-Updater/" + CurrentVersion);
                        json = wc.DownloadString(url);
                    }
                    // Each value comes from a regex match on the raw text rather than from a
                    // parsed JSON tree; a key that is missing or not a quoted string gives "".
                    string latest = Extract(json, "version");
                    string durl = Extract(json, "downloadUrl");
                    string sha = Extract(json, "sha256");
                    string notes = Extract(json, "notes");
                    // With no version in the manifest, latest equals CurrentVersion, so IsNewer
                    // returns false and no update is offered.
                    if (string.IsNullOrEmpty(latest)) latest = CurrentVersion;
                    result.Success = true;
                    result.LatestVersion = latest;
                    result.DownloadUrl = durl;
                    result.ExpectedSha256 = sha;
                    result.Notes = notes;
                    // Example: a manifest version of "3.1.0" against "3.0.0" compares as a newer
                    // Version, so UpdateAvailable becomes true.
                    result.UpdateAvailable = IsNewer(latest, CurrentVersion);
                }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Error = ex.Message;
                    PlayBoxLog.Warn("Update check failed: " + ex.Message);
                }
                if (onDone != null) onDone(result);
            }));
        }

        /// <summary>
        /// Validates the input, downloads to a .part file, renames it to .exe, checks the SHA-256,
        /// starts the installer, and then calls onDone(true, path). Any exception ends in
        /// onDone(false, message) instead. onProgress receives whole percentages from 0 to 100, and
        /// only when the server reports a length.
        /// </summary>
        public static void DownloadAndLaunchUpdateAsync(UpdateCheckResult info, Action<int> onProgress, Action<bool, string> onDone)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate
            {
                try
                {
                    // Both checks throw before any network work, so passing the result of a failed
                    // check ends directly in onDone(false, message).
                    if (info == null || string.IsNullOrEmpty(info.DownloadUrl)) throw new Exception(Loc.L("Endirmə linki tapılmadı.", "Download link not found.", "İndirme bağlantısı bulunamadı.", "Ссылка для скачивания не найдена.", "Enlace de descarga no encontrado."));
                    if (string.IsNullOrEmpty(info.ExpectedSha256) || string.IsNullOrEmpty(info.ExpectedSha256.Trim())) throw new Exception(Loc.L("SHA-256 yoxlama məlumatı tapılmadı.", "SHA-256 checksum not provided.", "SHA-256 doğrulama bilgisi bulunamadı.", "Контрольная сумма SHA-256 не указана.", "No se proporcionó la suma SHA-256."));
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    // Keeps only letters, digits, dot, underscore and hyphen for use in the file
                    // name. For example, "3.1.0/beta 2" becomes "3.1.0beta2". A null version, or
                    // one with nothing left after stripping, becomes "latest".
                    string ver = Regex.Replace(info.LatestVersion ?? "latest", @"[^0-9A-Za-z._-]", "");
                    if (string.IsNullOrEmpty(ver)) ver = "latest";
                    // Gives a path such as %TEMP%\PlayBox_Setup_3.1.0.exe. The data goes to the
                    // .part path first, so an interrupted download never sits under the .exe name.
                    string temp = Path.Combine(Path.GetTempPath(), "PlayBox_Setup_" + ver + ".exe");
                    string tmp = temp + ".part";

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(info.DownloadUrl);
                    req.UserAgent = "PlayBox-Updater/" + CurrentVersion;
                    // 30-second limits for getting the response and for each read from the stream.
                    req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // ContentLength is -1 when the server sends no length, and then no
                        // progress is reported at all. Data is copied in 64 KiB chunks.
                        long total = resp.ContentLength; long got = 0; byte[] buf = new byte[64 * 1024]; int n; int lastPct = -1;
                        // Example: after 1,500,000 of 3,000,000 bytes, pct is 50. Math.Min keeps
                        // the value at 100 if more bytes arrive than announced, and lastPct makes
                        // each percentage reach onProgress only once.
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) { fs.Write(buf, 0, n); got += n; if (total > 0 && onProgress != null) { int pct = (int)Math.Min(100, (got * 100) / total); if (pct != lastPct) { lastPct = pct; onProgress(pct); } } }
                    }
                    // File.Move does not overwrite, so an installer left from an earlier run with
                    // the same version name is deleted first.
                    if (File.Exists(temp)) File.Delete(temp);
                    File.Move(tmp, temp);

                    {
                        // The hash is taken from the renamed file. On a mismatch the file is
                        // deleted (errors ignored) and the exception goes to the catch block, so
                        // the installer is never started.
                        string actual = ComputeSha256(temp);
                        if (!actual.Equals(info.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)) { try { File.Delete(temp); } catch { } throw new Exception(Loc.L("SHA-256 yoxlaması uğursuz oldu (fayl zədələnib).", "SHA-256 verification failed (file corrupted).", "SHA-256 doğrulaması başarısız (dosya bozuk).", "Ошибка проверки SHA-256 (файл повреждён).", "Error de verificación SHA-256 (archivo dañado).")); }
                    }

                    // UseShellExecute starts the .exe through the shell. onDone(true) fires once
                    // Process.Start returns, not when the installer finishes.
                    Process.Start(new ProcessStartInfo(temp) { UseShellExecute = true });
                    if (onDone != null) onDone(true, temp);
                }
                catch (Exception ex)
                {
                    PlayBoxLog.Error("Update download failed: " + ex.Message);
                    if (onDone != null) onDone(false, ex.Message);
                }
            }));
        }

        // Streaming SHA-256 (never load all bytes into memory)
        public static string ComputeSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Two lowercase hex characters per byte give 64 characters. The comparison in the
                // download step ignores case, so an uppercase digest in the manifest still
                // matches.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Compares as System.Version, so "3.0.10" is newer than "3.0.9" by number, not by text. If
        /// either string fails to parse, for example "3.1.0-beta", any difference in text counts as
        /// newer, even an older label.
        /// </summary>
        private static bool IsNewer(string latest, string current)
        {
            try
            {
                Version lv = new Version(latest);
                Version cv = new Version(current);
                return lv > cv;
            }
            catch
            {
                return !string.Equals(latest, current, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Finds the first "key": "string" pair anywhere in the text, including inside nested
        /// objects, allowing backslash escapes in the value. The captured text goes through
        /// Regex.Unescape and is trimmed. For example, {"version": "3.1.0"} gives "3.1.0", and a
        /// number such as "version": 3 gives "".
        /// </summary>
        private static string Extract(string json, string key)
        {
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            return Regex.Unescape(m.Groups[1].Value).Trim();
        }
    }

    /// <summary>
    /// One entry per console. AcceptedFiles holds exact file names, or wildcard patterns (any entry
    /// containing '*'), tried in order so earlier names win. KnownGoodMd5 holds lowercase hex
    /// digests. ImportFilter uses the file-dialog "label|pattern" format. DefaultImportName renames
    /// an imported file whose name is not accepted.
    /// </summary>
    public class BiosSpec
    {
        public string ConsoleTag;
        public string ConsoleName;
        public string RelativeFolder;
        public string[] AcceptedFiles;
        public string[] KnownGoodMd5;
        public bool Required;
        public string ImportFilter;
        public string DefaultImportName;
        public string NoteAz;
        public string NoteEn;
        public string NoteTr;
        public string NoteRu;
        public string NoteEs;
        /// <summary>
        /// Passes the five language variants in the fixed order Az, En, Tr, Ru, Es.
        /// </summary>
        public string GetNote()
        {
            return Loc.L(NoteAz, NoteEn, NoteTr, NoteRu, NoteEs);
        }
    }

    /// <summary>
    /// Filled by CheckSingle. The found path, name and MD5 are empty strings rather than null when
    /// nothing is found. TargetFolderPath is the spec's own folder even when the file was found in
    /// a fallback folder.
    /// </summary>
    public class BiosCheckResult
    {
        public BiosSpec Spec;
        public BiosStatus Status;
        public string FoundFilePath;
        public string FoundFileName;
        public string ComputedMd5;
        public string TargetFolderPath;
    }

    public static class BiosValidator
    {
        /// <summary>
        /// A new list is built on every call, so changes to returned entries never carry into later
        /// scans. ScanAll keeps this order. The ConsoleTag values are compared as literal strings
        /// in CheckSingle and ImportBiosFile, so changing one drops its special search or import
        /// paths.
        /// </summary>
        public static List<BiosSpec> GetAllSpecs()
        {
            return new List<BiosSpec>
            {
                new BiosSpec
                {
                    // For exact-name lists such as this one, the first name in the array that
                    // exists in the folder is the one reported, even if several exist.
                    ConsoleTag = "PS1",
                    ConsoleName = "PlayStation 1 (PSX)",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "scph5501.bin", "scph5500.bin", "scph5502.bin", "scph1001.bin", "PSXONPSP660.bin" },
                    KnownGoodMd5 = new string[] { "490f666e1afb15b7362b406ed1cea246", "8dd7d5296a650fac7319bce665a6a53c", "32736f17079d0b2b7024407c39bd3050", "924e392ed05558ffdb115408c263dccf", "c53ca5908936d412331790f4426c6c33" },
                    Required = false,
                    ImportFilter = "PS1 BIOS (*.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "scph5501.bin",
                    NoteAz = "HLE mövcuddur, amma rəsmi scph5501.bin 100% uyğunluq və yaddaş kartı stabilliyi verir.",
                    NoteEn = "HLE fallback exists, but official scph5501.bin ensures 100% compatibility and memory card stability.",
                    NoteTr = "HLE mevcut, ancak resmi scph5501.bin %100 uyumluluk ve bellek kartı kararlılığı sağlar.",
                    NoteRu = "Есть HLE, но официальный scph5501.bin даёт 100% совместимость и стабильность карт памяти.",
                    NoteEs = "Hay HLE, pero scph5501.bin oficial garantiza 100% de compatibilidad y estabilidad."
                },
                new BiosSpec
                {
                    ConsoleTag = "PS2",
                    ConsoleName = "PlayStation 2 (PCSX2)",
                    RelativeFolder = Path.Combine("engines", "pcsx2", "bios"),
                    AcceptedFiles = new string[] { "*.bin", "*.rom", "*.nvm" },
                    KnownGoodMd5 = new string[] { },
                    Required = true,
                    ImportFilter = "PS2 BIOS (*.bin;*.rom)|*.bin;*.rom|All Files (*.*)|*.*",
                    DefaultImportName = "scph39001.bin",
                    NoteAz = "PCSX2 Vulkan tam sürətli PS2 emulyasiyası üçün 4 MB-lıq PS2 BIOS faylı tələb olunur.",
                    NoteEn = "4 MB PS2 BIOS dump is required for full-speed PCSX2 Vulkan emulation.",
                    NoteTr = "Tam hızlı PCSX2 Vulkan emülasyonu için 4 MB PS2 BIOS dosyası gereklidir.",
                    NoteRu = "Для полной скорости PCSX2 Vulkan требуется дамп PS2 BIOS (4 МБ).",
                    NoteEs = "Se requiere un BIOS de PS2 (4 MB) para emulación PCSX2 Vulkan a velocidad completa."
                },
                new BiosSpec
                {
                    ConsoleTag = "PS4",
                    ConsoleName = "PlayStation 4 (shadPS4 sys_modules)",
                    RelativeFolder = Path.Combine("engines", "shadps4", "user", "sys_modules"),
                    AcceptedFiles = new string[] { "*.sprx" },
                    KnownGoodMd5 = new string[] { },
                    Required = false,
                    ImportFilter = "PS4 Firmware Modules (*.sprx)|*.sprx|All Files (*.*)|*.*",
                    DefaultImportName = "",
                    NoteAz = "HLE aktivdir; yüksək oyun uyğunluğu üçün öz PS4 konsolunuzdan çıxarılmış .sprx (libSceNgs2, libSceRtc və s.) modullarını idxal edin.",
                    NoteEn = "HLE is built-in; import dumped PS4 .sprx sys_modules (libSceNgs2, libSceRtc, etc.) for higher game compatibility.",
                    NoteTr = "HLE dahili; daha yüksek uyumluluk için kendi PS4 konsolunuzdan alınan .sprx sys_modules dosyalarını içe aktarın.",
                    NoteRu = "HLE встроен; импортируйте модули .sprx (libSceNgs2, libSceRtc и др.) с вашей PS4 для лучшей совместимости.",
                    NoteEs = "HLE integrado; importa módulos .sprx (libSceNgs2, libSceRtc, etc.) de tu PS4 para mayor compatibilidad."
                },
                new BiosSpec
                {
                    ConsoleTag = "PS3",
                    ConsoleName = "PlayStation 3 (RPCS3 Firmware)",
                    RelativeFolder = Path.Combine("engines", "rpcs3", "dev_flash", "sys", "internal"),
                    AcceptedFiles = new string[] { "libfs.sprx" },
                    KnownGoodMd5 = new string[] { },
                    Required = true,
                    ImportFilter = "PS3 Firmware (PS3UPDAT.PUP)|*.pup|All Files (*.*)|*.*",
                    DefaultImportName = "PS3UPDAT.PUP",
                    NoteAz = "RPCS3 daxilində File → Install Firmware ilə rəsmi PS3UPDAT.PUP quraşdırılmalıdır.",
                    NoteEn = "Install official PS3UPDAT.PUP via RPCS3 → File → Install Firmware.",
                    NoteTr = "RPCS3 içinde File → Install Firmware ile resmi PS3UPDAT.PUP kurulmalıdır.",
                    NoteRu = "Установите официальный PS3UPDAT.PUP через RPCS3 → File → Install Firmware.",
                    NoteEs = "Instala PS3UPDAT.PUP oficial desde RPCS3 → File → Install Firmware."
                },
                new BiosSpec
                {
                    ConsoleTag = "SWITCH",
                    ConsoleName = "Nintendo Switch (Keys)",
                    RelativeFolder = Path.Combine("engines", "ryujinx", "portable", "system"),
                    AcceptedFiles = new string[] { "prod.keys" },
                    KnownGoodMd5 = new string[] { },
                    Required = true,
                    ImportFilter = "Switch Keys (prod.keys)|*.keys|All Files (*.*)|*.*",
                    DefaultImportName = "prod.keys",
                    NoteAz = "Switch NSP/XCI oyunları üçün öz konsolunuzdan çıxarılmış prod.keys faylı lazımdır.",
                    NoteEn = "Requires prod.keys dumped from your own Nintendo Switch console.",
                    NoteTr = "Switch NSP/XCI oyunları için konsolunuzdan alınan prod.keys dosyası gerekir.",
                    NoteRu = "Для игр Switch NSP/XCI требуется файл prod.keys с вашей консоли.",
                    NoteEs = "Requiere prod.keys extraído de tu propia consola Nintendo Switch."
                },
                new BiosSpec
                {
                    ConsoleTag = "DC",
                    ConsoleName = "Sega Dreamcast (Flycast)",
                    RelativeFolder = Path.Combine("system", "dc"),
                    AcceptedFiles = new string[] { "dc_boot.bin" },
                    KnownGoodMd5 = new string[] { "e10c53c2f8b90bab96ead2d368858623" },
                    Required = false,
                    ImportFilter = "Dreamcast BIOS (dc_boot.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "dc_boot.bin",
                    NoteAz = "HLE aktivdir; orijinal Dreamcast açılış ekranı və yüksək uyğunluq üçün dc_boot.bin əlavə edin.",
                    NoteEn = "HLE is active; add dc_boot.bin for original boot animation & maximum compatibility.",
                    NoteTr = "HLE aktif; orijinal açılış animasyonu ve tam uyumluluk için dc_boot.bin ekleyin.",
                    NoteRu = "HLE активен; добавьте dc_boot.bin для оригинальной заставки и лучшей совместимости.",
                    NoteEs = "HLE activo; añade dc_boot.bin para arranque original y máxima compatibilidad."
                },
                new BiosSpec
                {
                    ConsoleTag = "SAT",
                    ConsoleName = "Sega Saturn (Yabause / Beetle)",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "sega_101.bin", "mpr-17933.bin", "saturn_bios.bin" },
                    KnownGoodMd5 = new string[] { "85ec9ca47d8f6807718151cbcca8b964", "3240872c70984b6cbfda1586cab68dbe" },
                    Required = true,
                    ImportFilter = "Saturn BIOS (*.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "mpr-17933.bin",
                    NoteAz = "Sega Saturn oyunlarının əksəriyyəti üçün mpr-17933.bin (USA/EUR) və ya sega_101.bin (JPN) lazımdır.",
                    NoteEn = "Most Sega Saturn titles require mpr-17933.bin (USA/EUR) or sega_101.bin (JPN).",
                    NoteTr = "Çoğu Sega Saturn oyunu için mpr-17933.bin (USA/EUR) veya sega_101.bin (JPN) gerekir.",
                    NoteRu = "Для большинства игр Sega Saturn требуется mpr-17933.bin (USA/EUR) или sega_101.bin (JPN).",
                    NoteEs = "La mayoría de juegos de Sega Saturn requieren mpr-17933.bin o sega_101.bin."
                },
                new BiosSpec
                {
                    ConsoleTag = "SEGACD",
                    ConsoleName = "Sega CD / Mega-CD",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "bios_CD_U.bin", "bios_CD_E.bin", "bios_CD_J.bin" },
                    KnownGoodMd5 = new string[] { "2efd74e3232ff260e371b99f84024f7f", "e66fa1dc5820d254611fdcdba0662372", "278a9397d192149e84e820ac621a8edd" },
                    Required = true,
                    ImportFilter = "Sega CD BIOS (*.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "bios_CD_U.bin",
                    NoteAz = "Sega CD (.chd/.cue) diskləri üçün bios_CD_U.bin / bios_CD_E.bin tələb olunur.",
                    NoteEn = "Sega CD (.chd/.cue) discs require bios_CD_U.bin / bios_CD_E.bin.",
                    NoteTr = "Sega CD (.chd/.cue) diskleri için bios_CD_U.bin / bios_CD_E.bin gereklidir.",
                    NoteRu = "Для дисков Sega CD (.chd/.cue) требуется bios_CD_U.bin / bios_CD_E.bin.",
                    NoteEs = "Los discos de Sega CD requieren bios_CD_U.bin / bios_CD_E.bin."
                },
                new BiosSpec
                {
                    ConsoleTag = "GBA",
                    ConsoleName = "Game Boy Advance (mGBA)",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "gba_bios.bin" },
                    KnownGoodMd5 = new string[] { "a860e8c0b6d573d191e4ec7db1b1e4f6" },
                    Required = false,
                    ImportFilter = "GBA BIOS (gba_bios.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "gba_bios.bin",
                    NoteAz = "İxtiyari: mGBA HLE BIOS ilə tam işləyir; orijinal GBA intro səsi üçün əlavə edə bilərsiniz.",
                    NoteEn = "Optional: mGBA runs via built-in HLE BIOS; add for the original GBA boot intro.",
                    NoteTr = "İsteğe bağlı: mGBA dahili HLE BIOS ile çalışır; orijinal açılış için ekleyebilirsiniz.",
                    NoteRu = "Опционально: mGBA работает со встроенным HLE BIOS; добавьте для оригинальной заставки.",
                    NoteEs = "Opcional: mGBA usa HLE BIOS integrado; añade para el arranque original."
                },
                new BiosSpec
                {
                    ConsoleTag = "NDS",
                    ConsoleName = "Nintendo DS (melonDS)",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "bios7.bin", "bios9.bin", "firmware.bin" },
                    KnownGoodMd5 = new string[] { "df692a80a5b1bc90728bc3dfc76cd948", "a392174eb3e572fed6447e956bde4b25" },
                    Required = false,
                    ImportFilter = "NDS BIOS (*.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "bios7.bin",
                    NoteAz = "İxtiyari: melonDS FreeBIOS aktivdir; Wi-Fi və DSi oyunları üçün bios7.bin / bios9.bin / firmware.bin əlavə edin.",
                    NoteEn = "Optional: melonDS FreeBIOS is active; add bios7/bios9/firmware.bin for DSi & Wi-Fi.",
                    NoteTr = "İsteğe bağlı: melonDS FreeBIOS aktif; DSi ve Wi-Fi için bios7/bios9/firmware.bin ekleyin.",
                    NoteRu = "Опционально: FreeBIOS активен; для DSi и Wi-Fi добавьте bios7/bios9/firmware.bin.",
                    NoteEs = "Opcional: FreeBIOS activo; añade bios7/bios9/firmware.bin para DSi y Wi-Fi."
                },
                new BiosSpec
                {
                    ConsoleTag = "3DO",
                    ConsoleName = "3DO Interactive Multiplayer",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "panafz10.bin", "panafz1.bin", "goldstar.bin" },
                    KnownGoodMd5 = new string[] { "51f2f43ae2f3508a14d9f56597e2d3ce", "f47264dd47fe30f73ab3c010015c155b" },
                    Required = true,
                    ImportFilter = "3DO BIOS (*.bin)|*.bin|All Files (*.*)|*.*",
                    DefaultImportName = "panafz10.bin",
                    NoteAz = "3DO (Opera) oyunları üçün panafz10.bin (Panasonic FZ-10) BIOS faylı tələb olunur.",
                    NoteEn = "3DO (Opera) requires panafz10.bin (Panasonic FZ-10) BIOS.",
                    NoteTr = "3DO (Opera) için panafz10.bin (Panasonic FZ-10) BIOS gerekir.",
                    NoteRu = "Для 3DO (Opera) требуется BIOS panafz10.bin (Panasonic FZ-10).",
                    NoteEs = "3DO (Opera) requiere el BIOS panafz10.bin (Panasonic FZ-10)."
                },
                new BiosSpec
                {
                    ConsoleTag = "ARCADE",
                    ConsoleName = "Neo Geo / Arcade (FBNeo)",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "neogeo.zip" },
                    KnownGoodMd5 = new string[] { },
                    Required = false,
                    ImportFilter = "Neo Geo BIOS (neogeo.zip)|*.zip|All Files (*.*)|*.*",
                    DefaultImportName = "neogeo.zip",
                    NoteAz = "Yalnız Neo Geo MVS/AES oyunları üçün lazımdır (digər Capcom/CPS/Arcade oyunları BIOS-suz işləyir).",
                    NoteEn = "Only needed for Neo Geo MVS/AES titles (CPS1/2/3 & most Arcade games need no BIOS).",
                    NoteTr = "Yalnızca Neo Geo MVS/AES oyunları için gerekir (CPS ve diğer Arcade oyunlar BIOS istemez).",
                    NoteRu = "Нужен только для Neo Geo MVS/AES (CPS и большинство аркад работают без BIOS).",
                    NoteEs = "Solo necesario para Neo Geo MVS/AES (la mayoría de Arcade no requiere BIOS)."
                },
                new BiosSpec
                {
                    ConsoleTag = "PCE",
                    ConsoleName = "PC Engine CD / TurboGrafx-CD",
                    RelativeFolder = "system",
                    AcceptedFiles = new string[] { "syscard3.pce" },
                    KnownGoodMd5 = new string[] { "38179df8f4ac870017db21ebcbf53114" },
                    Required = false,
                    ImportFilter = "PC Engine CD System Card (*.pce)|*.pce|All Files (*.*)|*.*",
                    DefaultImportName = "syscard3.pce",
                    NoteAz = "Kartric (.pce) oyunları BIOS-suz işləyir; yalnız CD-ROM oyunları üçün syscard3.pce lazımdır.",
                    NoteEn = "HuCard (.pce) games need no BIOS; only CD-ROM titles require syscard3.pce.",
                    NoteTr = "Kartuş (.pce) oyunları BIOS istemez; sadece CD oyunları için syscard3.pce gerekir.",
                    NoteRu = "Картриджи (.pce) работают без BIOS; syscard3.pce нужен только для CD-игр.",
                    NoteEs = "Los juegos HuCard no requieren BIOS; solo CD-ROM requiere syscard3.pce."
                }
            };
        }

        /// <summary>
        /// Returns one result per spec, in GetAllSpecs order. Each found file is hashed during the
        /// scan, so the cost grows with the number of files found.
        /// </summary>
        public static List<BiosCheckResult> ScanAll(string baseDir)
        {
            var results = new List<BiosCheckResult>();
            foreach (var spec in GetAllSpecs()) results.Add(CheckSingle(baseDir, spec));
            return results;
        }

        /// <summary>
        /// The result starts as MissingRequired or MissingOptional, depending on Required. The spec
        /// folder is searched first and then any fallback folders; within each folder the
        /// AcceptedFiles entries are tried in order, and the first hit ends the search. A found
        /// file then becomes OK or UnknownHash, depending on its MD5.
        /// </summary>
        public static BiosCheckResult CheckSingle(string baseDir, BiosSpec spec)
        {
            string targetDir = Path.Combine(baseDir, spec.RelativeFolder);
            var result = new BiosCheckResult
            {
                Spec = spec,
                TargetFolderPath = targetDir,
                Status = spec.Required ? BiosStatus.MissingRequired : BiosStatus.MissingOptional,
                FoundFilePath = "",
                FoundFileName = "",
                ComputedMd5 = ""
            };

            List<string> searchDirs = new List<string> { targetDir };
            // Switch keys are also searched for in the user's AppData Ryujinx\system and
            // baseDir\system. Arcade also looks in roms, PS2 in system\pcsx2\bios, and PS4 in
            // AppData\shadPS4\sys_modules, the same folder that ImportBiosFile copies PS4 modules
            // into.
            if (spec.ConsoleTag == "SWITCH") {
                searchDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ryujinx", "system"));
                searchDirs.Add(Path.Combine(baseDir, "system"));
            } else if (spec.ConsoleTag == "ARCADE") {
                searchDirs.Add(Path.Combine(baseDir, "roms"));
            } else if (spec.ConsoleTag == "PS2") {
                searchDirs.Add(Path.Combine(baseDir, "system", "pcsx2", "bios"));
            } else if (spec.ConsoleTag == "PS4") {
                searchDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "shadPS4", "sys_modules"));
            }

            foreach (string dir in searchDirs)
            {
                // Missing folders are skipped without error.
                if (!Directory.Exists(dir)) continue;
                foreach (string acceptedPatternOrFile in spec.AcceptedFiles)
                {
                    try
                    {
                        // Entries containing '*' are used as Directory.GetFiles patterns; all
                        // other entries are checked as exact file names.
                        if (acceptedPatternOrFile.Contains("*"))
                        {
                            // GetFiles does not guarantee any order, so when several files match,
                            // which one is reported is not fixed.
                            string[] files = Directory.GetFiles(dir, acceptedPatternOrFile, SearchOption.TopDirectoryOnly);
                            foreach (string f in files)
                            {
                                FileInfo fi = new FileInfo(f);
                                // PS2: small files (memcards etc.) do not count as a BIOS.
                                if (spec.ConsoleTag == "PS2" && fi.Length < 262144) continue;
                                // This break leaves only the file loop; the checks after the try
                                // block leave the pattern loop and then the folder loop. If every
                                // match is skipped for size, the next pattern is tried.
                                result.FoundFilePath = f; result.FoundFileName = fi.Name; break;
                            }
                        }
                        else
                        {
                            string p = Path.Combine(dir, acceptedPatternOrFile);
                            if (File.Exists(p))
                            {
                                result.FoundFilePath = p;
                                result.FoundFileName = Path.GetFileName(p);
                            }
                        }
                    }
                    catch { }
                    // An I/O or access error for one entry is swallowed by the empty catch above,
                    // and the search moves on to the next entry.
                    if (!string.IsNullOrEmpty(result.FoundFilePath)) break;
                }
                if (!string.IsNullOrEmpty(result.FoundFilePath)) break;
            }

            // Only a found file is hashed; otherwise the Missing status set at the start is
            // returned.
            if (!string.IsNullOrEmpty(result.FoundFilePath))
            {
                string hash = ComputeFileMd5(result.FoundFilePath);
                result.ComputedMd5 = hash;
                bool goodMatch = false;
                // When KnownGoodMd5 is empty, as for PS2, PS4, PS3, SWITCH and ARCADE, a found
                // file can only be UnknownHash, never OK. An empty hash, from a file that is too
                // large or cannot be read, also gives UnknownHash.
                if (spec.KnownGoodMd5 != null && spec.KnownGoodMd5.Length > 0 && !string.IsNullOrEmpty(hash))
                {
                    foreach (var good in spec.KnownGoodMd5)
                    {
                        if (string.Equals(hash, good, StringComparison.OrdinalIgnoreCase)) { goodMatch = true; break; }
                    }
                }
                result.Status = goodMatch ? BiosStatus.OK : BiosStatus.UnknownHash;
            }
            return result;
        }

        /// <summary>
        /// Returns a 32-character lowercase hex digest, or "" for a missing file, a file over
        /// 8388608 bytes (8 MiB), or any exception. For example, a 10 MB neogeo.zip gives "", so it
        /// is reported as UnknownHash.
        /// </summary>
        public static string ComputeFileMd5(string filePath)
        {
            try
            {
                FileInfo fi = new FileInfo(filePath);
                if (!fi.Exists || fi.Length > 8388608) return "";
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = File.OpenRead(filePath))
                {
                    byte[] hash = md5.ComputeHash(fs);
                    // BitConverter gives "AB-CD-..."; removing the dashes and lowering the case
                    // matches the format of the KnownGoodMd5 entries.
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Copies the chosen file into the spec's folder, overwriting any file with the same name.
        /// It returns false with err set when the source is missing or any step throws; on success
        /// savedPath holds the destination.
        /// </summary>
        public static bool ImportBiosFile(string baseDir, BiosSpec spec, string sourceFile, out string savedPath, out string err)
        {
            savedPath = ""; err = "";
            try
            {
                if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile)) { err = "File not found."; return false; }
                string targetDir = Path.Combine(baseDir, spec.RelativeFolder);
                // A PS3 firmware file goes to the engines\rpcs3 root, not to the dev_flash folder
                // the scan checks. The PS3 check is satisfied only once libfs.sprx exists in that
                // folder.
                if (spec.ConsoleTag == "PS3") targetDir = Path.Combine(baseDir, "engines", "rpcs3");
                // Creates any missing nested folders and does nothing if they already exist.
                Directory.CreateDirectory(targetDir);
                string fileName = Path.GetFileName(sourceFile);
                string outName = fileName;
                bool isAccepted = false;
                // Any wildcard entry makes every name accepted, so PS2 and PS4 files keep their
                // own names. For exact-name specs, an unlisted name is renamed; for example,
                // saturn_usa.bin is saved as mpr-17933.bin, while scph1001.bin keeps its name for
                // PS1.
                foreach (string acc in spec.AcceptedFiles) { if (acc.Contains("*") || string.Equals(acc, fileName, StringComparison.OrdinalIgnoreCase)) { isAccepted = true; break; } }
                // A spec with an empty DefaultImportName keeps the original name even when that
                // name is not accepted.
                if (!isAccepted && !string.IsNullOrEmpty(spec.DefaultImportName)) outName = spec.DefaultImportName;

                savedPath = Path.Combine(targetDir, outName);
                File.Copy(sourceFile, savedPath, true);
                // PS4 modules are also copied into AppData\shadPS4\sys_modules. A failure there is
                // ignored and does not change the true result.
                if (spec.ConsoleTag == "PS4") {
                    try { string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "shadPS4", "sys_modules"); Directory.CreateDirectory(p); File.Copy(sourceFile, Path.Combine(p, outName), true); } catch { }
                }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }
    }

    /// <summary>
    /// Plain holder for one cheat: disabled by default, with an empty name and an empty code.
    /// </summary>
    public class CheatEntry { public bool Enabled = false; public string Name = ""; public string Code = ""; }
}
