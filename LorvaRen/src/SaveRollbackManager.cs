/*
 * Keeps up to five zipped copies of a game's emulator save folder and puts a chosen copy back on
 * request. ResolveGameSaveFolder maps the console tag to a save folder, CreateSnapshot zips that
 * folder into a per-title vault under saves/rollback and prunes older zips, and OpenRollbackDialog
 * lists the vault newest first. From that list the dialog either takes a new snapshot or extracts
 * the selected zip over the save folder, resolving the folder again at each action.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace LorvaRen
{
    public static class SaveRollbackManager
    {
        /// <summary>
        /// Returns null for a null game, an empty file path, an unknown tag or a folder that does
        /// not exist; tags are uppercased first, so "ps2" matches PS2.
        /// </summary>
        public static string ResolveGameSaveFolder(string baseDir, GameEntry game)
        {
            if (game == null || string.IsNullOrEmpty(game.FilePath)) return null;
            string con = (game.ConsoleTag ?? "").ToUpperInvariant();

            if (con == "PS4")
            {
                // Takes the first CUSA or PPSA id plus five digits found anywhere in the file
                // path, uppercased; with no match, titleId is empty and no folder is resolved.
                string titleId = Regex.Match(game.FilePath, @"(CUSA\d{5}|PPSA\d{5})", RegexOptions.IgnoreCase).Value.ToUpperInvariant();
                if (string.IsNullOrEmpty(titleId)) return null;
                string ps4Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KairoBox", "ps4_home", "1000", "savedata");
                // For this one id the code prefers the CUSA00004 folder when it exists, before
                // trying a folder named after the id.
                if (string.Equals(titleId, "CUSA00223", StringComparison.OrdinalIgnoreCase) && Directory.Exists(Path.Combine(ps4Root, "CUSA00004"))) return Path.Combine(ps4Root, "CUSA00004");
                if (Directory.Exists(Path.Combine(ps4Root, titleId))) return Path.Combine(ps4Root, titleId);
                // With no folder for the id, the whole savedata root is returned, so the snapshot
                // covers every title saved there.
                if (Directory.Exists(ps4Root)) return ps4Root;
            }
            else if (con == "PS3")
            {
                // The PS3, PS2 and PSP branches each return one shared emulator folder, not a
                // per-title one, so their snapshots hold every title's data.
                string p = Path.Combine(baseDir, "engines", "rpcs3", "dev_hdd0", "home", "00000001", "savedata");
                if (Directory.Exists(p)) return p;
            }
            else if (con == "PS2")
            {
                string p = Path.Combine(baseDir, "engines", "pcsx2", "memcards");
                if (Directory.Exists(p)) return p;
            }
            else if (con == "PSP")
            {
                string p = Path.Combine(baseDir, "engines", "ppsspp", "memstick", "PSP", "SAVEDATA");
                if (Directory.Exists(p)) return p;
            }
            return null;
        }

        private static string GetVaultDir(string baseDir, GameEntry game)
        {
            // Unlike GetFileKey, spaces become underscores and other disallowed characters are
            // dropped, so "Ab c: d" gives "Ab_c_d"; a title with nothing usable falls back to
            // "Game", and entries sharing a title share one vault.
            string gameName = game != null && !string.IsNullOrEmpty(game.Title) ? game.Title : "Game";
            var sb = new System.Text.StringBuilder();
            foreach (char c in gameName)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
                else if (c == ' ') sb.Append('_');
            }
            string safeName = sb.Length > 0 ? sb.ToString() : "Game";
            return Path.Combine(baseDir, "saves", "rollback", safeName);
        }

        public static string CreateSnapshot(string baseDir, GameEntry game)
        {
            try
            {
                string src = ResolveGameSaveFolder(baseDir, game);
                // Null tells the caller nothing was written because the folder is unresolved or
                // holds no files.
                if (string.IsNullOrEmpty(src) || !Directory.Exists(src)) return null;
                var files = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
                if (files.Length == 0) return null;

                string vaultDir = GetVaultDir(baseDir, game);
                Directory.CreateDirectory(vaultDir);
                // Names carry local time to the second; a second snapshot within the same second
                // deletes the earlier zip first, since CreateFromDirectory throws when the target
                // exists.
                string fileName = "save_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                string zipPath = Path.Combine(vaultDir, fileName);
                if (File.Exists(zipPath)) File.Delete(zipPath);

                // With includeBaseDirectory false, entry paths are relative to src, matching how
                // restore joins them back onto the save folder.
                ZipFile.CreateFromDirectory(src, zipPath, CompressionLevel.Fastest, false);

                var vaultFiles = new DirectoryInfo(vaultDir).GetFiles("save_*.zip");
                // Newest first by last write time; every zip after the fifth is deleted, and a
                // failed delete is ignored, so more than five may remain.
                Array.Sort(vaultFiles, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = 5; i < vaultFiles.Length; i++)
                {
                    try { vaultFiles[i].Delete(); } catch { }
                }
                return zipPath;
            }
            catch { return null; }
        }

        public static void OpenRollbackDialog(Window owner, string baseDir, GameEntry game, System.Action<string, string> onToast)
        {
            if (game == null) return;
            var win = new Window
            {
                Title = "Save Tarixçəsi & Bərpa — " + game.Title,
                Width = 560,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner,
                Background = new SolidColorBrush(Color.FromRgb(15, 17, 22)),
                Foreground = Brushes.White,
                ResizeMode = ResizeMode.NoResize
            };

            var root = new StackPanel { Margin = new Thickness(22) };
            root.Children.Add(new TextBlock { Text = "Avtomatik Save Qoruyucu (Son 5 Nüsxə)", FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            string srcPath = ResolveGameSaveFolder(baseDir, game) ?? "(Save qovluğu hələ yaranmayıb)";
            root.Children.Add(new TextBlock { Text = "Mənbə: " + srcPath, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(150, 160, 178)), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 12) });

            var lst = new ListBox { Height = 220, Background = new SolidColorBrush(Color.FromRgb(21, 24, 31)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(45, 53, 68)), Margin = new Thickness(0, 0, 0, 14) };
            root.Children.Add(lst);
            var curFiles = new List<FileInfo>();
            // Rebuilds the list and curFiles together so a list index is also an index into
            // curFiles, both newest first, and selects the newest when any exist.
            Action refresh = () =>
            {
                lst.Items.Clear();
                curFiles.Clear();
                string vaultDir = GetVaultDir(baseDir, game);
                if (Directory.Exists(vaultDir))
                {
                    var arr = new DirectoryInfo(vaultDir).GetFiles("save_*.zip");
                    Array.Sort(arr, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                    for (int i = 0; i < arr.Length; i++)
                    {
                        curFiles.Add(arr[i]);
                        lst.Items.Add(string.Format("#{0}  •  {1:yyyy-MM-dd HH:mm:ss}  •  {2:0.0} KB", i + 1, arr[i].LastWriteTime, arr[i].Length / 1024.0));
                    }
                }
                if (lst.Items.Count > 0) lst.SelectedIndex = 0;
            };

            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var snapBtn = new Button { Content = "+ İndi Ehtiyat Nüsxə Yarat", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 10, 0), Background = new SolidColorBrush(Color.FromRgb(0, 85, 212)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            var restoreBtn = new Button { Content = "Seçiləni Bərpa Et", Padding = new Thickness(16, 8, 16, 8), Background = new SolidColorBrush(Color.FromRgb(16, 138, 92)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };

            snapBtn.Click += (s, e) =>
            {
                // The list is refreshed even when no snapshot was made; the toast appears only for
                // a created zip.
                string r = CreateSnapshot(baseDir, game);
                refresh();
                if (r != null && onToast != null) onToast("Save Qoruyucu", "Yeni save nüsxəsi saxlanıldı.");
            };
            restoreBtn.Click += (s, e) =>
            {
                int idx = lst.SelectedIndex;
                if (idx < 0 || idx >= curFiles.Count) return;
                // The destination is resolved again instead of reusing the label text, and restore
                // does nothing when it cannot be found.
                string dest = ResolveGameSaveFolder(baseDir, game);
                if (string.IsNullOrEmpty(dest)) return;
                try
                {
                    Directory.CreateDirectory(dest);
                    using (var archive = ZipFile.OpenRead(curFiles[idx].FullName))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Entries with an empty Name are directory entries with no data to
                            // extract.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            // Zip paths use '/', converted to the local separator; files in the
                            // save folder that the zip lacks are left in place, so a restore
                            // overlays the folder rather than replacing it.
                            string outPath = Path.Combine(dest, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                            // Attributes are reset so a read-only save can be deleted;
                            // ExtractToFile without overwrite throws if the file still exists.
                            if (File.Exists(outPath)) { File.SetAttributes(outPath, FileAttributes.Normal); File.Delete(outPath); }
                            entry.ExtractToFile(outPath);
                        }
                    }
                    if (onToast != null) onToast("Save Bərpa Edildi", curFiles[idx].LastWriteTime.ToString("HH:mm:ss") + " tarixli yaddaş yükləndi!");
                    win.Close();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
            };
            actionPanel.Children.Add(snapBtn);
            actionPanel.Children.Add(restoreBtn);
            root.Children.Add(actionPanel);

            refresh();
            win.Content = root;
            win.ShowDialog();
        }
    }
}
