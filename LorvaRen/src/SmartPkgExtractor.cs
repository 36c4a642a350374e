/*
 * Reads a PS4 .pkg through LibOrbisPkg, loaded by reflection, to group its inner files into a
 * core/update pack and per-language packs, and copies a chosen pack into a game folder.
 * InspectPkgPacks and ExtractSelectedPack both open the outer PFS with a key taken from the
 * package, then open the inner pfs_image.dat through PFSCReader and walk its files. Both turn each
 * node's full name into the same relative path, so the RelPaths gathered by the scan match names
 * during extraction. OpenSmartPkgDialog builds the WPF window, runs these calls on the thread pool
 * and applies their results back on the dispatcher thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorvaRen
{
    /// <summary>
    /// Stateless apart from the cached assembly, so the scan and extract calls can be made in any
    /// order. Each call reopens the package from disk.
    /// </summary>
    public static class SmartPkgExtractor
    {
        /// <summary>
        /// Holds the first LibOrbisPkg assembly that loaded. A failed load leaves it null, so the
        /// next call tries again.
        /// </summary>
        private static Assembly cachedAsm = null;

        /// <summary>
        /// Once an assembly is cached, baseDir is ignored on later calls. It returns null only when
        /// nothing is cached and the DLL is missing under engines/shadps4/pkgtool.
        /// </summary>
        private static Assembly LoadLibOrbis(string baseDir)
        {
            if (cachedAsm != null) return cachedAsm;
            string libPath = Path.Combine(baseDir, "engines", "shadps4", "pkgtool", "LibOrbisPkg.dll");
            if (!File.Exists(libPath)) return null;
            cachedAsm = Assembly.LoadFrom(libPath);
            return cachedAsm;
        }

        /// <summary>
        /// One selectable group of files. Key is "_CORE_PATCH" or a language name from knownLangs,
        /// and RelPaths uses forward slashes with no /uroot/ prefix.
        /// </summary>
        public sealed class PkgPackInfo
        {
            public string Key;
            public string DisplayTitle;
            public List<string> RelPaths = new List<string>();
            public long TotalBytes = 0;
            
            /// <summary>
            /// Counts the 64 KiB sectors that were sampled, not every sector. MissingZeroSectors
            /// counts the sampled ones whose first bytes read back all zero.
            /// </summary>
            public int TotalSectors = 0;
            public int MissingZeroSectors = 0;
            public double CompletePercent
            {
                get
                {
                    // A group with no sampled sectors counts as complete. Otherwise, for example,
                    // 65 sampled and 13 missing gives (52 * 100.0) / 65 = 80.0.
                    if (TotalSectors <= 0) return 100.0;
                    return ((TotalSectors - MissingZeroSectors) * 100.0) / TotalSectors;
                }
            }
        }

        /// <summary>
        /// Returns the non-empty groups, with the "turkish" pack first when present. Failures
        /// return the list built so far, often empty, and set error to a message. contentId is set
        /// as soon as the header is read, even if a later step fails.
        /// </summary>
        public static List<PkgPackInfo> InspectPkgPacks(string baseDir, string pkgPath, out string contentId, out string error)
        {
            contentId = "";
            error = "";
            List<PkgPackInfo> outList = new List<PkgPackInfo>();
            try
            {
                // The type lookups below assume the assembly exposes these exact names. Any
                // mismatch turns into an exception that the outer catch reports through error.
                Assembly asm = LoadLibOrbis(baseDir);
                if (asm == null) { error = "LibOrbisPkg.dll tapılmadı."; return outList; }

                Type readerType = asm.GetType("LibOrbisPkg.PKG.PkgReader");
                Type cryptoType = asm.GetType("LibOrbisPkg.Util.Crypto");
                Type streamReaderType = asm.GetType("LibOrbisPkg.Util.StreamReader");
                Type memReaderType = asm.GetType("LibOrbisPkg.Util.IMemoryReader");
                Type pfsReaderType = asm.GetType("LibOrbisPkg.PFS.PfsReader");
                Type pfscReaderType = asm.GetType("LibOrbisPkg.PFS.PFSCReader");
                Type nodeType = asm.GetType("LibOrbisPkg.PFS.PfsReader+Node");
                Type fileType = asm.GetType("LibOrbisPkg.PFS.PfsReader+File");

                // FileShare.ReadWrite lets the package be opened while another process still
                // writes to it. The stream also serves the raw sector reads further down.
                using (FileStream fs = new FileStream(pkgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 262144))
                {
                    object reader = Activator.CreateInstance(readerType, new object[] { fs });
                    object pkg = readerType.GetMethod("ReadPkg").Invoke(reader, null);
                    object header = pkg.GetType().GetField("Header").GetValue(pkg);
                    contentId = (string)header.GetType().GetField("content_id").GetValue(header);
                    ulong pfsOffset = (ulong)header.GetType().GetField("pfs_image_offset").GetValue(header);
                    ulong pfsFlags = (ulong)header.GetType().GetField("pfs_flags").GetValue(header);

                    // Uses the fixed passcode to decide where the PFS key comes from. If
                    // CheckPasscode accepts it, the key is computed from the content id and that
                    // passcode; otherwise the package's own GetEkpfs result is used.
                    string passcode = "00000000000000000000000000000000";
                    bool passcodeOk = (bool)pkg.GetType().GetMethod("CheckPasscode").Invoke(pkg, new object[] { passcode });
                    byte[] ekpfs = passcodeOk ? (byte[])cryptoType.GetMethod("ComputeKeys").Invoke(null, new object[] { contentId, passcode, 1u }) : (byte[])pkg.GetType().GetMethod("GetEkpfs").Invoke(pkg, null);
                    // A null or empty key stops the scan with an error instead of trying to open
                    // the PFS.
                    if (ekpfs == null || ekpfs.Length == 0) { error = "Şifrəli PKG (fərdi passcode tələb edir)."; return outList; }

                    // Reads the outer PFS as a view of the same stream, starting at
                    // pfs_image_offset. The same constructor is then used for both the outer and
                    // the inner PFS.
                    object slicedReader = Activator.CreateInstance(streamReaderType, new object[] { fs, (long)pfsOffset, true });
                    ConstructorInfo pfsCtor = pfsReaderType.GetConstructor(new Type[] { memReaderType, typeof(ulong), typeof(byte[]), typeof(byte[]), typeof(byte[]) });
                    object pfs = pfsCtor.Invoke(new object[] { slicedReader, pfsFlags, ekpfs, null, null });

                    object pfsImageFile = pfsReaderType.GetMethod("GetFile").Invoke(pfs, new object[] { "pfs_image.dat" });
                    if (pfsImageFile == null) { error = "pfs_image.dat tapılmadı."; return outList; }

                    // Absolute file position where pfs_image.dat starts: the PFS offset in the
                    // package plus the node's offset inside the outer PFS. Offsets from sectorMap
                    // are added to this when seeking in fs.
                    long globalBase = (long)pfsOffset + (long)nodeType.GetField("offset").GetValue(pfsImageFile);
                    object fileView = fileType.GetMethod("GetView").Invoke(pfsImageFile, null);
                    object pfscReader = Activator.CreateInstance(pfscReaderType, new object[] { fileView });
                    // Reads the private sectorMap through reflection. Index i holds the start of
                    // compressed sector i relative to pfs_image.dat, and the sampling loop below
                    // depends on this.
                    long[] sectorMap = (long[])pfscReaderType.GetField("sectorMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pfscReader);

                    // The inner image is opened from the PFSC reader with zero flags and no keys.
                    object imgPfs = pfsCtor.Invoke(new object[] { pfscReader, 0UL, null, null, null });
                    IEnumerable rootFiles = (IEnumerable)pfsReaderType.GetMethod("GetAllFiles").Invoke(imgPfs, null);
                    var fullNameProp = nodeType.GetProperty("FullName");
                    var nodeSizeField = nodeType.GetField("size");
                    var nodeOffsetField = nodeType.GetField("offset");

                    // Groups are keyed case-insensitively. The core pack is added up front, so it
                    // always has an entry, even when no file maps to it.
                    Dictionary<string, PkgPackInfo> groups = new Dictionary<string, PkgPackInfo>(StringComparer.OrdinalIgnoreCase);
                    PkgPackInfo corePack = new PkgPackInfo { Key = "_CORE_PATCH", DisplayTitle = "Oyun Nüvəsi & Update (eboot.bin, playgo.pgm, sce_sys)" };
                    groups[corePack.Key] = corePack;

                    // Array order decides ties: a path that contains two of these names is
                    // assigned to the one listed first.
                    string[] knownLangs = new string[] { "turkish", "english", "russian", "french", "german", "italian", "spanish", "polish", "portuguese", "dutch", "brazilian", "latino" };

                    byte[] zeroBuf = new byte[64];
                    foreach (object node in rootFiles)
                    {
                        string full = ((string)fullNameProp.GetValue(node, null) ?? "").Replace('\\', '/');
                        // Removes the 7-character "/uroot/" prefix. For example,
                        // "/uroot/sce_sys/param.sfo" becomes "sce_sys/param.sfo"; any other name
                        // only loses its leading slashes.
                        string rel = full.StartsWith("/uroot/", StringComparison.OrdinalIgnoreCase) ? full.Substring(7) : full.TrimStart('/');
                        long size = (long)nodeSizeField.GetValue(node);
                        long abs = (long)nodeOffsetField.GetValue(node);

                        string lowerRel = rel.ToLowerInvariant();
                        PkgPackInfo g = null;

                        // Core files are matched before the language test, so a sce_sys path that
                        // mentions a language still goes to the core pack.
                        if (lowerRel == "eboot.bin" || lowerRel == "playgo.pgm" || lowerRel == "sce_discmap.plt" || lowerRel.StartsWith("sce_sys/") || lowerRel.StartsWith("++ retail"))
                        {
                            g = corePack;
                        }
                        else
                        {
                            for (int li = 0; li < knownLangs.Length; li++)
                            {
                                string lang = knownLangs[li];
                                // A file belongs to a language when its path contains
                                // "lang_<name>" anywhere or "psarc/<name>_". For example,
                                // "data/lang_french/ui.bin" goes to the french pack, created on
                                // first match.
                                if (lowerRel.IndexOf("lang_" + lang, StringComparison.Ordinal) >= 0 || lowerRel.IndexOf("psarc/" + lang + "_", StringComparison.Ordinal) >= 0)
                                {
                                    if (!groups.TryGetValue(lang, out g))
                                    {
                                        g = new PkgPackInfo { Key = lang, DisplayTitle = "Dil Paketi: " + char.ToUpperInvariant(lang[0]) + lang.Substring(1) };
                                        groups[lang] = g;
                                    }
                                    break;
                                }
                            }
                        }

                        // Files that match no rule are skipped. They are not counted in any pack
                        // and cannot be extracted.
                        if (g != null)
                        {
                            g.RelPaths.Add(rel);
                            g.TotalBytes += size;

                            // Sectors are 64 KiB. Size rounds up, so a 200000-byte file spans
                            // (200000 + 65535) / 65536 = 4 sectors from the one that holds its
                            // offset.
                            int startSec = (int)(abs / 65536L);
                            int secCount = (int)((size + 65535L) / 65536L);
                            // Caps the reads at about 65 per file. 4 sectors give step 1 and 4
                            // reads; 10000 sectors give step 156 and reads at 0, 156, ..., 9984,
                            // which is 65.
                            int sampleStep = Math.Max(1, secCount / 64);

                            for (int st = 0; st < secCount; st += sampleStep)
                            {
                                // Sectors past the end of the map are not counted at all. They
                                // lower neither TotalSectors nor the completeness.
                                if (startSec + st >= sectorMap.Length) break;
                                long sOff = sectorMap[startSec + st];
                                g.TotalSectors++;
                                // Reads the first 64 bytes of the stored sector. If they are all
                                // zero, or nothing could be read (rd of 0), the sector is taken as
                                // not yet written.
                                fs.Seek(globalBase + sOff, SeekOrigin.Begin);
                                int rd = fs.Read(zeroBuf, 0, 64);
                                bool anyNonZero = false;
                                for (int zi = 0; zi < rd; zi++) if (zeroBuf[zi] != 0) { anyNonZero = true; break; }
                                if (!anyNonZero) g.MissingZeroSectors++;
                            }
                        }
                    }

                    // Puts the turkish pack at index 0. The loop below skips it by key, so it is
                    // not added twice.
                    if (groups.TryGetValue("turkish", out PkgPackInfo turkishPack)) outList.Add(turkishPack);
                    // Adds the other groups only when they hold files. This drops an empty core
                    // pack, and they follow in the dictionary's enumeration order.
                    foreach (var kv in groups)
                    {
                        if (!string.Equals(kv.Key, "turkish", StringComparison.OrdinalIgnoreCase) && kv.Value.RelPaths.Count > 0) outList.Add(kv.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return outList;
        }

        /// <summary>
        /// Returns true when at least one file was written, even if others failed. okCount and
        /// failCount report the split. Unexpected exceptions return false with error set, and the
        /// counts stay as they were when the exception happened.
        /// </summary>
        public static bool ExtractSelectedPack(string baseDir, string pkgPath, PkgPackInfo pack, string destGameRoot, Action<string> onStatus, out int okCount, out int failCount, out string error)
        {
            okCount = 0; failCount = 0; error = "";
            try
            {
                Assembly asm = LoadLibOrbis(baseDir);
                if (asm == null) { error = "LibOrbisPkg.dll tapılmadı."; return false; }

                Type readerType = asm.GetType("LibOrbisPkg.PKG.PkgReader");
                Type cryptoType = asm.GetType("LibOrbisPkg.Util.Crypto");
                Type streamReaderType = asm.GetType("LibOrbisPkg.Util.StreamReader");
                Type memReaderType = asm.GetType("LibOrbisPkg.Util.IMemoryReader");
                Type pfsReaderType = asm.GetType("LibOrbisPkg.PFS.PfsReader");
                Type pfscReaderType = asm.GetType("LibOrbisPkg.PFS.PFSCReader");
                Type nodeType = asm.GetType("LibOrbisPkg.PFS.PfsReader+Node");
                Type fileType = asm.GetType("LibOrbisPkg.PFS.PfsReader+File");
                // Looks up the File.Save(string, bool) overload that writes one inner file to
                // disk. It is called with false for each match.
                MethodInfo nodeFileSave = fileType.GetMethod("Save", new Type[] { typeof(string), typeof(bool) });

                // Case-insensitive lookup of the pack's paths. Every inner file whose relative
                // name matches is extracted, whatever its case.
                HashSet<string> targetRel = new HashSet<string>(pack.RelPaths, StringComparer.OrdinalIgnoreCase);
                
                // For the core pack, top-level package entries are first written into
                // destGameRoot/sce_sys, before the PFS is opened. Entries that come back null or
                // empty are skipped.
                if (string.Equals(pack.Key, "_CORE_PATCH", StringComparison.OrdinalIgnoreCase))
                {
                    string sysDst = Path.Combine(destGameRoot, "sce_sys");
                    Directory.CreateDirectory(Path.Combine(sysDst, "trophy"));
                    // Index-paired with pMetaNames below. Both arrays must keep the same length
                    // and order, and the trophy folder is created first so the last name can be
                    // written.
                    uint[] pMetaOffs = new uint[] { 0x1000, 0x1006, 0x1200, 0x1220, 0x1240, 0x1400 };
                    string[] pMetaNames = new string[] { "param.sfo", "pic1.png", "icon0.png", "pic0.png", "snd0.at9", "trophy\\trophy00.trp" };
                    for (int pi = 0; pi < pMetaOffs.Length; pi++)
                    {
                        byte[] data = LibraryHelper.TryReadPkgRawEntry(pkgPath, pMetaOffs[pi]);
                        if (data != null && data.Length > 0) File.WriteAllBytes(Path.Combine(sysDst, pMetaNames[pi]), data);
                    }
                }

                // Uses a larger 1 MiB buffer than the scan, since here whole files are read. Key
                // selection and PFS opening repeat the scan's steps so the paths produced are the
                // same.
                using (FileStream fs = new FileStream(pkgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576))
                {
                    object reader = Activator.CreateInstance(readerType, new object[] { fs });
                    object pkg = readerType.GetMethod("ReadPkg").Invoke(reader, null);
                    object header = pkg.GetType().GetField("Header").GetValue(pkg);
                    string contentId = (string)header.GetType().GetField("content_id").GetValue(header);
                    ulong pfsOffset = (ulong)header.GetType().GetField("pfs_image_offset").GetValue(header);
                    ulong pfsFlags = (ulong)header.GetType().GetField("pfs_flags").GetValue(header);

                    string passcode = "00000000000000000000000000000000";
                    bool passcodeOk = (bool)pkg.GetType().GetMethod("CheckPasscode").Invoke(pkg, new object[] { passcode });
                    byte[] ekpfs = passcodeOk ? (byte[])cryptoType.GetMethod("ComputeKeys").Invoke(null, new object[] { contentId, passcode, 1u }) : (byte[])pkg.GetType().GetMethod("GetEkpfs").Invoke(pkg, null);

                    object slicedReader = Activator.CreateInstance(streamReaderType, new object[] { fs, (long)pfsOffset, true });
                    ConstructorInfo pfsCtor = pfsReaderType.GetConstructor(new Type[] { memReaderType, typeof(ulong), typeof(byte[]), typeof(byte[]), typeof(byte[]) });
                    object pfs = pfsCtor.Invoke(new object[] { slicedReader, pfsFlags, ekpfs, null, null });

                    object pfsImageFile = pfsReaderType.GetMethod("GetFile").Invoke(pfs, new object[] { "pfs_image.dat" });
                    object fileView = fileType.GetMethod("GetView").Invoke(pfsImageFile, null);
                    object pfscReader = Activator.CreateInstance(pfscReaderType, new object[] { fileView });
                    // Unlike the scan, there are no null checks on the key or on pfs_image.dat. A
                    // failure at this point surfaces as an exception in the outer catch.
                    object imgPfs = pfsCtor.Invoke(new object[] { pfscReader, 0UL, null, null, null });

                    IEnumerable rootFiles = (IEnumerable)pfsReaderType.GetMethod("GetAllFiles").Invoke(imgPfs, null);
                    var fullNameProp = nodeType.GetProperty("FullName");

                    foreach (object node in rootFiles)
                    {
                        string full = ((string)fullNameProp.GetValue(node, null) ?? "").Replace('\\', '/');
                        // Must derive rel exactly as InspectPkgPacks does, or nothing in targetRel
                        // will match.
                        string rel = full.StartsWith("/uroot/", StringComparison.OrdinalIgnoreCase) ? full.Substring(7) : full.TrimStart('/');

                        if (targetRel.Contains(rel))
                        {
                            if (onStatus != null) onStatus("Çıxarılır: " + rel);
                            string outFile = Path.Combine(destGameRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                            // A relative path that resolves outside destGameRoot, for example
                            // through "..", is counted as a failure and not written.
                            if (!IsUnderRoot(destGameRoot, outFile)) { failCount++; continue; }
                            string mkParent = Path.GetDirectoryName(outFile);
                            if (!string.IsNullOrEmpty(mkParent)) Directory.CreateDirectory(mkParent);

                            // Writes to a side file first and replaces the target only after Save
                            // returns. An interrupted save then never leaves a truncated file
                            // under the real name.
                            string staging = outFile + ".extracting";
                            try
                            {
                                if (File.Exists(staging)) File.Delete(staging);
                                nodeFileSave.Invoke(node, new object[] { staging, false });
                                // Clears attributes such as read-only before deleting, because
                                // File.Move cannot overwrite an existing target.
                                if (File.Exists(outFile)) { File.SetAttributes(outFile, FileAttributes.Normal); File.Delete(outFile); }
                                File.Move(staging, outFile);
                                okCount++;
                            }
                            catch
                            {
                                // Cleanup errors are swallowed so that one bad file does not stop
                                // the loop. That file only adds to failCount.
                                try { if (File.Exists(staging)) File.Delete(staging); } catch { }
                                failCount++;
                            }
                        }
                    }
                }
                // Zero matches, or all failures, return false with an empty error.
                return okCount > 0;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends a separator to the normalized root before the prefix test. Otherwise "C:\game"
        /// would accept "C:\game2\x". An empty root means the current directory.
        /// </summary>
        private static bool IsUnderRoot(string root, string path)
        {
            string r = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string p = Path.GetFullPath(path);
            return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds and shows a modal dialog. The call returns only after the window closes, and
        /// onToast, when given, is called once per fully successful extraction.
        /// </summary>
        public static void OpenSmartPkgDialog(Window owner, string baseDir, string targetGameEbootOrDir, Action<string, string> onToast)
        {
            string gameRoot = "";
            if (!string.IsNullOrEmpty(targetGameEbootOrDir))
            {
                // An existing file path, such as an eboot, is replaced by its folder. Any other
                // non-empty value is taken as the folder itself.
                gameRoot = File.Exists(targetGameEbootOrDir) ? Path.GetDirectoryName(targetGameEbootOrDir) : targetGameEbootOrDir;
            }
            // When no usable folder was given, it falls back to a fixed folder under baseDir/roms,
            // but only if that folder exists.
            if (string.IsNullOrEmpty(gameRoot) || !Directory.Exists(gameRoot))
            {
                string inf = Path.Combine(baseDir, "roms", "Infamous The Second Son CUSA00223", "CUSA00223");
                if (Directory.Exists(inf)) gameRoot = inf;
            }

            // Fixed-size window owned by the caller's window and centred on it.
            Window win = new Window
            {
                Title = "KairoBox — Ağıllı PS4 PKG Dil & Update Çıxarıcı",
                Width = 680, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 17, 22)),
                Foreground = Brushes.White, ResizeMode = ResizeMode.NoResize
            };
            StackPanel root = new StackPanel { Margin = new Thickness(22) };
            root.Children.Add(new TextBlock { Text = "PS4 .PKG Dil Paketi & Yeniləmə Çıxarıcı", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0,0,0,4) });
            root.Children.Add(new TextBlock { Text = "23 GB-lıq .PKG faylını tam açmadan içindən yalnız istədiyin dublaj/altyazı paketini oyuna əlavə edir və yarımçıq yüklənmiş hissələri yoxlayır.", FontSize = 12.5, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 170, 188)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,14) });

            Grid top = new Grid { Margin = new Thickness(0,0,0,10) };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A fixed default package path, used only if it exists on this machine. A non-empty
            // value also starts a scan when the window loads.
            string defPkg = @"C:\Users\cydatro\Downloads\[SPSX]-InFamous.Second.Son-CUSA00004-EUR-Game-Update-v1.07-PS4.pkg";
            if (!File.Exists(defPkg)) defPkg = "";
            TextBox txtPkg = new TextBox { Text = defPkg, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24,27,34)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(48,56,70)), Padding = new Thickness(8,6,8,6), FontSize = 12.5 };
            Grid.SetColumn(txtPkg, 0); top.Children.Add(txtPkg);
            Button btnBrowse = new Button { Content = ".PKG Seç...", Margin = new Thickness(8,0,0,0), Padding = new Thickness(14,6,14,6), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0,85,212)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            Grid.SetColumn(btnBrowse, 1); top.Children.Add(btnBrowse);
            root.Children.Add(top);

            TextBox txtDest = new TextBox { Text = gameRoot, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24,27,34)), Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200,210,226)), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(48,56,70)), Padding = new Thickness(8,6,8,6), FontSize = 12, Margin = new Thickness(0,0,0,12) };
            root.Children.Add(txtDest);

            ListBox lstPacks = new ListBox { Height = 225, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20,23,30)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(44,52,66)), Margin = new Thickness(0,0,0,12) };
            root.Children.Add(lstPacks);

            TextBlock txtStatus = new TextBlock { Text = "Hazırdır.", FontSize = 12.5, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(86,224,152)), Margin = new Thickness(0,0,0,12) };
            root.Children.Add(txtStatus);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button btnInspect = new Button { Content = "PKG Tərkibini Yoxla", Padding = new Thickness(14,8,14,8), Margin = new Thickness(0,0,10,0), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(38,44,56)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            Button btnExtract = new Button { Content = "Seçilən Paketi Oyuna Köçür", Padding = new Thickness(16,8,16,8), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16,138,92)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };

            actions.Children.Add(btnInspect);
            actions.Children.Add(btnExtract);
            root.Children.Add(actions);

            // Kept index-aligned with lstPacks.Items, because Extract turns SelectedIndex into an
            // index into this list. The lambdas capture the variable itself, so reassigning it in
            // runScan is seen by the Extract handler.
            List<PkgPackInfo> loadedPacks = new List<PkgPackInfo>();

            // Runs on the UI thread. It clears the old results before queuing the scan, so the
            // list is empty while the scan runs and stays empty if the scan reports an error.
            Action runScan = () =>
            {
                string pkgPath = txtPkg.Text.Trim();
                if (!File.Exists(pkgPath)) { txtStatus.Text = "Xəta: .PKG faylı tapılmadı."; return; }
                txtStatus.Text = "PKG yoxlanılır...";
                lstPacks.Items.Clear();
                loadedPacks.Clear();
                // The scan runs on a pool thread. All control updates go back through
                // win.Dispatcher, because WPF controls may only be touched on their own thread.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    string cid; string err;
                    var packs = InspectPkgPacks(baseDir, pkgPath, out cid, out err);
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!string.IsNullOrEmpty(err)) { txtStatus.Text = "Xəta: " + err; return; }
                        // A non-empty error returns above, so the list is replaced only on success
                        // and stays aligned with the items added below.
                        loadedPacks = packs;
                        for (int i = 0; i < packs.Count; i++)
                        {
                            PkgPackInfo gp = packs[i];
                            double mb = gp.TotalBytes / (1024.0 * 1024.0);
                            // Any sampled zero sector switches the label to the warning form with
                            // the rounded CompletePercent, for example "80%".
                            string healthStr = gp.MissingZeroSectors == 0 ? "[100% Tam Hazır]" : string.Format("[DİQQƏT: {0:0}% yüklənib — yarımçıq torrent!]", gp.CompletePercent);
                            lstPacks.Items.Add(string.Format("{0}  •  {1:0.0} MB ({2} fayl)   {3}", gp.DisplayTitle, mb, gp.RelPaths.Count, healthStr));
                        }
                        // Preselects the first pack, which is the turkish one when the package has
                        // it.
                        if (lstPacks.Items.Count > 0) lstPacks.SelectedIndex = 0;
                        txtStatus.Text = cid + " — " + packs.Count + " paket aşkarlandı.";
                    }));
                });
            };

            // Choosing a file both fills the path box and starts a scan immediately.
            btnBrowse.Click += delegate
            {
                Microsoft.Win32.OpenFileDialog d = new Microsoft.Win32.OpenFileDialog { Filter = "PS4 Package (*.pkg)|*.pkg|All Files (*.*)|*.*" };
                if (d.ShowDialog(win) == true) { txtPkg.Text = d.FileName; runScan(); }
            };

            btnInspect.Click += delegate { runScan(); };

            // Reads the path boxes on the UI thread before queuing the work, so the pool thread
            // never touches controls.
            btnExtract.Click += delegate
            {
                int sel = lstPacks.SelectedIndex;
                // Nothing happens without a valid selection, for example after a failed or empty
                // scan.
                if (sel < 0 || sel >= loadedPacks.Count) return;
                PkgPackInfo chosen = loadedPacks[sel];
                string pkgP = txtPkg.Text.Trim();
                string dstP = txtDest.Text.Trim();
                if (string.IsNullOrEmpty(dstP) || !Directory.Exists(dstP)) { txtStatus.Text = "Xəta: Oyun qovluğu tapılmadı."; return; }
                // Disables the button until the completion callback, so two extractions cannot run
                // at once from this dialog.
                btnExtract.IsEnabled = false;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object b)
                {
                    int ok, fail; string _dw;
                    // Each status message is posted to the dispatcher, so progress text updates
                    // while files are written on the pool thread.
                    SmartPkgExtractor.ExtractSelectedPack(baseDir, pkgP, chosen, dstP, delegate(string st)
                    {
                        win.Dispatcher.BeginInvoke(new Action(() => { txtStatus.Text = st; }));
                    }, out ok, out fail, out _dw);
                    win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnExtract.IsEnabled = true;
                        // Full success requires no failures and at least one file. Every other
                        // outcome, including an exception with zero counts, falls to the summary
                        // line with the counts.
                        if (fail == 0 && ok > 0)
                        {
                            // After a complete turkish extraction that HasCompleteTurkishPack
                            // confirms, it calls SetAndApplyLanguage with 19. The text
                            // out-parameter is ignored.
                            if (string.Equals(chosen.Key, "turkish", StringComparison.OrdinalIgnoreCase) && ConsoleLanguageManager.HasCompleteTurkishPack(dstP))
                            {
                                string dw; ConsoleLanguageManager.SetAndApplyLanguage(baseDir, 19, out dw);
                                txtStatus.Text = "Tamamlandı! " + ok + " fayl köçürüldü və Konsol Dili avtomatik Türkçe (19) edildi!";
                            }
                            else txtStatus.Text = "Tamamlandı! " + ok + " fayl uğurla oyuna əlavə edildi.";
                            if (onToast != null) onToast("PKG Çıxarıcı", chosen.DisplayTitle + " quraşdırıldı!");
                        }
                        else txtStatus.Text = string.Format("Nəticə: {0} fayl çıxarıldı, {1} fayl yarımçıq/zədəlidir (.PKG tam yüklənməyib).", ok, fail);
                    }));
                });
            };

            win.Content = root;
            // Starts the first scan only after the window has loaded, so the dispatcher and
            // controls are ready for the results.
            if (!string.IsNullOrEmpty(defPkg)) win.Loaded += delegate { runScan(); };
            win.ShowDialog();
        }
    }
}
