/*
 * Writes starting controller configuration files for the emulators found under baseDir/engines,
 * choosing a gamepad or a keyboard layout for each console profile.
 * SyncStandaloneControllerProfiles loads the profiles when none are passed and turns the detected
 * pad label into a yes/no flag. It then calls one sync method for each of the dolphin, cemu and
 * rpcs3 folders. Each sync method finds the first matching executable, creates the config folder
 * beside it and writes a fixed text template, unless the target file already exists and
 * forceOverwrite is false. ShouldUseGamepad holds the decision rule they all share. Each sync
 * method swallows every exception, so a failure in one engine does not stop the later ones and the
 * caller sees no error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorvaRen {
    public static class ControllerBridge {
        /// <summary>
        /// profiles may be null, and then they are loaded from baseDir. Here detectedPadLabel is
        /// only tested for non-whitespace content, but the raw label is also passed to the rpcs3
        /// step for its DualSense test. The three engines are synced in a fixed order and do not
        /// depend on each other.
        /// </summary>
        public static void SyncStandaloneControllerProfiles(string baseDir, Dictionary<string, ControllerProfileDef> profiles = null, string detectedPadLabel = "", bool forceOverwrite = false) {
            if (profiles == null) profiles = ControllerStudioEngine.LoadProfiles(baseDir);
            bool hasPad = !string.IsNullOrWhiteSpace(detectedPadLabel);
            SyncDolphinGamepad(baseDir, profiles, hasPad, forceOverwrite);
            SyncCemuGamepad(baseDir, profiles, hasPad, forceOverwrite);
            SyncRpcs3Controller(baseDir, profiles, hasPad, detectedPadLabel, forceOverwrite);
        }

        /// <summary>
        /// A null profile, a blank DevicePreset, or a preset starting with "Auto" (any case)
        /// follows hasPad. Any other preset picks the gamepad unless it starts with "Keyboard",
        /// even when no pad was detected. Example: "KeyboardOnly" gives false, while "Generic"
        /// gives true with hasPad false.
        /// </summary>
        private static bool ShouldUseGamepad(ControllerProfileDef prof, bool hasPad) {
            if (prof == null || string.IsNullOrWhiteSpace(prof.DevicePreset) || prof.DevicePreset.StartsWith("Auto", StringComparison.OrdinalIgnoreCase)) return hasPad;
            return !prof.DevicePreset.StartsWith("Keyboard", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles two console keys, GC and WII. Each has its own target file and its own existence
        /// check, so one file can be written while the other is kept.
        /// </summary>
        private static void SyncDolphinGamepad(string baseDir, Dictionary<string, ControllerProfileDef> profiles, bool hasPad, bool forceOverwrite) {
            try {
                string root = Path.Combine(baseDir, "engines", "dolphin");
                if (!Directory.Exists(root)) return;
                // The search is recursive, and only the first match is used; its folder anchors
                // User/Config.
                string[] exes = Directory.GetFiles(root, "Dolphin.exe", SearchOption.AllDirectories);
                if (exes.Length == 0) return;
                string cfgDir = Path.Combine(Path.GetDirectoryName(exes[0]), "User", "Config");
                // CreateDirectory does nothing when the folder exists; the ini writes below need
                // it to be present.
                Directory.CreateDirectory(cfgDir);

                // The profile is looked up by the console key "GC" with an empty first argument;
                // its DevicePreset and SwapAB drive the layout below.
                ControllerProfileDef gcProf = ControllerStudioEngine.ResolveProfile(profiles, "", "GC");
                bool gcPad = ShouldUseGamepad(gcProf, hasPad);
                string gcPath = Path.Combine(cfgDir, "GCPadNew.ini");
                // An existing file is kept unless forceOverwrite is set, so edits made in the
                // emulator survive a routine sync.
                if (forceOverwrite || !File.Exists(gcPath)) {
                    if (gcPad) {
                        // With SwapAB, emulated A and B read the pad's B and A buttons. Only the
                        // pad side is swapped; the keyboard fallbacks Z and X stay where they are.
                        string btnA = gcProf.SwapAB ? "`Button B`" : "`Button A`";
                        string btnB = gcProf.SwapAB ? "`Button A`" : "`Button B`";
                        // In this gamepad template each binding lists the pad control first and a
                        // keyboard key after " | ", so either input drives the same emulated
                        // control. Lines end in CRLF.
                        string gcConfig =
                            "[GCPad1]\r\n" +
                            "Device = XInput/0/Gamepad\r\n" +
                            "Buttons/A = " + btnA + " | `DInput/0/Keyboard Mouse`:Z\r\n" +
                            "Buttons/B = " + btnB + " | `DInput/0/Keyboard Mouse`:X\r\n" +
                            "Buttons/X = `Button X` | `DInput/0/Keyboard Mouse`:A\r\n" +
                            "Buttons/Y = `Button Y` | `DInput/0/Keyboard Mouse`:S\r\n" +
                            "Buttons/Z = `Shoulder R` | `DInput/0/Keyboard Mouse`:E\r\n" +
                            "Buttons/Start = Start | `DInput/0/Keyboard Mouse`:RETURN\r\n" +
                            "Main Stick/Up = `Left Y+` | `DInput/0/Keyboard Mouse`:W\r\n" +
                            "Main Stick/Down = `Left Y-` | `DInput/0/Keyboard Mouse`:S\r\n" +
                            "Main Stick/Left = `Left X-` | `DInput/0/Keyboard Mouse`:A\r\n" +
                            "Main Stick/Right = `Left X+` | `DInput/0/Keyboard Mouse`:D\r\n" +
                            "C-Stick/Up = `Right Y+`\r\n" +
                            "C-Stick/Down = `Right Y-`\r\n" +
                            "C-Stick/Left = `Right X-`\r\n" +
                            "C-Stick/Right = `Right X+`\r\n" +
                            "Triggers/L = `Trigger L` | `DInput/0/Keyboard Mouse`:Q\r\n" +
                            "Triggers/R = `Trigger R` | `DInput/0/Keyboard Mouse`:E\r\n" +
                            "D-Pad/Up = `Pad N` | `DInput/0/Keyboard Mouse`:UP\r\n" +
                            "D-Pad/Down = `Pad S` | `DInput/0/Keyboard Mouse`:DOWN\r\n" +
                            "D-Pad/Left = `Pad W` | `DInput/0/Keyboard Mouse`:LEFT\r\n" +
                            "D-Pad/Right = `Pad E` | `DInput/0/Keyboard Mouse`:RIGHT\r\n";
                        // Encoding.UTF8 makes WriteAllText emit a byte order mark before the text.
                        File.WriteAllText(gcPath, gcConfig, Encoding.UTF8);
                    } else {
                        string gcKb =
                            "[GCPad1]\r\n" +
                            "Device = DInput/0/Keyboard Mouse\r\n" +
                            "Buttons/A = `Z`\r\n" +
                            "Buttons/B = `X`\r\n" +
                            "Buttons/X = `U`\r\n" +
                            "Buttons/Y = `I`\r\n" +
                            "Buttons/Z = `RSHIFT`\r\n" +
                            "Buttons/Start = `RETURN`\r\n" +
                            "Main Stick/Up = `W`\r\n" +
                            "Main Stick/Down = `S`\r\n" +
                            "Main Stick/Left = `A`\r\n" +
                            "Main Stick/Right = `D`\r\n" +
                            "Triggers/L = `Q`\r\n" +
                            "Triggers/R = `E`\r\n" +
                            "D-Pad/Up = `UP`\r\n" +
                            "D-Pad/Down = `DOWN`\r\n" +
                            "D-Pad/Left = `LEFT`\r\n" +
                            "D-Pad/Right = `RIGHT`\r\n";
                        File.WriteAllText(gcPath, gcKb, Encoding.UTF8);
                    }
                }

                // Same steps for the "WII" profile; its file is checked and written independently
                // of the GC file.
                ControllerProfileDef wiiProf = ControllerStudioEngine.ResolveProfile(profiles, "", "WII");
                bool wiiPad = ShouldUseGamepad(wiiProf, hasPad);
                string wiiPath = Path.Combine(cfgDir, "WiimoteNew.ini");
                if (forceOverwrite || !File.Exists(wiiPath)) {
                    if (wiiPad) {
                        // Same A/B swap rule as for GC, applied to the pad side only.
                        string btnA = wiiProf.SwapAB ? "`Button B`" : "`Button A`";
                        string btnB = wiiProf.SwapAB ? "`Button A`" : "`Button B`";
                        // Adds Source = 1. Buttons 1 and 2 take the pad's X and Y, and minus and
                        // plus take Back and Start.
                        string wiiConfig =
                            "[Wiimote1]\r\n" +
                            "Device = XInput/0/Gamepad\r\n" +
                            "Source = 1\r\n" +
                            "Buttons/A = " + btnA + " | `DInput/0/Keyboard Mouse`:Z\r\n" +
                            "Buttons/B = " + btnB + " | `DInput/0/Keyboard Mouse`:X\r\n" +
                            "Buttons/1 = `Button X` | `DInput/0/Keyboard Mouse`:A\r\n" +
                            "Buttons/2 = `Button Y` | `DInput/0/Keyboard Mouse`:S\r\n" +
                            "Buttons/- = Back | `DInput/0/Keyboard Mouse`:BACK\r\n" +
                            "Buttons/+ = Start | `DInput/0/Keyboard Mouse`:RETURN\r\n" +
                            "D-Pad/Up = `Pad N` | `DInput/0/Keyboard Mouse`:UP\r\n" +
                            "D-Pad/Down = `Pad S` | `DInput/0/Keyboard Mouse`:DOWN\r\n" +
                            "D-Pad/Left = `Pad W` | `DInput/0/Keyboard Mouse`:LEFT\r\n" +
                            "D-Pad/Right = `Pad E` | `DInput/0/Keyboard Mouse`:RIGHT\r\n";
                        File.WriteAllText(wiiPath, wiiConfig, Encoding.UTF8);
                    } else {
                        string wiiKb =
                            "[Wiimote1]\r\n" +
                            "Device = DInput/0/Keyboard Mouse\r\n" +
                            "Source = 1\r\n" +
                            "Buttons/A = `Z`\r\n" +
                            "Buttons/B = `X`\r\n" +
                            "Buttons/1 = `U`\r\n" +
                            "Buttons/2 = `I`\r\n" +
                            "Buttons/- = `RSHIFT`\r\n" +
                            "Buttons/+ = `RETURN`\r\n" +
                            "D-Pad/Up = `UP`\r\n" +
                            "D-Pad/Down = `DOWN`\r\n" +
                            "D-Pad/Left = `LEFT`\r\n" +
                            "D-Pad/Right = `RIGHT`\r\n";
                        File.WriteAllText(wiiPath, wiiKb, Encoding.UTF8);
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Unlike the dolphin step, this one checks for the existing file before resolving the
        /// profile, and returns early if the file is kept.
        /// </summary>
        private static void SyncCemuGamepad(string baseDir, Dictionary<string, ControllerProfileDef> profiles, bool hasPad, bool forceOverwrite) {
            try {
                string root = Path.Combine(baseDir, "engines", "cemu");
                if (!Directory.Exists(root)) return;
                string[] exes = Directory.GetFiles(root, "Cemu.exe", SearchOption.AllDirectories);
                if (exes.Length == 0) return;
                // The profile folder sits next to the first Cemu.exe found; controller0.xml inside
                // it is the only file written.
                string profDir = Path.Combine(Path.GetDirectoryName(exes[0]), "controllerProfiles");
                Directory.CreateDirectory(profDir);
                string path = Path.Combine(profDir, "controller0.xml");
                // Returns before any profile lookup, so nothing is read or written when the file
                // is kept.
                if (!forceOverwrite && File.Exists(path)) return;

                ControllerProfileDef wiiuProf = ControllerStudioEngine.ResolveProfile(profiles, "", "WIIU");
                bool wiiuPad = ShouldUseGamepad(wiiuProf, hasPad);
                if (wiiuPad) {
                    // Entries 11 and 12 get 0 and 1, exchanged when SwapAB is set: SwapAB true
                    // gives mapping 11 → 1 and mapping 12 → 0.
                    int abBtn = wiiuProf.SwapAB ? 1 : 0;
                    int baBtn = wiiuProf.SwapAB ? 0 : 1;
                    // Only entries 11 and 12 depend on the profile; every other mapping and button
                    // number in this XInput template is fixed.
                    string xml =
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                        "<emulated_controller>\r\n" +
                        "  <type>Wii U GamePad</type>\r\n" +
                        "  <controller>\r\n" +
                        "    <api>XInput</api>\r\n" +
                        "    <uuid>0</uuid>\r\n" +
                        "    <display_name>Controller 1</display_name>\r\n" +
                        "    <mappings>\r\n" +
                        "      <entry><mapping>1</mapping><button>13</button></entry>\r\n" +
                        "      <entry><mapping>2</mapping><button>12</button></entry>\r\n" +
                        "      <entry><mapping>3</mapping><button>15</button></entry>\r\n" +
                        "      <entry><mapping>4</mapping><button>14</button></entry>\r\n" +
                        "      <entry><mapping>5</mapping><button>8</button></entry>\r\n" +
                        "      <entry><mapping>6</mapping><button>9</button></entry>\r\n" +
                        "      <entry><mapping>7</mapping><button>42</button></entry>\r\n" +
                        "      <entry><mapping>8</mapping><button>43</button></entry>\r\n" +
                        "      <entry><mapping>9</mapping><button>4</button></entry>\r\n" +
                        "      <entry><mapping>10</mapping><button>5</button></entry>\r\n" +
                        "      <entry><mapping>11</mapping><button>" + abBtn + "</button></entry>\r\n" +
                        "      <entry><mapping>12</mapping><button>" + baBtn + "</button></entry>\r\n" +
                        "      <entry><mapping>13</mapping><button>2</button></entry>\r\n" +
                        "      <entry><mapping>14</mapping><button>3</button></entry>\r\n" +
                        "    </mappings>\r\n" +
                        "  </controller>\r\n" +
                        "</emulated_controller>\r\n";
                    File.WriteAllText(path, xml, Encoding.UTF8);
                } else {
                    // The keyboard template has entries 17 to 20, which the gamepad template
                    // lacks, and SwapAB is not applied here.
                    string xml =
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                        "<emulated_controller>\r\n" +
                        "  <type>Wii U GamePad</type>\r\n" +
                        "  <controller>\r\n" +
                        "    <api>Keyboard</api>\r\n" +
                        "    <uuid>keyboard</uuid>\r\n" +
                        "    <display_name>Keyboard</display_name>\r\n" +
                        "    <mappings>\r\n" +
                        "      <entry><mapping>1</mapping><button>90</button></entry>\r\n" +
                        "      <entry><mapping>2</mapping><button>88</button></entry>\r\n" +
                        "      <entry><mapping>3</mapping><button>85</button></entry>\r\n" +
                        "      <entry><mapping>4</mapping><button>73</button></entry>\r\n" +
                        "      <entry><mapping>5</mapping><button>81</button></entry>\r\n" +
                        "      <entry><mapping>6</mapping><button>69</button></entry>\r\n" +
                        "      <entry><mapping>7</mapping><button>49</button></entry>\r\n" +
                        "      <entry><mapping>8</mapping><button>51</button></entry>\r\n" +
                        "      <entry><mapping>9</mapping><button>13</button></entry>\r\n" +
                        "      <entry><mapping>10</mapping><button>161</button></entry>\r\n" +
                        "      <entry><mapping>11</mapping><button>38</button></entry>\r\n" +
                        "      <entry><mapping>12</mapping><button>40</button></entry>\r\n" +
                        "      <entry><mapping>13</mapping><button>37</button></entry>\r\n" +
                        "      <entry><mapping>14</mapping><button>39</button></entry>\r\n" +
                        "      <entry><mapping>17</mapping><button>87</button></entry>\r\n" +
                        "      <entry><mapping>18</mapping><button>83</button></entry>\r\n" +
                        "      <entry><mapping>19</mapping><button>65</button></entry>\r\n" +
                        "      <entry><mapping>20</mapping><button>68</button></entry>\r\n" +
                        "    </mappings>\r\n" +
                        "  </controller>\r\n" +
                        "</emulated_controller>\r\n";
                    File.WriteAllText(path, xml, Encoding.UTF8);
                }
            } catch { }
        }

        /// <summary>
        /// Also takes the raw detectedPadLabel, used only to choose between the DualSense and
        /// XInput handlers.
        /// </summary>
        private static void SyncRpcs3Controller(string baseDir, Dictionary<string, ControllerProfileDef> profiles, bool hasPad, string detectedPadLabel, bool forceOverwrite) {
            try {
                string root = Path.Combine(baseDir, "engines", "rpcs3");
                if (!Directory.Exists(root)) return;
                string[] exes = Directory.GetFiles(root, "rpcs3.exe", SearchOption.AllDirectories);
                if (exes.Length == 0) return;
                // The target is config/input_configs/global/Default.yml beside the first rpcs3.exe
                // found.
                string dir = Path.Combine(Path.GetDirectoryName(exes[0]), "config", "input_configs", "global");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "Default.yml");
                // As in the cemu step, a kept file ends the method before the profile is resolved.
                if (!forceOverwrite && File.Exists(path)) return;

                ControllerProfileDef ps3Prof = ControllerStudioEngine.ResolveProfile(profiles, "", "PS3");
                bool ps3Pad = ShouldUseGamepad(ps3Prof, hasPad);
                if (ps3Pad) {
                    // DualSense is chosen when the preset contains "DualSense", or when the preset
                    // starts with "Auto" and the detected label contains "DualSense"; both tests
                    // ignore case, and a null preset or label counts as empty. Example: preset
                    // "Auto" with label "DualSense Wireless" gives DualSense, and with label
                    // "Wireless Controller" gives XInput.
                    bool dual = (ps3Prof.DevicePreset ?? "").IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0 || ((ps3Prof.DevicePreset ?? "").StartsWith("Auto", StringComparison.OrdinalIgnoreCase) && (detectedPadLabel ?? "").IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0);
                    string handler = dual ? "DualSense" : "XInput";
                    string device = dual ? "DualSense Pad #1" : "XInput Pad #1";
                    // The gamepad YAML sets only handler, device and vibration, with vibration
                    // taken from Rumble. It uses LF line endings, unlike the two CRLF templates
                    // above.
                    string yml =
                        "Player 1 Input:\n" +
                        "  Handler: " + handler + "\n" +
                        "  Device: " + device + "\n" +
                        "  Config:\n" +
                        "    Enable Vibration: " + (ps3Prof.Rumble ? "true" : "false") + "\n";
                    File.WriteAllText(path, yml, Encoding.UTF8);
                } else {
                    // The keyboard YAML ignores SwapAB and Rumble and binds a fixed key set.
                    string yml =
                        "Player 1 Input:\n" +
                        "  Handler: Keyboard\n" +
                        "  Device: Keyboard\n" +
                        "  Config:\n" +
                        "    Left Stick Left: A\n" +
                        "    Left Stick Down: S\n" +
                        "    Left Stick Right: D\n" +
                        "    Left Stick Up: W\n" +
                        "    Start: Return\n" +
                        "    Select: RightShift\n" +
                        "    Cross: Z\n" +
                        "    Circle: X\n" +
                        "    Square: U\n" +
                        "    Triangle: I\n" +
                        "    L1: Q\n" +
                        "    R1: E\n";
                    File.WriteAllText(path, yml, Encoding.UTF8);
                }
            } catch { }
        }
    }
}
