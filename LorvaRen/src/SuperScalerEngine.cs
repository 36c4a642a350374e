using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace LorvaRen
{
    /// <summary>
    /// Names the upscaler and frame generation after the machine's graphics adapter, builds the
    /// in-between frames of 2x frame generation, and writes the settings a docked launch needs
    /// into each external engine's own config files. The config writers change only the keys
    /// they own and keep every other line, and like ControllerBridge each one swallows its own
    /// errors so a locked file never stops a launch.
    /// </summary>
    public class SuperScalerEngine
    {
        public readonly string DetectedGpuName = "Unknown GPU";
        public readonly string UpscalerShortName;
        public readonly string UpscalerFullTitle;
        public readonly string FrameGenShortName;

        private int[] referenceFrame = new int[0];
        private int[] blendedFrame = new int[0];
        private int referenceW, referenceH;

        private static readonly UTF8Encoding NoBom = new UTF8Encoding(false);

        public SuperScalerEngine()
        {
            // The registry only exists on Windows; elsewhere the name stays "Unknown GPU".
            try { DetectedGpuName = DetectGpuName() ?? DetectedGpuName; } catch { }
            string g = DetectedGpuName.ToUpperInvariant();
            // The window strips the "NVIDIA " and "AMD " prefixes for its compact labels.
            if (g.Contains("NVIDIA") || g.Contains("GEFORCE"))
            {
                UpscalerShortName = "NVIDIA NIS";
                UpscalerFullTitle = "NVIDIA Image Scaling (NIS)";
                FrameGenShortName = "Smooth Motion";
            }
            else if (g.Contains("AMD") || g.Contains("RADEON"))
            {
                UpscalerShortName = "AMD FSR";
                UpscalerFullTitle = "AMD FidelityFX Super Resolution";
                FrameGenShortName = "AFMF";
            }
            else
            {
                UpscalerShortName = "FSR";
                UpscalerFullTitle = "FidelityFX Super Resolution";
                FrameGenShortName = "Frame Gen";
            }
        }

        /// <summary>
        /// Reads DriverDesc of every display adapter (0000, 0001, ...) of the display device class
        /// and prefers NVIDIA, then AMD, then any other adapter over Microsoft's basic and remote
        /// display drivers.
        /// </summary>
        private static string DetectGpuName()
        {
            string best = null;
            int bestRank = -1;
            using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (cls == null) return null;
                foreach (string sub in cls.GetSubKeyNames())
                {
                    if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                    try
                    {
                        using (RegistryKey k = cls.OpenSubKey(sub))
                        {
                            string desc = k == null ? null : k.GetValue("DriverDesc") as string;
                            if (string.IsNullOrWhiteSpace(desc)) continue;
                            string u = desc.ToUpperInvariant();
                            int rank = u.Contains("NVIDIA") ? 3 : (u.Contains("AMD") || u.Contains("RADEON")) ? 2 : u.Contains("MICROSOFT") ? 0 : 1;
                            if (rank > bestRank) { best = desc.Trim(); bestRank = rank; }
                        }
                    }
                    catch { }
                }
            }
            return best;
        }

        /// <summary>
        /// The adapter name without vendor and trademark words, e.g. "NVIDIA GeForce RTX 3060
        /// Laptop GPU" gives "RTX 3060 Laptop" and "Intel(R) UHD Graphics 630" gives "Intel UHD 630".
        /// </summary>
        public string CompactGpuName()
        {
            string s = DetectedGpuName;
            foreach (string word in new[] { "(R)", "(TM)", "NVIDIA ", "GeForce ", "AMD ", " Graphics", " GPU" })
                s = s.Replace(word, " ");
            s = Regex.Replace(s, "\\s+", " ").Trim();
            return s.Length > 0 ? s : DetectedGpuName;
        }

        /// <summary>Keeps a copy of the first w*h pixels as the last real frame.</summary>
        public void RecordReferenceFrame(int[] pixels, int w, int h)
        {
            int n = w * h;
            if (referenceFrame.Length != n) referenceFrame = new int[n];
            Array.Copy(pixels, referenceFrame, n);
            referenceW = w;
            referenceH = h;
        }

        /// <summary>
        /// Returns the per-channel average of the last real frame and the given one (32-bit BGRA),
        /// in a buffer of its own so the real frame stays intact for the sub tick that presents
        /// it next. The given frame then becomes the reference for the next call. Without a
        /// reference of the same size the frame itself is returned.
        /// </summary>
        public int[] GenerateIntermediateFrame(int[] pixels, int w, int h)
        {
            if (referenceW != w || referenceH != h)
            {
                RecordReferenceFrame(pixels, w, h);
                return pixels;
            }
            int n = w * h;
            if (blendedFrame.Length != n) blendedFrame = new int[n];
            for (int i = 0; i < n; i++)
            {
                uint a = (uint)referenceFrame[i];
                uint b = (uint)pixels[i];
                // Common bits plus half the differing bits, with the low bit of each byte masked
                // off so no channel carries into its neighbour.
                blendedFrame[i] = (int)((a & b) + (((a ^ b) & 0xFEFEFEFEu) >> 1));
                referenceFrame[i] = (int)b;
            }
            return blendedFrame;
        }

        /// <summary>
        /// GameCube/Wii "4K": Dolphin reads User\Config next to its exe once portable.txt is there
        /// (ControllerBridge writes its pad files into the same folder). 6x native is Dolphin's 4K
        /// step; the docked window must not go fullscreen and a stop must not wait on a dialog.
        /// </summary>
        public void EnsureOptimalDolphinConfig(string engineDir)
        {
            try
            {
                TouchFile(Path.Combine(engineDir, "portable.txt"));
                string cfg = Path.Combine(engineDir, "User", "Config");
                SetKeys(Path.Combine(cfg, "GFX.ini"), "[Settings]", "", " = ", "InternalResolution", "6");
                SetKeys(Path.Combine(cfg, "Dolphin.ini"), "[Display]", "", " = ", "Fullscreen", "False");
                SetKeys(Path.Combine(cfg, "Dolphin.ini"), "[Interface]", "", " = ", "ConfirmStop", "False");
            }
            catch { }
        }

        /// <summary>
        /// 3DS "HD": a user folder next to azahar.exe makes it portable. The Qt config ignores a
        /// value whose "\default" flag is true, so each value is written with its flag cleared.
        /// </summary>
        public void EnsureOptimalAzaharConfig(string engineDir)
        {
            try
            {
                string ini = Path.Combine(engineDir, "user", "config", "qt-config.ini");
                SetKeys(ini, "[Renderer]", "", "=", "resolution_factor\\default", "false", "resolution_factor", "4");
                SetKeys(ini, "[UI]", "", "=", "fullscreen\\default", "false", "fullscreen", "false", "confirmClose\\default", "false", "confirmClose", "false");
            }
            catch { }
        }

        /// <summary>Wii U on Vulkan (api 1) in a window, in settings.xml next to Cemu.exe.</summary>
        public void EnsureOptimalCemuConfig(string engineDir)
        {
            try
            {
                string path = Path.Combine(engineDir, "settings.xml");
                XDocument doc = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("content"));
                SetElement(doc.Root, "fullscreen", "false");
                SetElement(GetOrAddElement(doc.Root, "Graphic"), "api", "1");
                SaveXml(doc, path);
            }
            catch { }
        }

        /// <summary>Xbox 360 on D3D12 in a window; portable.txt keeps the config next to the exe.</summary>
        public void EnsureOptimalXeniaConfig(string engineDir)
        {
            try
            {
                TouchFile(Path.Combine(engineDir, "portable.txt"));
                string toml = Path.Combine(engineDir, "xenia-canary.config.toml");
                SetKeys(toml, "[GPU]", "", " = ", "gpu", "\"d3d12\"");
                SetKeys(toml, "[Display]", "", " = ", "fullscreen", "false");
            }
            catch { }
        }

        /// <summary>
        /// PCSX2 is started with -portable, so it reads inis\PCSX2.ini in its own folder. Renderer
        /// 14 is Vulkan. Super resolution renders at 3x native (about 1080p) and sharpens with
        /// CAS; off keeps native resolution without sharpening.
        /// </summary>
        public void EnsureOptimalPs2Config(string pcsx2Dir, bool superRes)
        {
            try
            {
                string ini = Path.Combine(pcsx2Dir, "inis", "PCSX2.ini");
                SetKeys(ini, "[EmuCore/GS]", "", " = ", "Renderer", "14", "upscale_multiplier", superRes ? "3" : "1", "CASMode", superRes ? "1" : "0");
                SetKeys(ini, "[UI]", "", " = ", "StartFullscreen", "false", "ConfirmShutdown", "false");
            }
            catch { }
        }

        /// <summary>
        /// Play! keeps its data in "Play Data Files" next to Play.exe when portable.txt is there.
        /// Super resolution sets the GS resolution factor to 4, off to 1.
        /// </summary>
        public void EnsureOptimalPlayPs2Config(string playDir, bool superRes)
        {
            try
            {
                TouchFile(Path.Combine(playDir, "portable.txt"));
                string path = Path.Combine(playDir, "Play Data Files", "config.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                XDocument doc = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Config"));
                XElement pref = doc.Root.Elements("Preference").FirstOrDefault(e => (string)e.Attribute("Name") == "renderer.opengl.resfactor");
                if (pref == null)
                {
                    pref = new XElement("Preference", new XAttribute("Name", "renderer.opengl.resfactor"), new XAttribute("Type", "integer"));
                    doc.Root.Add(pref);
                }
                pref.SetAttributeValue("Value", superRes ? "4" : "1");
                SaveXml(doc, path);
            }
            catch { }
        }

        /// <summary>
        /// RPCS3 keeps config\config.yml next to its exe (ConsoleLanguageManager edits the same
        /// file). Super resolution switches the output scaling to FidelityFX Super Resolution.
        /// </summary>
        public void EnsureOptimalPs3Config(string rpcsDir, bool superRes)
        {
            try
            {
                string yml = Path.Combine(rpcsDir, "config", "config.yml");
                SetKeys(yml, "Video:", "  ", ": ", "Renderer", "Vulkan", "Output Scaling Mode", superRes ? "FidelityFX Super Resolution" : "Bilinear");
                SetKeys(yml, "Miscellaneous:", "  ", ": ", "Start games in fullscreen mode", "false");
            }
            catch { }
        }

        /// <summary>
        /// shadPS4's user\config.json (the file ConsoleLanguageManager edits): FSR and its RCAS
        /// sharpening follow super resolution, sharp pixels (scalerMode 1) keep RCAS on and
        /// smoothing (2) turns it off; the vblank rate is the game's HD tweak rate, or 120 Hz with 2x
        /// frame generation, and a tweak height sets the internal resolution. The
        /// console language is the stored one, or English (US) when this game lacks the Turkish
        /// pack. A per-game custom_configs\CUSAxxxxx.json overrides config.json, so the keys it
        /// already holds are updated too. gameParentDir is registered by the caller itself.
        /// </summary>
        public void EnsureOptimalPs4Config(string engineDir, bool superRes, string gameParentDir, string baseDir, bool frameGen2x, int scalerMode, string gameFilePath)
        {
            try
            {
                string user = Path.Combine(engineDir, "user");
                HdGameTweakProfile tweak = HdGameTweaksManager.Load(baseDir, gameFilePath);
                List<string> gpu = new List<string> {
                    "fsr_enabled", superRes ? "true" : "false",
                    "rcas_enabled", (scalerMode == 1 || (superRes && scalerMode != 2)) ? "true" : "false",
                    "vblank_frequency", frameGen2x ? "120" : tweak.TargetHz.ToString()
                };
                // The game's HD tweak height renders at 16:9; 0 (Auto) leaves shadPS4's own size.
                if (tweak.RenderHeight > 0) gpu.AddRange(new[] { "internal_screen_width", ((tweak.RenderHeight * 16 + 8) / 9).ToString(), "internal_screen_height", tweak.RenderHeight.ToString() });
                string lang = ConsoleLanguageManager.ResolveSafeOrbisLanguageForGame(baseDir, gameFilePath).ToString();
                string global = Path.Combine(user, "config.json");
                SetJsonKeys(global, "GPU", true, gpu.ToArray());
                SetJsonKeys(global, "General", true, "console_language", lang);

                Match tid = Regex.Match(gameFilePath ?? "", "CUSA\\d{5}", RegexOptions.IgnoreCase);
                string custom = tid.Success ? Path.Combine(user, "custom_configs", tid.Value.ToUpperInvariant() + ".json") : null;
                if (custom != null && File.Exists(custom))
                {
                    SetJsonKeys(custom, "GPU", false, gpu.ToArray());
                    SetJsonKeys(custom, "General", false, "console_language", lang);
                }
            }
            catch { }
        }

        // Output names of shadPS4 for the window's key slots (LibraryHelper.CreateDefaultP1Keys
        // order, labels in the key mapping dialog). The stick follows the d-pad keys.
        private static readonly string[][] Ps4SlotOutputs = {
            new[] { "circle" }, new[] { "triangle" }, new[] { "touchpad_center" }, new[] { "options" },
            new[] { "pad_up", "axis_left_y_minus" }, new[] { "pad_down", "axis_left_y_plus" },
            new[] { "pad_left", "axis_left_x_minus" }, new[] { "pad_right", "axis_left_x_plus" },
            new[] { "cross" }, new[] { "square" }, new[] { "l1" }, new[] { "r1" }, new[] { "l2" }, new[] { "r2" },
            new[] { "l3" }, new[] { "r3" }, new[] { "touchpad_left" }, new[] { "touchpad_right" }
        };

        // Key names of LibraryHelper.CreateDefaultP1Keys for the slots above.
        private static readonly string[] DefaultP1Keys = {
            "X", "I", "RightShift", "Return", "Up", "Down", "Left", "Right", "Z", "U", "Q", "E", "RightShift", "O", "LeftCtrl", "B", "G", "H"
        };

        /// <summary>
        /// Writes shadPS4's user\input_config\default.ini from the player's keys in
        /// saves\controls.cfg, with the mouse and Esc bindings the launch toast names and the
        /// pad's own buttons. An existing file is kept unless forceOverwrite is set.
        /// </summary>
        public void SyncPs4InputConfig(string engineDir, string baseDir, bool forceOverwrite)
        {
            try
            {
                string path = Path.Combine(engineDir, "user", "input_config", "default.ini");
                if (!forceOverwrite && File.Exists(path)) return;

                string[] keys = (string[])DefaultP1Keys.Clone();
                string cfg = Path.Combine(baseDir, "saves", "controls.cfg");
                if (File.Exists(cfg))
                {
                    foreach (string line in File.ReadAllLines(cfg))
                    {
                        string[] p = line.Split('=');
                        int idx;
                        if (p.Length == 2 && int.TryParse(p[0].Trim(), out idx) && idx >= 0 && idx < keys.Length) keys[idx] = p[1].Trim();
                    }
                }

                var sb = new StringBuilder("# Keyboard bindings\n");
                for (int i = 0; i < keys.Length; i++)
                {
                    if (string.IsNullOrEmpty(keys[i]) || keys[i] == "None") continue;
                    foreach (string output in Ps4SlotOutputs[i]) sb.Append(output).Append(" = ").Append(ShadKeyName(keys[i])).Append('\n');
                }
                sb.Append("r2 = leftbutton\nl2 = rightbutton\nr1 = middlebutton\noptions = escape\n\n");
                sb.Append("# Controller bindings\n");
                foreach (string b in new[] { "triangle", "cross", "square", "circle", "l1", "l2", "l3", "r1", "r2", "r3", "options", "pad_up", "pad_down", "pad_left", "pad_right", "axis_left_x", "axis_left_y", "axis_right_x", "axis_right_y" })
                    sb.Append(b).Append(" = ").Append(b).Append('\n');
                sb.Append("touchpad_center = back\n");

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString(), NoBom);
            }
            catch { }
        }

        // WPF key names (as saved in controls.cfg) to shadPS4's key names.
        private static string ShadKeyName(string k)
        {
            if (k.Length == 2 && k[0] == 'D' && char.IsDigit(k[1])) return k.Substring(1);
            if (k.StartsWith("NumPad", StringComparison.Ordinal)) return "kp" + k.Substring(6);
            switch (k)
            {
                case "Return": case "Enter": return "enter";
                case "LeftShift": return "lshift";
                case "RightShift": return "rshift";
                case "LeftCtrl": return "lctrl";
                case "RightCtrl": return "rctrl";
                case "LeftAlt": return "lalt";
                case "RightAlt": return "ralt";
                case "Back": return "backspace";
            }
            return k.ToLowerInvariant();
        }

        private static void TouchFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) File.WriteAllText(path, "");
        }

        private static void SaveXml(XDocument doc, string path)
        {
            using (XmlWriter w = XmlWriter.Create(path, new XmlWriterSettings { Encoding = NoBom, Indent = true }))
                doc.Save(w);
        }

        private static XElement GetOrAddElement(XElement parent, string name)
        {
            XElement e = parent.Element(name);
            if (e == null) { e = new XElement(name); parent.Add(e); }
            return e;
        }

        private static void SetElement(XElement parent, string name, string value)
        {
            GetOrAddElement(parent, name).Value = value;
        }

        /// <summary>
        /// Sets key/value pairs inside one section of an ini, toml or yaml file and keeps every
        /// other line. An ini/toml section starts at "[Name]" and runs to the next "[" line; a
        /// yaml section ("Name:" with indent "  ") runs to the next unindented line. A key found
        /// there gets its value replaced, keeping a trailing " #" comment; a missing key is added
        /// after the section's last line, and a missing section at the end of the file.
        /// </summary>
        private static void SetKeys(string path, string header, string indent, string sep, params string[] keyValues)
        {
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            string nl = text.Contains("\r\n") || (text.Length == 0 && indent.Length == 0) ? "\r\n" : "\n";
            List<string> lines = text.Length == 0 ? new List<string>() : text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
            char sepChar = sep.Trim()[0];
            Func<string, bool> startsSection = l => indent.Length == 0
                ? l.TrimStart().StartsWith("[")
                : l.Length > 0 && !char.IsWhiteSpace(l[0]) && l[0] != '#';

            for (int kv = 0; kv + 1 < keyValues.Length; kv += 2)
            {
                string key = keyValues[kv], value = keyValues[kv + 1];
                int start = lines.FindIndex(l => l.Trim() == header);
                if (start < 0)
                {
                    if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                    lines.Add(header);
                    lines.Add(indent + key + sep + value);
                    continue;
                }
                int end = start + 1;
                while (end < lines.Count && !startsSection(lines[end])) end++;
                int last = start;
                bool found = false;
                for (int i = start + 1; i < end; i++)
                {
                    string l = lines[i];
                    if (l.Trim().Length > 0) last = i;
                    string body = indent.Length == 0 ? l.TrimStart() : l;
                    if (!body.StartsWith(indent + key, StringComparison.Ordinal)) continue;
                    string rest = body.Substring(indent.Length + key.Length).TrimStart();
                    if (rest.Length == 0 || rest[0] != sepChar) continue;
                    lines[i] = l.Substring(0, l.Length - rest.Length).TrimEnd() + sep + value + Regex.Match(rest, "\\s+#.*$").Value;
                    found = true;
                }
                if (!found) lines.Insert(last + 1, indent + key + sep + value);
            }

            string updated = string.Join(nl, lines) + nl;
            if (updated == text) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, updated, NoBom);
        }

        /// <summary>
        /// Sets "key": value pairs in a JSON file the way ConsoleLanguageManager does, by
        /// replacing the value wherever the key stands and leaving the rest of the text alone. A
        /// missing key is added at the top of the section object (created under the root when
        /// absent) if addMissing is set.
        /// </summary>
        private static void SetJsonKeys(string path, string section, bool addMissing, params string[] keyValues)
        {
            string text = File.Exists(path) ? File.ReadAllText(path, NoBom) : "";
            string json = text.Trim().Length == 0 ? "{\n}\n" : text;
            for (int kv = 0; kv + 1 < keyValues.Length; kv += 2)
            {
                string key = "\"" + keyValues[kv] + "\"";
                Regex re = new Regex("(" + Regex.Escape(key) + "\\s*:\\s*)(true|false|-?[0-9.]+|\"[^\"]*\")");
                if (re.IsMatch(json))
                {
                    json = re.Replace(json, "${1}" + keyValues[kv + 1]);
                    continue;
                }
                if (!addMissing) continue;
                string entry = key + ": " + keyValues[kv + 1];
                Match open = Regex.Match(json, "\"" + Regex.Escape(section) + "\"\\s*:\\s*\\{");
                if (!open.Success)
                {
                    open = Regex.Match(json, "\\{");
                    entry = "\"" + section + "\": {\n        " + entry + "\n    }";
                }
                int at = open.Index + open.Length;
                bool empty = Regex.IsMatch(json.Substring(at), "^\\s*\\}");
                json = json.Insert(at, "\n    " + entry + (empty ? "\n" : ","));
            }
            if (json == text) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json, NoBom);
        }
    }
}
