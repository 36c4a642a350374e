/*
 * Finds emulator save folders under a base directory, zips them into dated snapshot archives, and
 * mirrors them both ways with a user-chosen cloud folder. The cloud folder path is kept as plain
 * text in saves/cloud.cfg through LoadFolder and SaveFolder. SyncNow first calls
 * CreateVersionSnapshot as a rollback point. It then syncs the top-level native saves and their
 * cheats subfolder with SyncDir, and each existing engine folder from GetSaveAdapters with
 * SyncDirAll. Both passes choose the copy direction per file from last-write times with a
 * two-second tolerance and never delete files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LorvaRen
{
    // One engine's save location, as shown in the Cloud Sync System dialog.
    public sealed class SaveAdapterInfo
    {
        public string EngineName = "";
        public string RelativeDir = "";
        public string FullDir = "";
        /// <summary>
        /// Exists reflects the folder at scan time. FileCount counts only files directly inside it,
        /// although snapshots and sync walk the whole tree below it.
        /// </summary>
        public bool Exists;
        public int FileCount;
    }

    public sealed class SaveSnapshotInfo
    {
        public string FilePath = "";
        public string FileName = "";
        /// <summary>
        /// Taken from the archive's last write time, not parsed from its file name.
        /// </summary>
        public DateTime CreatedUtc = DateTime.MinValue;
        public long SizeBytes;
    }

    /// <summary>
    /// Offline Cloud Save Adapter Manager — scans every emulator engine's save folder
    /// (PCSX2, PPSSPP, Cemu, RPCS3 ...), keeps version snapshots, and pushes/pulls saves
    /// to a cloud folder (any local folder, e.g. a desktop sync client's folder)
    /// with newest-file-wins per-file sync.
    /// </summary>
    public static class CloudSync
    {
        private static string CfgPath(string baseDir)
        {
            return Path.Combine(baseDir, "saves", "cloud.cfg");
        }

        private static string SnapshotsDir(string baseDir)
        {
            return Path.Combine(baseDir, "saves", "snapshots");
        }

        public static string LoadFolder(string baseDir)
        {
            try
            {
                string p = CfgPath(baseDir);
                if (File.Exists(p))
                {
                    // A missing, empty or unreadable config all return "", which SyncNow treats as
                    // no cloud folder.
                    string s = (File.ReadAllText(p) ?? "").Trim();
                    if (s.Length > 0) return s;
                }
            }
            catch { }
            return "";
        }

        public static void SaveFolder(string baseDir, string folder)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                // A null folder is stored as an empty file, which LoadFolder reads back as "".
                File.WriteAllText(CfgPath(baseDir), (folder ?? ""));
            }
            catch { }
        }

        /// <summary>PlayBox subfolder layout inside the chosen cloud root.</summary>
        public static string CloudSavesDir(string cloudRoot)
        {
            return Path.Combine(cloudRoot, "PlayBox", "saves");
        }

        // Relative save locations PlayBox is known to write, per engine (PCSX2, PPSSPP,
        // Cemu, RPCS3 ...) plus the native saves folder.
        public static List<SaveAdapterInfo> GetSaveAdapters(string baseDir)
        {
            // Each pair is a display name and a path relative to baseDir. The "saves" entry is the
            // native folder, which snapshot and sync pick out by comparing RelativeDir against
            // "saves" and handle separately.
            var defs = new[] {
                Tuple.Create("Libretro (Retro/Handheld)", "saves"),
                Tuple.Create("PCSX2 (PS2 Memory Cards)", Path.Combine("engines", "pcsx2", "memcards")),
                Tuple.Create("Dolphin (GC/Wii Saves)", Path.Combine("engines", "dolphin", "User", "GC")),
                Tuple.Create("PPSSPP (PSP Savedata)", Path.Combine("engines", "ppsspp", "memstick", "PSP", "SAVEDATA")),
                Tuple.Create("RPCS3 (PS3 Savedata)", Path.Combine("engines", "rpcs3", "dev_hdd0", "home", "00000001", "savedata")),
                Tuple.Create("Cemu (Wii U Saves)", Path.Combine("engines", "cemu", "mlc01", "usr", "save")),
                Tuple.Create("Citra / Azahar (3DS)", Path.Combine("engines", "citra", "user", "sdmc")),
                Tuple.Create("shadPS4 (PS4 Savedata)", Path.Combine("engines", "shadps4", "user", "savedata"))
            };

            var list = new List<SaveAdapterInfo>();
            foreach (var d in defs)
            {
                string full = Path.Combine(baseDir, d.Item2);
                bool ex = Directory.Exists(full);
                int n = 0;
                if (ex)
                {
                    // A folder that cannot be listed shows 0 rather than failing the whole scan.
                    try { n = Directory.GetFiles(full, "*", SearchOption.TopDirectoryOnly).Length; }
                    catch { n = 0; }
                }
                list.Add(new SaveAdapterInfo
                {
                    EngineName = d.Item1,
                    RelativeDir = d.Item2,
                    FullDir = full,
                    Exists = ex,
                    FileCount = n
                });
            }
            return list;
        }

        /// <summary>Zip every PlayBox save (native saves + all engine save folders) into a
        /// versioned snapshot under saves\snapshots\. Only the newest maxKeep are kept.</summary>
        public static string CreateVersionSnapshot(string baseDir, int maxKeep = 8)
        {
            // Callers of this overload cannot tell a failed write from an empty snapshot, since
            // both return "".
            return CreateVersionSnapshot(baseDir, maxKeep, out _);
        }

        // failed tells a snapshot that could not be written from one with nothing to save; both
        // return "".
        private static string CreateVersionSnapshot(string baseDir, int maxKeep, out bool failed)
        {
            failed = false;
            string zip = "";
            try
            {
                string dir = SnapshotsDir(baseDir);
                Directory.CreateDirectory(dir);
                // Names use local time to the second, so a second snapshot within the same second
                // replaces the first instead of adding a file.
                zip = Path.Combine(dir, "PlayBox_SaveSnap_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                if (File.Exists(zip)) File.Delete(zip);

                int count = 0;
                using (FileStream fs = File.Create(zip))
                using (ZipArchive za = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    string sdir = Path.Combine(baseDir, "saves");
                    if (Directory.Exists(sdir))
                    {
                        // Native saves are taken flat, filtered by extension and stored as
                        // saves/<name>. Subfolders such as cheats are not included.
                        foreach (string f in Directory.GetFiles(sdir, "*", SearchOption.TopDirectoryOnly))
                        {
                            if (!IsSyncable(f)) continue;
                            ZipFileExtensions.CreateEntryFromFile(za, f, "saves/" + Path.GetFileName(f), CompressionLevel.Fastest);
                            count++;
                        }
                    }

                    foreach (SaveAdapterInfo ad in GetSaveAdapters(baseDir))
                    {
                        // Engine folders, by contrast, are archived deep and unfiltered.
                        if (ad.RelativeDir == "saves" || !ad.Exists) continue; // native saves already taken
                        foreach (string f in Directory.GetFiles(ad.FullDir, "*", SearchOption.AllDirectories))
                        {
                            // Entry names are paths relative to baseDir with forward slashes. For
                            // example, with baseDir C:\PB the file
                            // C:\PB\engines\pcsx2\memcards\a.ps2 becomes
                            // engines/pcsx2/memcards/a.ps2. This works because FullDir was built
                            // by combining baseDir, and it lets RestoreSnapshot put each file back
                            // by joining the entry name onto baseDir.
                            string rel = f.Substring(baseDir.Length).TrimStart('\\', '/').Replace('\\', '/');
                            ZipFileExtensions.CreateEntryFromFile(za, f, rel, CompressionLevel.Fastest);
                            count++;
                        }
                    }
                }

                // An archive with no entries is deleted and reported as "" without setting failed,
                // so SyncNow still goes ahead.
                if (count == 0)
                {
                    try { File.Delete(zip); } catch { }
                    return "";
                }

                // prune older snapshots
                List<SaveSnapshotInfo> all = ListSnapshots(baseDir);
                // ListSnapshots returns newest first, so everything from index maxKeep onward is
                // older. With ten archives and maxKeep 8, indices 8 and 9 are deleted.
                for (int i = maxKeep; i < all.Count; i++)
                {
                    try { File.Delete(all[i].FilePath); } catch { }
                }
                return zip;
            }
            catch
            {
                // Any error while scanning or zipping marks the snapshot as failed and removes the
                // partial archive.
                failed = true;
                if (zip.Length > 0) { try { File.Delete(zip); } catch { } }
                return "";
            }
        }

        public static List<SaveSnapshotInfo> ListSnapshots(string baseDir)
        {
            var list = new List<SaveSnapshotInfo>();
            try
            {
                string dir = SnapshotsDir(baseDir);
                if (!Directory.Exists(dir)) return list;
                foreach (string f in Directory.GetFiles(dir, "PlayBox_SaveSnap_*.zip"))
                {
                    var fi = new FileInfo(f);
                    list.Add(new SaveSnapshotInfo
                    {
                        FilePath = f,
                        FileName = fi.Name,
                        CreatedUtc = fi.LastWriteTimeUtc,
                        SizeBytes = fi.Length
                    });
                }
                // Sorts newest first by last write time. The pruning in CreateVersionSnapshot
                // depends on this order.
                list.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
            }
            catch { }
            return list;
        }

        /// <summary>Restore every file in a snapshot archive back over the local folders.</summary>
        public static int RestoreSnapshot(string baseDir, string snapshotZipPath)
        {
            if (string.IsNullOrEmpty(snapshotZipPath) || !File.Exists(snapshotZipPath)) return 0;
            int restored = 0;
            // Normalised with exactly one trailing separator, so the prefix test below matches
            // only paths inside baseDir and not a sibling folder whose name merely begins with it.
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Nothing in this method catches exceptions, so an unreadable archive or a failed
            // extraction reaches the caller.
            using (ZipArchive za = ZipFile.OpenRead(snapshotZipPath))
            {
                foreach (ZipArchiveEntry e in za.Entries)
                {
                    // Directory entries have an empty Name and are skipped. Their folders get
                    // created from the file paths instead.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string target = Path.GetFullPath(Path.Combine(baseDir, rel));
                    // Entries whose resolved path lands outside baseDir, such as names with ..
                    // segments, are skipped and not counted.
                    if (!target.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase)) continue; // guard
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Existing local files are overwritten, and each extracted file adds one to
                    // the returned count.
                    ZipFileExtensions.ExtractToFile(e, target, true);
                    restored++;
                }
            }
            return restored;
        }

        private static bool IsSyncable(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // The comparison is case-insensitive. Only these four extensions take part in native
            // snapshots and in SyncDir.
            return ext == ".srm" || ext == ".state" || ext == ".png" || ext == ".txt";
        }

        /// <summary>Two-way, newest-file-wins sync of native saves (by extension) plus a full
        /// mirror of every engine save folder the Adapter Manager discovers (PCSX2 memory
        /// cards, PPSSPP savedata, Cemu/RPCS3/Dolphin saves, ...) into the cloud folder.
        /// A version snapshot is created first as a rollback point.</summary>
        public static bool SyncNow(string baseDir, string cloudRoot, out int pushed, out int pulled)
        {
            pushed = 0; pulled = 0;
            if (string.IsNullOrEmpty(cloudRoot)) return false;
            try
            {
                // Rollback point first.
                CreateVersionSnapshot(baseDir, 8, out bool snapshotFailed);
                if (snapshotFailed) return false;

                string localDir = Path.Combine(baseDir, "saves");
                string cloudDir = CloudSavesDir(cloudRoot);
                Directory.CreateDirectory(localDir);
                Directory.CreateDirectory(cloudDir);

                SyncDir(localDir, cloudDir, ref pushed, ref pulled);
                // The cheats subfolder gets its own flat pass with the same extension filter,
                // mirrored to a cheats folder in the cloud.
                SyncDir(Path.Combine(localDir, "cheats"), Path.Combine(cloudDir, "cheats"), ref pushed, ref pulled);

                // Engine save folders: compare LastWriteTimeUtc over the whole deep
                // tree and copy whichever side is newer (or missing on the other side).
                foreach (SaveAdapterInfo ad in GetSaveAdapters(baseDir))
                {
                    if (ad.RelativeDir == "saves" || !ad.Exists) continue; // done above
                    // For example, the PCSX2 folder maps to
                    // <cloudRoot>/PlayBox/saves/adapters/engines/pcsx2/memcards.
                    string cloudEngine = Path.Combine(cloudDir, "adapters", ad.RelativeDir);
                    SyncDirAll(ad.FullDir, cloudEngine, ref pushed, ref pulled);
                }
                // Returns true even when single file copies failed, because SyncDir and SyncDirAll
                // swallow those per file.
                return true;
            }
            catch { return false; }
        }

        // Same newest-wins per-file sync as SyncDir, but over the whole deep tree, with a
        // two-second tolerance so files with near-equal timestamps are not copied back and forth.
        private static void SyncDirAll(string localDir, string cloudDir, ref int pushed, ref int pulled)
        {
            Directory.CreateDirectory(localDir);
            Directory.CreateDirectory(cloudDir);

            foreach (string l in Directory.GetFiles(localDir, "*", SearchOption.AllDirectories))
            {
                string rel = l.Substring(localDir.Length).TrimStart('\\', '/');
                string c = Path.Combine(cloudDir, rel);
                // Each file is tried on its own. A failure skips just that file and is not
                // counted.
                try
                {
                    // The cloud copy is kept if it exists and the local file is at most two
                    // seconds newer. For example, local 10:00:05 against cloud 10:00:02 differs by
                    // 3 seconds, so it is pushed.
                    bool cloudOk = File.Exists(c) &&
                        (File.GetLastWriteTimeUtc(l) - File.GetLastWriteTimeUtc(c)).TotalSeconds <= 2;
                    if (!cloudOk)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(c));
                        File.Copy(l, c, true);
                        // Copying the source timestamp onto the copy makes both sides equal, so
                        // the pull pass below and the next sync leave the file alone.
                        File.SetLastWriteTimeUtc(c, File.GetLastWriteTimeUtc(l));
                        pushed++;
                    }
                }
                catch { }
            }
            // The pull pass also sees files just pushed. Their matching timestamps keep them from
            // being copied back.
            foreach (string cf in Directory.GetFiles(cloudDir, "*", SearchOption.AllDirectories))
            {
                string rel = cf.Substring(cloudDir.Length).TrimStart('\\', '/');
                string l = Path.Combine(localDir, rel);
                try
                {
                    bool localOk = File.Exists(l) &&
                        (File.GetLastWriteTimeUtc(cf) - File.GetLastWriteTimeUtc(l)).TotalSeconds <= 2;
                    if (!localOk)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(l));
                        File.Copy(cf, l, true);
                        File.SetLastWriteTimeUtc(l, File.GetLastWriteTimeUtc(cf));
                        pulled++;
                    }
                }
                catch { }
            }
        }

        private static void SyncDir(string localDir, string cloudDir, ref int pushed, ref int pulled)
        {
            Directory.CreateDirectory(localDir);
            Directory.CreateDirectory(cloudDir);

            // union of file names in both folders
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(localDir))
            {
                if (IsSyncable(f)) names.Add(Path.GetFileName(f));
            }
            foreach (string f in Directory.GetFiles(cloudDir))
            {
                if (IsSyncable(f)) names.Add(Path.GetFileName(f));
            }

            foreach (string name in names)
            {
                string l = Path.Combine(localDir, name);
                string c = Path.Combine(cloudDir, name);
                try
                {
                    bool lEx = File.Exists(l);
                    bool cEx = File.Exists(c);

                    // A file present on only one side is copied across in that direction.
                    if (lEx && !cEx) { File.Copy(l, c, true); pushed++; continue; }
                    if (!lEx && cEx) { File.Copy(c, l, true); pulled++; continue; }
                    // Reached only when the file vanished from both sides after listing.
                    if (!lEx) continue;

                    DateTime lt = File.GetLastWriteTimeUtc(l);
                    DateTime ct = File.GetLastWriteTimeUtc(c);
                    // A positive value means the local copy is newer. Within ±2 seconds nothing is
                    // copied. For example, lt − ct = −5 means the cloud copy is newer, so it is
                    // pulled.
                    double diff = (lt - ct).TotalSeconds;
                    if (diff > 2)
                    {
                        File.Copy(l, c, true);
                        File.SetLastWriteTimeUtc(c, lt);
                        pushed++;
                    }
                    else if (diff < -2)
                    {
                        File.Copy(c, l, true);
                        File.SetLastWriteTimeUtc(l, ct);
                        pulled++;
                    }
                }
                catch { }
            }
        }
    }
}
