/*
 * Stores per-game display and boost settings as one semicolon-separated line in a small file, and
 * shows a modal dialog to edit them. OpenTweaksDialog reads the profile with Load and preselects
 * each combo box from it. Its save button writes the profile back with Save, then applies a
 * console language that is kept apart through ConsoleLanguageManager. Load and Save build the file
 * name the same way through GetPath, and both swallow any I/O error, so a missing or unreadable
 * file simply yields the defaults.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorvaRen
{
    /// <summary>
    /// These initial values are the defaults whenever no file exists or it has fewer than four
    /// fields; PadSpeakerVol is read and written but not shown in the dialog, so it round-trips
    /// unchanged.
    /// </summary>
    public sealed class HdGameTweakProfile
    {
        public int RenderHeight = 0; // 0 = Auto (RTX 3060 optimal 768p)
        public int TargetHz = 60;
        public int PadSpeakerVol = 40;
        public bool AutoGameBoost = true;
    }

    public static class HdGameTweaksManager
    {
        /// <summary>The game's file name key, also used by PerGameProfileStore.</summary>
        internal static string GetFileKey(string gameFilePath)
        {
            // A null or empty path uses the key "default"; otherwise each character other than a
            // letter, digit, underscore or hyphen becomes an underscore, so a key "a b.c" turns
            // into "a_b_c".
            string key = string.IsNullOrEmpty(gameFilePath) ? "default" : LibraryHelper.GetGameStatKey(gameFilePath);
            var sb = new System.Text.StringBuilder();
            foreach (char c in key)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                else sb.Append('_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The folder is created on every call so Save never meets a missing directory; games whose
        /// keys sanitize to the same string share one file.
        /// </summary>
        private static string GetPath(string baseDir, string gameFilePath)
        {
            string dir = Path.Combine(baseDir, "saves", "hd_tweaks");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, GetFileKey(gameFilePath) + ".cfg");
        }

        public static HdGameTweakProfile Load(string baseDir, string gameFilePath)
        {
            var p = new HdGameTweakProfile();
            try
            {
                string path = GetPath(baseDir, gameFilePath);
                if (File.Exists(path))
                {
                    // The file holds height;hz;volume;boost, for example "768;60;40;1", and Trim
                    // drops a trailing newline before splitting.
                    string[] parts = File.ReadAllText(path).Trim().Split(';');
                    // With fewer than four fields the whole file is ignored and every default
                    // stays; fields past the fourth are ignored.
                    if (parts.Length >= 4)
                    {
                        // TryParse stores 0 when a field does not parse, so a damaged rate reads
                        // as 0, which the dialog then shows as its first choice.
                        int.TryParse(parts[0], out p.RenderHeight);
                        int.TryParse(parts[1], out p.TargetHz);
                        int.TryParse(parts[2], out p.PadSpeakerVol);
                        // Only the exact text "0" turns the boost off; any other text, even an
                        // empty field, counts as on.
                        p.AutoGameBoost = parts[3] != "0";
                    }
                }
            }
            catch { }
            return p;
        }

        public static void Save(string baseDir, string gameFilePath, HdGameTweakProfile p)
        {
            try
            {
                string path = GetPath(baseDir, gameFilePath);
                // Same four-field order that Load splits, with the boost as 1 or 0, written as
                // UTF-8 without a byte order mark.
                string line = p.RenderHeight + ";" + p.TargetHz + ";" + p.PadSpeakerVol + ";" + (p.AutoGameBoost ? "1" : "0");
                File.WriteAllText(path, line, new UTF8Encoding(false));
            }
            catch { }
        }

        public static void OpenTweaksDialog(Window owner, string baseDir, GameEntry game, Action onSaved)
        {
            if (game == null) return;
            var prof = Load(baseDir, game.FilePath);
            var win = new Window
            {
                Title = "HD Oyun Tənzimləmələri — " + game.Title,
                Width = 500,
                Height = 410,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                Background = new SolidColorBrush(Color.FromRgb(15, 17, 22)),
                Foreground = Brushes.White,
                ResizeMode = ResizeMode.NoResize
            };

            var root = new StackPanel { Margin = new Thickness(22) };
            root.Children.Add(new TextBlock { Text = game.Title + " — Performans & Konsol Profili", FontSize = 16.5, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 14) });

            // Res
            root.Children.Add(new TextBlock { Text = "Daxili Render Çözünürlüyü (FSR 1080p Upscale):", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(170, 180, 198)), Margin = new Thickness(0, 0, 0, 4) });
            var cmbRes = new ComboBox { Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(8, 5, 8, 5) };
            int[] resVals = { 0, 720, 768, 900, 1080 };
            string[] resLbl = { "Avtomatik (Optimal — RTX 3060 üçün 768p)", "720p — Maksimum FPS (Ən Sürətli)", "768p — Balanslı Kəskinlik + Yüksək FPS", "900p — Yüksək Keyfiyyət", "1080p — Tam Native (Yüksək VRAM)" };
            // A stored height matching none of resVals leaves index 0, so 1440 shows as the
            // automatic entry and is saved back as 0 if confirmed; the rate below behaves the
            // same, so 144 shows and saves as 60.
            int sr = 0;
            for (int i = 0; i < resVals.Length; i++)
            {
                cmbRes.Items.Add(resLbl[i]);
                if (prof.RenderHeight == resVals[i]) sr = i;
            }
            cmbRes.SelectedIndex = sr;
            root.Children.Add(cmbRes);

            // Hz
            root.Children.Add(new TextBlock { Text = "Hədəf FPS / Vblank Tezliyi:", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(170, 180, 198)), Margin = new Thickness(0, 0, 0, 4) });
            var cmbHz = new ComboBox { Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(8, 5, 8, 5) };
            int[] hzVals = { 60, 30, 120 };
            string[] hzLbl = { "60 FPS (Standart Axıcı)", "30 FPS (Sabit Konsol Kilidi — Sıfır Dalğalanma)", "120 FPS (Yüksək Tezlikli Monitor)" };
            int sh = 0;
            for (int i = 0; i < hzVals.Length; i++)
            {
                cmbHz.Items.Add(hzLbl[i]);
                if (prof.TargetHz == hzVals[i]) sh = i;
            }
            cmbHz.SelectedIndex = sh;
            root.Children.Add(cmbHz);

            // Language
            root.Children.Add(new TextBlock { Text = "Konsol Sistem Dili (Dublaj & Altyazı):", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(170, 180, 198)), Margin = new Thickness(0, 0, 0, 4) });
            var cmbLang = new ComboBox { Margin = new Thickness(0, 0, 0, 14), Padding = new Thickness(8, 5, 8, 5) };
            // The language is read and written by baseDir alone, not by game, so it is one setting
            // shared by all games and not part of the profile file.
            int currentOrbis = ConsoleLanguageManager.GetOrbisLanguageCode(baseDir);
            int sl = 0;
            for (int i = 0; i < ConsoleLanguageManager.Options.Length; i++)
            {
                cmbLang.Items.Add(ConsoleLanguageManager.Options[i].DisplayName);
                if (ConsoleLanguageManager.Options[i].OrbisId == currentOrbis) sl = i;
            }
            cmbLang.SelectedIndex = sl;
            root.Children.Add(cmbLang);

            var chkBoost = new CheckBox { Content = "Oyun açılanda Arxa Fon RAM Təmizləmə & EcoQoS Boost aktiv olsun", IsChecked = prof.AutoGameBoost, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 20) };
            root.Children.Add(chkBoost);

            var saveBtn = new Button { Content = "Yadda Saxla & Tətbiq Et", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(18, 8, 18, 8), Background = new SolidColorBrush(Color.FromRgb(0, 85, 212)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            saveBtn.Click += (s, e) =>
            {
                // Math.Max turns an unselected box's -1 index into the first value.
                prof.RenderHeight = resVals[Math.Max(0, cmbRes.SelectedIndex)];
                prof.TargetHz = hzVals[Math.Max(0, cmbHz.SelectedIndex)];
                prof.AutoGameBoost = chkBoost.IsChecked == true;
                // The profile is written before the language is applied, and onSaved runs only
                // after both.
                Save(baseDir, game.FilePath, prof);
                int langIdx = Math.Max(0, cmbLang.SelectedIndex);
                string msg;
                ConsoleLanguageManager.SetAndApplyLanguage(baseDir, ConsoleLanguageManager.Options[langIdx].OrbisId, out msg);
                if (onSaved != null) onSaved();
                win.Close();
            };
            root.Children.Add(saveBtn);

            win.Content = root;
            win.ShowDialog();
        }
    }
}
