/*
 * Supplies the emulator window's cheat editor, save-state slot loading, window-mode toggles, a
 * background metadata fetch, the CRT scanline overlay, a timed stage toast and builders for styled
 * buttons. The cheat dialog and the slot loader return early unless host reports a running game,
 * and both key their files by host.LoadedRomName. Both report their results through NotifyStage,
 * which reuses one timer to hide its toast. The metadata scraper runs on a thread-pool thread over
 * a copy of allGames, and metadataScrapeRunning keeps two runs from overlapping. The three button
 * builders each create a ControlTemplate in code around a Border named bd, which their mouse-over
 * triggers restyle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace LorvaRen
{
    public partial class NexusWindow : System.Windows.Window
    {
        #region Cheats Dialog
        /// <summary>
        /// Opens a modal editor for the running game's cheat list, loaded from LibraryHelper by ROM
        /// name. Additions, toggles and deletions change only the in-memory list. Apply &amp; Save
        /// writes that list, applies it to the host and closes the dialog; closing the window any
        /// other way saves and applies nothing here.
        /// </summary>
        private void OpenCheatsDialog()
        {
            // With no host or no running game there is no ROM name to key the cheat file by, so
            // the dialog does not open.
            if (host == null || !host.IsGameRunning) return;
            string romName = host.LoadedRomName;
            List<CheatItem> cheats = LibraryHelper.LoadCheats(baseDir, romName);

            // The title uses the library title when runningGame is set and falls back to the raw
            // ROM name otherwise. Owner together with CenterOwner keeps the dialog centred over
            // this window.
            System.Windows.Window dlg = new System.Windows.Window
            {
                Title = Loc.T("Dlg_CheatsTitle") + " — " + (runningGame != null ? runningGame.Title : romName),
                Width = 480, Height = 460,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = this, ResizeMode = System.Windows.ResizeMode.NoResize,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 22, 24, 30)),
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = FontBody
            };

            System.Windows.Controls.StackPanel outer = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };
            outer.Children.Add(new System.Windows.Controls.TextBlock
            {
                FontFamily = FontDisplay,
                Text = Loc.T("Dlg_CheatsTitle"), FontSize = 16.5,
                FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });

            System.Windows.Controls.StackPanel listPanel = new System.Windows.Controls.StackPanel();
            // The list has a fixed height of 220 and scrolls inside it, so the dialog's fixed 460
            // height holds however many cheats there are.
            System.Windows.Controls.ScrollViewer scroll = new System.Windows.Controls.ScrollViewer
            {
                Height = 220, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 16, 18, 23)),
                Content = listPanel, Padding = new System.Windows.Thickness(8), Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };

            // Set to null first so the delegate body below can refer to rebuildList itself; each
            // delete button calls it to redraw after removing its entry.
            System.Action rebuildList = null;
            rebuildList = delegate
            {
                // Every row is cleared and recreated, one per cheat, so the panel mirrors the
                // list's current contents and order after any add or delete.
                listPanel.Children.Clear();
                foreach (CheatItem c in cheats)
                {
                    // Each row's handlers close over cap, the item that row was built for, so
                    // toggling or deleting affects only that entry.
                    CheatItem cap = c;
                    System.Windows.Controls.DockPanel dp = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
                    System.Windows.Controls.CheckBox cb = new System.Windows.Controls.CheckBox
                    {
                        IsChecked = cap.Enabled, Content = cap.Name + "  [" + cap.Code + "]",
                        Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    // The checkbox writes straight into the item's Enabled flag; nothing reaches
                    // disk or the core until Apply & Save.
                    cb.Checked += delegate { cap.Enabled = true; };
                    cb.Unchecked += delegate { cap.Enabled = false; };
                    System.Windows.Controls.DockPanel.SetDock(cb, System.Windows.Controls.Dock.Left);
                    System.Windows.Controls.Button del = new System.Windows.Controls.Button
                    {
                        Content = "✕", Width = 24, Height = 24, Background = System.Windows.Media.Brushes.Transparent,
                        Foreground = new System.Windows.Media.SolidColorBrush(NintendoRed),
                        BorderThickness = new System.Windows.Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    // Removing and then rebuilding drops the row at once; Remove takes out the
                    // first list entry equal to cap.
                    del.Click += delegate { cheats.Remove(cap); rebuildList(); };
                    System.Windows.Controls.DockPanel.SetDock(del, System.Windows.Controls.Dock.Right);
                    // The delete button is added before the checkbox so it claims the right edge;
                    // the checkbox, as the DockPanel's last child, fills the remaining width.
                    dp.Children.Add(del);
                    dp.Children.Add(cb);
                    listPanel.Children.Add(dp);
                }
            };
            rebuildList();
            outer.Children.Add(scroll);

            // Five columns: the name box at 1.2 star, an 8-unit gap, the code box at 1.5 star,
            // another gap, then the auto-sized Add button. After the button and the 16 units of
            // gaps, the rest splits 1.2 to 1.5, so 270 units left over gives the name box 120 and
            // the code box 150.
            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.2, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(8) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.5, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(8) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // The prefilled hint is ordinary Text, not a watermark, so it stays in the box until
            // the user replaces it and the Add handler reads it as typed.
            System.Windows.Controls.TextBox tbName = new System.Windows.Controls.TextBox
            {
                Height = 28, Text = "Cheat Name", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255,34,38,48)),
                Foreground = System.Windows.Media.Brushes.White, Padding = new System.Windows.Thickness(6, 3, 6, 3)
            };
            System.Windows.Controls.TextBox tbCode = new System.Windows.Controls.TextBox
            {
                Height = 28, Text = "XXXXXXXX YYYY", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255,34,38,48)),
                Foreground = System.Windows.Media.Brushes.White, Padding = new System.Windows.Thickness(6, 3, 6, 3)
            };
            System.Windows.Controls.Button btnAdd = new System.Windows.Controls.Button
            {
                Content = "+ Add", Padding = new System.Windows.Thickness(12, 4, 12, 4),
                Background = new System.Windows.Media.SolidColorBrush(SwitchFocus),
                Foreground = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnAdd.Click += delegate
            {
                // Only the code is required; a name that is blank or only spaces is accepted and
                // stored as an empty string after Trim.
                if (!string.IsNullOrWhiteSpace(tbCode.Text))
                {
                    // New cheats start enabled and are stored trimmed, so a code typed as "  ABCD
                    // 1234 " is saved as "ABCD 1234".
                    cheats.Add(new CheatItem { Enabled = true, Name = tbName.Text.Trim(), Code = tbCode.Text.Trim() });
                    rebuildList();
                }
            };
            System.Windows.Controls.Grid.SetColumn(tbName, 0); System.Windows.Controls.Grid.SetColumn(tbCode, 2); System.Windows.Controls.Grid.SetColumn(btnAdd, 4);
            grid.Children.Add(tbName); grid.Children.Add(tbCode); grid.Children.Add(btnAdd);
            outer.Children.Add(grid);

            System.Windows.Controls.Button btnSave = new System.Windows.Controls.Button
            {
                Content = "Apply & Save", HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Padding = new System.Windows.Thickness(20, 8, 20, 8), Background = new System.Windows.Media.SolidColorBrush(SonyCobalt),
                Foreground = System.Windows.Media.Brushes.White, FontWeight = System.Windows.FontWeights.Bold,
                BorderThickness = new System.Windows.Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
            };
            btnSave.Click += delegate
            {
                // The file is written before the core is touched, so the saved list matches the
                // one applied next.
                LibraryHelper.SaveCheats(baseDir, romName, cheats);
                // Only checked entries are counted for the toast; three cheats with two checked
                // report 2.
                int activeCount = cheats.Count(ci => ci.Enabled);
                // The core's cheats are reset by ApplyCheats, so the game's database cheats go
                // along as at launch.
                host.ApplyCheats(MergeCheats(cheats, runningGame));
                NotifyStage(Loc.F("Msg_CheatsApplied", activeCount));
                dlg.Close();
            };
            outer.Children.Add(btnSave);
            dlg.Content = outer;
            // ShowDialog blocks until the dialog closes, so this method returns only after the
            // user saves or dismisses it.
            dlg.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Loads the current slot's state from the saves folder under baseDir. The file name joins
        /// the ROM name, ".slot", the slot number and ".state", so ROM "Game" in slot 2 reads
        /// saves\Game.slot2.state.
        /// </summary>
        private void LoadStateSlot()
        {
            if (host == null || !host.IsGameRunning) return;
            string path = System.IO.Path.Combine(baseDir, "saves", host.LoadedRomName + ".slot" + activeSlot + ".state");
            // Any false return from LoadStateFromFile is reported with the slot-empty message.
            if (host.LoadStateFromFile(path)) NotifyStage(Loc.F("Msg_Loaded", activeSlot));
            else NotifyStage(Loc.F("Msg_SlotEmpty", activeSlot));
        }

        private void ToggleMaximizeWindow()
        {
            // Only Maximized maps to Normal, so a Normal or Minimized window both become
            // Maximized.
            WindowState = WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
        }

        /// <summary>
        /// Switches the gameplay view between an edge-to-edge layout and the framed one;
        /// isBorderlessFullscreen records which mode is active.
        /// </summary>
        private void ToggleBorderlessFullscreen()
        {
            isBorderlessFullscreen = !isBorderlessFullscreen;
            if (isBorderlessFullscreen)
            {
                // Entering from outside the gameplay view first launches or resumes the selected
                // game, so the full-screen layout has a game to show.
                if (!inGameplayView) LaunchOrResumeSelectedGame();
                WindowState = System.Windows.WindowState.Maximized;
                // Setting row 0 to zero height hides that row, and removing the host padding lets
                // the viewport reach the window edges.
                gameplayView.RowDefinitions[0].Height = new System.Windows.GridLength(0);
                cinemaViewportHost.Padding = new System.Windows.Thickness(0);
            }
            else
            {
                // Leaving restores the 52-unit top row and 8-unit padding, and always sets the
                // window to Normal rather than to whatever state it had before entering.
                gameplayView.RowDefinitions[0].Height = new System.Windows.GridLength(52);
                cinemaViewportHost.Padding = new System.Windows.Thickness(8);
                WindowState = System.Windows.WindowState.Normal;
            }
            // The viewport resize is queued at Loaded priority, which runs after the pending
            // layout pass, so it measures the new row height and padding rather than the old ones.
            Dispatcher.BeginInvoke(new System.Action(ResizeDockedEngineViewport), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Fetches missing metadata for the library one game at a time on a thread-pool thread,
        /// storing each result in metadataCache and the game's Genre.
        /// </summary>
        private void StartBackgroundMetadataScraper()
        {
            // The running flag blocks a second scrape while one is in progress; a null or empty
            // library starts nothing.
            if (metadataScrapeRunning || allGames == null || allGames.Count == 0) return;
            metadataScrapeRunning = true;
            // The worker walks a copy, so changes made to allGames after this point neither reach
            // this run nor disturb its enumeration.
            List<GameEntry> snapshot = new List<GameEntry>(allGames);
            System.Threading.ThreadPool.QueueUserWorkItem((object _) =>
            {
                // Any exception ends the run silently, and the finally block clears
                // metadataScrapeRunning so a later call can start a new scrape.
                try
                {
                    int count = 0;
                    foreach (GameEntry go in snapshot)
                    {
                        if (go == null) continue;
                        string key = LibraryHelper.GetGameStatKey(go.FilePath);
                        // Keys already in the cache are skipped without the pause below, so a
                        // rerun over a mostly cached library goes quickly and fetches only new
                        // entries.
                        if (metadataCache.ContainsKey(key)) continue;
                        GameMetadataRecord m = MetadataScraper.FetchFromWikipedia(key, go.Title, go.ConsoleTag);
                        if (m != null)
                        {
                            metadataCache[key] = m;
                            go.Genre = m.Genre;
                            count++;
                            // The cache is saved after every fifth successful fetch so a long run
                            // keeps partial progress on disk; 12 successes save at 5 and 10, then
                            // once more after the loop.
                            if (count % 5 == 0) MetadataScraper.SaveCache(baseDir, metadataCache);
                        }
                        // The pause follows every fetch attempt, including those that return null.
                        System.Threading.Thread.Sleep(250);
                    }
                    if (count > 0) MetadataScraper.SaveCache(baseDir, metadataCache);
                }
                catch { }
                finally { metadataScrapeRunning = false; }
            });
        }

        /// <summary>
        /// Draws CRT scanlines as a tiled brush on sharedCrtCanvas's background instead of as child
        /// shapes.
        /// </summary>
        private void DrawScanlines()
        {
            // The old children are cleared so only the brush remains on the canvas.
            sharedCrtCanvas.Children.Clear();
            // The step is clamped to 2..5 and the alpha to 20..180, so out-of-range settings still
            // draw a pattern. A step of 8 becomes 5, an alpha of 10 becomes 20, and the clamp
            // keeps the byte cast in range.
            double pitch = Math.Max(2, Math.Min(5, crtScanlineStep));
            byte alpha = (byte)Math.Max(20, Math.Min(180, crtScanlineAlpha));

            // The tile is one dark row, 4 wide and 1 tall, at the top of a 4-by-pitch cell. With a
            // pitch of 3, each cell is one dark row over two transparent ones, repeating down the
            // canvas.
            System.Windows.Media.DrawingGroup tileGroup = new System.Windows.Media.DrawingGroup();
            using (System.Windows.Media.DrawingContext dc = tileGroup.Open())
            {
                System.Windows.Media.Brush scanBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 0, 0, 0));
                scanBrush.Freeze();
                dc.DrawRectangle(scanBrush, null, new System.Windows.Rect(0, 0, 4, 1));
            }
            tileGroup.Freeze();
            // Viewbox and Viewport match in absolute units, so each cell is tiled at 1:1 without
            // stretching and the dark row stays one unit high.
            System.Windows.Media.DrawingBrush tileBrush = new System.Windows.Media.DrawingBrush(tileGroup)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 4, pitch),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewbox = new System.Windows.Rect(0, 0, 4, pitch),
                ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute
            };
            // Freezing makes the brush and its drawing read-only before the brush is assigned to
            // the canvas.
            tileBrush.Freeze();
            sharedCrtCanvas.Background = tileBrush;
        }

        /// <summary>
        /// Shows msg in the stage toast and hides it 2.8 seconds after the latest call; a null or
        /// empty msg hides the toast at once.
        /// </summary>
        private void NotifyStage(string msg)
        {
            // Calls made before the toast controls exist are ignored.
            if (txtStageNotice == null || stageToastBorder == null) return;
            if (string.IsNullOrEmpty(msg)) { stageToastBorder.Visibility = System.Windows.Visibility.Collapsed; return; }
            txtStageNotice.Text = msg;
            stageToastBorder.Visibility = System.Windows.Visibility.Visible;
            // The timer is created once and then reused; its Tick handler stops the timer, so each
            // countdown hides the toast only once.
            if (stageToastTimer == null)
            {
                stageToastTimer = new System.Windows.Threading.DispatcherTimer();
                stageToastTimer.Interval = TimeSpan.FromSeconds(2.8);
                stageToastTimer.Tick += delegate { stageToastTimer.Stop(); if (stageToastBorder != null) stageToastBorder.Visibility = System.Windows.Visibility.Collapsed; };
            }
            // Stop followed by Start restarts the countdown, so a second message shown 2 seconds
            // after the first still stays up the full 2.8 seconds.
            stageToastTimer.Stop();
            stageToastTimer.Start();
        }

        /// <summary>
        /// Wraps a control in the rounded pod border; the 7-unit right margin spaces pods placed
        /// side by side.
        /// </summary>
        private System.Windows.Controls.Border WrapStagePod(System.Windows.UIElement inner)
        {
            return new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 28, 31, 38)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 46, 51, 62)),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(15),
                Padding = new System.Windows.Thickness(3, 2, 3, 2),
                Margin = new System.Windows.Thickness(0, 0, 7, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = inner
            };
        }

        /// <summary>
        /// Builds a borderless stage button whose template draws a rounded Border named bd. An
        /// accentBg with zero alpha gives a transparent resting fill; any other alpha gives a
        /// filled one.
        /// </summary>
        private System.Windows.Controls.Button CreateStagePodBtn(string fluentGlyph, string label, System.Windows.Media.Color fg, System.Windows.Media.Color accentBg, string tooltip)
        {
            System.Windows.Controls.Button btn = new System.Windows.Controls.Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = tooltip,
                Tag = "StagePod"
            };

            // Only alpha decides accent mode, so any color with A = 0 gives the plain style
            // whatever its RGB values.
            bool isAccent = accentBg.A > 0;
            // True when label is empty; in that case the side padding is 8 units instead of 10.
            bool isTextOnly = string.IsNullOrEmpty(label);

            System.Windows.Controls.ControlTemplate template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // The name bd lets the trigger setters below target this Border inside the template.
            border.Name = "bd";
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, isAccent ? (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(accentBg) : (System.Windows.Media.Brush)System.Windows.Media.Brushes.Transparent);
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            // The transparent 1-unit border reserves space for the hover outline, so the content
            // does not shift when the outline appears.
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, (System.Windows.Media.Brush)System.Windows.Media.Brushes.Transparent);
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, isTextOnly ? new System.Windows.Thickness(8, 5, 8, 5) : new System.Windows.Thickness(10, 5, 10, 5));
            System.Windows.FrameworkElementFactory cp = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;

            System.Windows.Trigger tr = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            // Accent hover adds 18 to each channel, capped at 255, so (0, 71, 171) becomes (18,
            // 89, 189) and a channel at 250 becomes 255. The hover color is always fully opaque.
            System.Windows.Media.Color hoverBg = isAccent ? System.Windows.Media.Color.FromArgb(255, (byte)Math.Min(255, accentBg.R + 18), (byte)Math.Min(255, accentBg.G + 18), (byte)Math.Min(255, accentBg.B + 18)) : System.Windows.Media.Color.FromArgb(255, 36, 42, 54);
            tr.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(hoverBg), "bd"));
            // Hover also shows the outline: translucent white on accent buttons and a fixed opaque
            // color otherwise.
            tr.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(isAccent ? System.Windows.Media.Color.FromArgb(64, 255, 255, 255) : System.Windows.Media.Color.FromArgb(255, 64, 74, 92)), "bd"));
            template.Triggers.Add(tr);
            // The pressed trigger only dims bd to 84 percent opacity, so the hover fill stays
            // visible underneath while the button is pressed.
            System.Windows.Trigger pr = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pr.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.84, "bd"));
            template.Triggers.Add(pr);
            btn.Template = template;

            System.Windows.Controls.StackPanel sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The glyph and the label each collapse when empty, and the 6-unit gap after the glyph
            // appears only when both are shown. With neither, the button shows only its padding.
            System.Windows.Controls.TextBlock glyph = new System.Windows.Controls.TextBlock
            {
                FontFamily = FontFluent,
                Text = fluentGlyph ?? "",
                Foreground = new System.Windows.Media.SolidColorBrush(fg),
                FontSize = 12.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = string.IsNullOrEmpty(fluentGlyph) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible,
                Margin = !string.IsNullOrEmpty(fluentGlyph) && !string.IsNullOrEmpty(label) ? new System.Windows.Thickness(0, 0, 6, 0) : new System.Windows.Thickness(0)
            };
            System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock
            {
                FontFamily = FontDisplay,
                Text = label ?? "",
                Foreground = new System.Windows.Media.SolidColorBrush(fg),
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 12.0,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = string.IsNullOrEmpty(label) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible
            };
            sp.Children.Add(glyph);
            sp.Children.Add(text);
            btn.Content = sp;
            return btn;
        }

        /// <summary>
        /// Builds a title-bar button 42 units wide with a transparent fill that turns NintendoRed
        /// on hover when isClose is true and a fixed color otherwise. Its template has no pressed
        /// trigger.
        /// </summary>
        private System.Windows.Controls.Button CreateDarkCaptionBtn(string fluentGlyph, bool isClose)
        {
            System.Windows.Controls.Button btn = new System.Windows.Controls.Button
            {
                Width = 42,
                Focusable = false,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0)
            };
            System.Windows.Controls.ControlTemplate template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.Name = "bd";
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, (System.Windows.Media.Brush)System.Windows.Media.Brushes.Transparent);
            System.Windows.FrameworkElementFactory cp = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;
            System.Windows.Trigger tr = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            tr.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(isClose ? NintendoRed : System.Windows.Media.Color.FromArgb(255, 42, 46, 56)), "bd"));
            template.Triggers.Add(tr);
            btn.Template = template;
            btn.Content = new System.Windows.Controls.TextBlock
            {
                FontFamily = FontFluent,
                Text = fluentGlyph,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 10.5
            };
            return btn;
        }

        /// <summary>
        /// Builds a toolbar button 32 units high whose chip, hover and pressed fills come from
        /// theme resources, so they follow those resources when they change.
        /// </summary>
        private System.Windows.Controls.Button CreateToolbarBtn(string fluentGlyph, string text, System.Windows.Media.Color fg, bool recessedChip)
        {
            bool isTextOnly = string.IsNullOrEmpty(text);
            System.Windows.Controls.Button btn = new System.Windows.Controls.Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Height = 32
            };
            // With empty text only the glyph remains, and the minimum width of 32 keeps such a
            // button at least square.
            if (isTextOnly) btn.MinWidth = 32;

            // A color equal to InkPrimary or SonyCobalt reuses the window's shared BrushInkPrimary
            // or BrushAccent, so those buttons draw with whatever those brushes hold; any other
            // color gets its own brush. Colors compare by ARGB value, so an equal color built
            // elsewhere also picks the shared brush.
            System.Windows.Media.Brush bindFg = fg == InkPrimary ? (System.Windows.Media.Brush)this.BrushInkPrimary : (fg == SonyCobalt ? (System.Windows.Media.Brush)this.BrushAccent : new System.Windows.Media.SolidColorBrush(fg));

            System.Windows.Controls.ControlTemplate tpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.Name = "bd";
            // A recessed chip links its resting fill and outline to the ThemeTrack and ThemeLine
            // resources; otherwise both are transparent.
            if (recessedChip)
            {
                border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "ThemeTrack");
                border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "ThemeLine");
            }
            else
            {
                border.SetValue(System.Windows.Controls.Border.BackgroundProperty, (System.Windows.Media.Brush)System.Windows.Media.Brushes.Transparent);
                border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, (System.Windows.Media.Brush)System.Windows.Media.Brushes.Transparent);
            }
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(6));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, isTextOnly ? new System.Windows.Thickness(7, 0, 7, 0) : new System.Windows.Thickness(9, 0, 9, 0));
            System.Windows.FrameworkElementFactory cp = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(cp);
            tpl.VisualTree = border;

            System.Windows.Trigger tr = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            // The setters hold DynamicResourceExtension values, so the hover fill and outline
            // follow ThemeSurfaceAlt and ThemeHoverBorder.
            tr.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("ThemeSurfaceAlt"), "bd"));
            tr.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("ThemeHoverBorder"), "bd"));
            tpl.Triggers.Add(tr);
            // The pressed trigger is added after the hover trigger, and a later trigger wins when
            // both set Background, so a pressed button shows ThemeTrack. A recessed chip therefore
            // keeps its resting fill when pressed and only dims to 85 percent.
            System.Windows.Trigger pr = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pr.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("ThemeTrack"), "bd"));
            pr.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.85, "bd"));
            tpl.Triggers.Add(pr);
            btn.Template = tpl;

            System.Windows.Controls.StackPanel sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.TextBlock glyph = new System.Windows.Controls.TextBlock
            {
                FontFamily = FontFluent,
                Text = fluentGlyph ?? "",
                Foreground = bindFg,
                FontSize = 13.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = string.IsNullOrEmpty(fluentGlyph) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible,
                Margin = !string.IsNullOrEmpty(fluentGlyph) && !isTextOnly ? new System.Windows.Thickness(0, 0, 6, 0) : new System.Windows.Thickness(0)
            };
            System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock
            {
                FontFamily = FontDisplay,
                Text = text ?? "",
                Foreground = bindFg,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 12.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = isTextOnly ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible
            };
            sp.Children.Add(glyph);
            sp.Children.Add(textBlock);
            btn.Content = sp;
            return btn;
        }
    }
}
