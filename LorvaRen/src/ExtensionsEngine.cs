/*
 * Reads extension manifests (key=value text files with the .pbext extension) from saves/extensions
 * under a base directory, and marks an extension verified when its entry DLL resolves inside that
 * folder and its SHA-256 matches the manifest. LoadAndStartVerifiedExtensions calls
 * LoadInstalledExtensions, checks the DLL path against the folder again, then loads the assembly
 * by reflection. It creates every concrete IPlayBoxExtension type in it and calls OnLoad with the
 * host context. ToggleExtension rewrites a manifest's ENABLED line, so the change takes effect on
 * the next load. The built-in list is fixed in code and never read from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorvaRen
{
    /// <summary>
    /// A field left unset by a manifest keeps the default shown here.
    /// </summary>
    public sealed class ExtensionManifest
    {
        /// <summary>
        /// Set only by LoadInstalledExtensions, and required by LoadAndStartVerifiedExtensions
        /// before any DLL is loaded.
        /// </summary>
        public bool SignatureVerified;
        public string Id = "";
        public string Name = "";
        public string Author = "Community";
        public string Version = "1.0.0";
        public string Category = "UI";
        public string SandboxMode = "read-only";
        public string ExpectedSha256 = "";
        public string EntryDll = "";
        public bool Enabled = true;
        public string FilePath = "";
    }

    public static class ExtensionsEngine
    {
        public static List<ExtensionManifest> GetBuiltInExtensions()
        {
            return new List<ExtensionManifest> {
                new ExtensionManifest { Id = "core_discord_rich", Name = "Discord Rich Presence Plus", Author = "KairoBox Official", Version = "2.8.1", Category = "UI", SandboxMode = "read-only", SignatureVerified = true, Enabled = true },
                new ExtensionManifest { Id = "stats_retro_export", Name = "Retro Stats CSV/PNG Exporter", Author = "KairoBox Official", Version = "3.0.0", Category = "Stats", SandboxMode = "read-only", SignatureVerified = true, Enabled = true }
            };
        }

        public static List<ExtensionManifest> LoadInstalledExtensions(string baseDir)
        {
            var list = new List<ExtensionManifest>();
            try {
                string d = Path.Combine(baseDir, "saves", "extensions"); Directory.CreateDirectory(d);
                foreach (string f in Directory.GetFiles(d, "*.pbext")) {
                    // Id and Name start as the file name without its extension and are replaced
                    // only if the file has ID or NAME keys.
                    var m = new ExtensionManifest { Id = Path.GetFileNameWithoutExtension(f), Name = Path.GetFileNameWithoutExtension(f), FilePath = f };
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8)) {
                        // eq <= 0 skips lines with no '=' and lines whose key is empty. The value
                        // keeps everything after the first '=', so values may themselves contain
                        // '='.
                        int eq = line.IndexOf('='); if (eq <= 0) continue;
                        // Keys are trimmed and upper-cased, so "sha256 = ..." matches. Unknown
                        // keys are ignored, and a repeated key keeps its last value.
                        string k = line.Substring(0, eq).Trim().ToUpperInvariant(); string v = line.Substring(eq + 1).Trim();
                        // Only the exact value "1" enables: "ENABLED=true" or "ENABLED=yes"
                        // disables the extension.
                        if (k == "ID") m.Id = v; else if (k == "NAME") m.Name = v; else if (k == "AUTHOR") m.Author = v; else if (k == "VERSION") m.Version = v; else if (k == "CATEGORY") m.Category = v; else if (k == "SANDBOX") m.SandboxMode = v; else if (k == "SHA256") m.ExpectedSha256 = v; else if (k == "ENTRY_DLL") m.EntryDll = v; else if (k == "ENABLED") m.Enabled = v == "1";
                    }
                    // Security Gate: Path traversal protection + SHA-256 verification
                    if (!string.IsNullOrWhiteSpace(m.EntryDll)) {
                        string dllPath = Path.GetFullPath(Path.Combine(d, m.EntryDll));
                        // The trailing separator keeps a sibling folder from passing the prefix
                        // test. For example, ".../extensions2/x.dll" does not start with
                        // ".../extensions/".
                        string extDirPrefix = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        bool safe = dllPath.StartsWith(extDirPrefix, StringComparison.OrdinalIgnoreCase);
                        // Because of the && short-circuit, the hash is computed only for a DLL
                        // path that stays inside the extensions folder.
                        m.SignatureVerified = safe && VerifyFileSha256(dllPath, m.ExpectedSha256);
                    } else {
                        m.SignatureVerified = !string.IsNullOrWhiteSpace(m.ExpectedSha256) && m.ExpectedSha256.Length == 64;
                    }
                    list.Add(m);
                }
            } catch { }
            // An exception anywhere in the scan ends it, and the manifests parsed before it are
            // still returned.
            return list;
        }

        /// <summary>
        /// Returns true only when the file exists, expectedHex is exactly 64 characters and the
        /// lowercase hex digest matches. The length is checked before trimming, so surrounding
        /// spaces make it fail.
        /// </summary>
        public static bool VerifyFileSha256(string filePath, string expectedHex)
        {
            try {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
                if (string.IsNullOrWhiteSpace(expectedHex) || expectedHex.Length != 64) return false;
                using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(filePath)) {
                    byte[] hash = sha.ComputeHash(fs);
                    // BitConverter gives "AB-CD-..." in uppercase; removing dashes and lowering
                    // the case yields 64 hex characters for comparison.
                    string actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    return string.Equals(actual, expectedHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
                }
            } catch { return false; }
        }

        public static List<IPlayBoxExtension> LoadAndStartVerifiedExtensions(string baseDir, IPlayBoxHostContext hostCtx)
        {
            var loaded = new List<IPlayBoxExtension>();
            string extDir = Path.Combine(baseDir, "saves", "extensions");
            string extDirPrefix = Path.GetFullPath(extDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            List<ExtensionManifest> all = LoadInstalledExtensions(baseDir);
            foreach (ExtensionManifest m in all) {
                // Disabled entries, unverified entries and entries without ENTRY_DLL are never
                // loaded.
                if (!m.Enabled || !m.SignatureVerified || string.IsNullOrWhiteSpace(m.EntryDll)) continue;
                try {
                    string fullPath = Path.GetFullPath(Path.Combine(extDir, m.EntryDll));
                    // The containment test is repeated here on the same combined path, and a
                    // missing file is skipped.
                    if (!fullPath.StartsWith(extDirPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath)) continue;
                    System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom(fullPath);
                    foreach (Type t in asm.GetTypes()) {
                        // Interfaces count as abstract, so only concrete classes pass. One DLL may
                        // yield several instances, each created through its parameterless
                        // constructor.
                        if (!t.IsAbstract && typeof(IPlayBoxExtension).IsAssignableFrom(t)) {
                            IPlayBoxExtension instance = (IPlayBoxExtension)Activator.CreateInstance(t);
                            // An instance is added only after OnLoad returns. An exception there,
                            // or from GetTypes or a constructor, skips the remaining types of that
                            // DLL only.
                            instance.OnLoad(hostCtx);
                            loaded.Add(instance);
                        }
                    }
                } catch { }
            }
            return loaded;
        }

        /// <summary>
        /// Replaces the first line starting with "ENABLED=" (any case), or appends one if none
        /// exists. It returns false if the file is missing or the read or write fails. A line
        /// written as "ENABLED =" does not match, but the appended line still wins on load because
        /// later keys overwrite earlier ones.
        /// </summary>
        public static bool ToggleExtension(string filePath, bool enabled)
        {
            try {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
                var lines = new List<string>((File.ReadAllLines(filePath, Encoding.UTF8)));
                bool found = false;
                for (int i = 0; i < lines.Count; i++) {
                    if (lines[i].StartsWith("ENABLED=", StringComparison.OrdinalIgnoreCase)) { lines[i] = "ENABLED=" + (enabled ? "1" : "0"); found = true; break; }
                }
                if (!found) lines.Add("ENABLED=" + (enabled ? "1" : "0"));
                File.WriteAllLines(filePath, lines.ToArray(), Encoding.UTF8);
                return true;
            } catch { return false; }
        }
    }
}
