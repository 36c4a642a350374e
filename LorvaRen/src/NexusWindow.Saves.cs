/*
 * Builds a borderless modal dialog that shows six save-state slots for the running game, each as a
 * card with a screenshot or placeholder, the state file's last-write time, and Save/Load buttons.
 * Slot files are found under baseDir/saves by ROM name and slot number, and the cards are rebuilt
 * from disk after each save so the thumbnail and time refresh. Mouse buttons, keyboard keys and
 * the shared activeModalPadHandler all end in SaveStateSlot or LoadStateSlot, which take no slot
 * argument, so activeSlot is always set first. The pad handler is cleared on close only if this
 * dialog's handler is still the registered one.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Opens the slot gallery and blocks until it closes; a load closes it, while a save keeps
        /// it open and redraws the cards.
        /// </summary>
        private void OpenSaveSlotsGallery()
        {
            // Slot file names are built from host.LoadedRomName, so without a running game there
            // is nothing to list and the method only shows a notice.
            if (host == null || !host.IsGameRunning)
            {
                MessageBox.Show(
                    StoreL("Əvvəlcə retro oyun başladın.", "Launch a retro game first.", "Önce bir retro oyun başlatın.", "Сначала запустите ретро-игру.", "Inicia primero un juego retro."),
                    StoreL("Save Slotlar", "Save Slots", "Kayıt Yuvaları", "Слоты сохранений", "Ranuras de Guardado"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            Window dlg = new Window
            {
                Title = StoreL("Şəkilli Save Slotlar (1-6)", "Visual Save Slots (1-6)", "Görsel Kayıt Yuvaları (1-6)", "Слоты сохранений (1-6)", "Ranuras Visuales (1-6)"),
                Width = 820, Height = 560,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromArgb(255, 9, 12, 20)),
                Foreground = Brushes.White,
                FontFamily = FontBody
            };

            Border outer = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 46, 60, 86)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22)
            };

            Grid layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            DockPanel topBar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Dragging the top bar moves the window, which has no title bar; any exception from
            // DragMove is swallowed.
            topBar.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };

            TextBlock dialogTitle = new TextBlock
            {
                FontFamily = FontDisplay,
                Text = StoreL("Şəkilli Save Slotlar — ", "Visual Save Slots — ", "Görsel Kayıt Yuvaları — ", "Слоты сохранений — ", "Ranuras Visuales — ") + (runningGame != null ? runningGame.Title : host.LoadedRomName),
                FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };

            Border closeBtn = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB",
                    FontSize = 11, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Marking the event handled stops it from bubbling to the top bar, so DragMove is not
            // attempted on a window that is closing.
            closeBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            // The close button is docked right and added before the title, so the title, as the
            // last child, fills the remaining width.
            DockPanel.SetDock(closeBtn, Dock.Right);
            topBar.Children.Add(closeBtn);
            topBar.Children.Add(dialogTitle);
            Grid.SetRow(topBar, 0);
            layout.Children.Add(topBar);

            WrapPanel grid = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // Declared as null first so the lambda can refer to itself; the save handlers below
            // call rebuildSlots to redraw every card.
            Action rebuildSlots = null;
            rebuildSlots = () =>
            {
                grid.Children.Clear();
                for (int i = 1; i <= 6; i++)
                {
                    // A per-iteration copy, because the for variable is shared across iterations
                    // and every handler would otherwise see 7 after the loop.
                    int capSlot = i;
                    // For ROM name "mario" and slot 3 this gives saves/mario.slot3.state, with the
                    // thumbnail at saves/mario.slot3.png.
                    string statePath = Path.Combine(baseDir, "saves", host.LoadedRomName + ".slot" + capSlot + ".state");
                    string pngPath = Path.Combine(baseDir, "saves", host.LoadedRomName + ".slot" + capSlot + ".png");
                    bool hasData = File.Exists(statePath);
                    // The time shows day, month and time without a year, e.g. "14.03 09:05"; an
                    // empty slot gets the localized "Empty Slot" text instead.
                    string savedTime = hasData ? File.GetLastWriteTime(statePath).ToString("dd.MM HH:mm") : StoreL("Boş Slot", "Empty Slot", "Boş Yuva", "Пустой слот", "Ranura vacía");

                    Border card = new Border
                    {
                        Width = 240, Height = 216,
                        CornerRadius = new CornerRadius(14),
                        Margin = new Thickness(0, 0, 12, 12),
                        Background = new SolidColorBrush(Color.FromArgb(255, 18, 24, 36)),
                        BorderBrush = new SolidColorBrush(capSlot == activeSlot ? SwitchFocus : Color.FromArgb(60, 255, 255, 255)),
                        BorderThickness = new Thickness(capSlot == activeSlot ? 2 : 1),
                        Padding = new Thickness(10)
                    };

                    Grid z = new Grid();
                    z.RowDefinitions.Add(new RowDefinition { Height = new GridLength(122) });
                    z.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    z.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    Border imgBorder = new Border
                    {
                        CornerRadius = new CornerRadius(9),
                        Background = new SolidColorBrush(Color.FromArgb(255, 10, 14, 22)),
                        ClipToBounds = true
                    };

                    // A thumbnail is shown only when the state file also exists; a PNG alone still
                    // gets the "SLOT n" placeholder. If decoding fails, the dark box stays empty.
                    if (hasData && File.Exists(pngPath))
                    {
                        try
                        {
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            // OnLoad reads the whole file during EndInit and releases it, and
                            // IgnoreImageCache forces a fresh read, so after a save to the same
                            // path the rebuild shows the new screenshot.
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                            bi.UriSource = new Uri(pngPath, UriKind.Absolute);
                            bi.EndInit();
                            imgBorder.Child = new System.Windows.Controls.Image { Source = bi, Stretch = Stretch.UniformToFill };
                        }
                        catch { }
                    }
                    else
                    {
                        imgBorder.Child = new TextBlock
                        {
                            Text = "SLOT " + capSlot,
                            FontFamily = FontDisplay, FontSize = 20, FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                    }
                    Grid.SetRow(imgBorder, 0);
                    z.Children.Add(imgBorder);

                    DockPanel infoRow = new DockPanel { Margin = new Thickness(2, 7, 2, 7) };
                    infoRow.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "Slot " + capSlot, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = Brushes.White });
                    TextBlock timeTxt = new TextBlock { Text = savedTime, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 146, 164, 192)), HorizontalAlignment = HorizontalAlignment.Right };
                    DockPanel.SetDock(timeTxt, Dock.Right);
                    // Inserted at index 0 so the right-docked time comes before the "Slot n"
                    // label, letting the label fill the rest of the row.
                    infoRow.Children.Insert(0, timeTxt);
                    Grid.SetRow(infoRow, 1);
                    z.Children.Add(infoRow);

                    Grid btns = new Grid();
                    btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                    btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    Border saveBtn = new Border
                    {
                        Height = 30, CornerRadius = new CornerRadius(15),
                        Background = new SolidColorBrush(SonyCobalt), Cursor = System.Windows.Input.Cursors.Hand,
                        Child = new TextBlock { Text = Loc.T("Btn_Save"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    };
                    // activeSlot is set and the toolbar label updated before SaveStateSlot, then
                    // the cards are rebuilt so this card shows its new image and time.
                    saveBtn.MouseLeftButtonUp += (s, e) =>
                    {
                        activeSlot = capSlot;
                        UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
                        SaveStateSlot();
                        rebuildSlots();
                    };
                    Grid.SetColumn(saveBtn, 0);
                    btns.Children.Add(saveBtn);

                    Border loadBtn = new Border
                    {
                        Height = 30, CornerRadius = new CornerRadius(15),
                        Background = new SolidColorBrush(hasData ? Color.FromArgb(255, 0, 154, 102) : Color.FromArgb(255, 36, 44, 60)),
                        Opacity = hasData ? 1.0 : 0.45,
                        Cursor = hasData ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                        Child = new TextBlock { Text = Loc.T("Btn_Load"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    };
                    // hasData is the value captured when this card was built; an empty slot's
                    // dimmed button does nothing.
                    loadBtn.MouseLeftButtonUp += (s, e) =>
                    {
                        if (!hasData) return;
                        activeSlot = capSlot;
                        UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
                        LoadStateSlot();
                        // Loading ends the dialog, unlike saving, which leaves it open.
                        dlg.Close();
                    };
                    Grid.SetColumn(loadBtn, 2);
                    btns.Children.Add(loadBtn);

                    Grid.SetRow(btns, 2);
                    z.Children.Add(btns);

                    card.Child = z;
                    grid.Children.Add(card);
                }
            };

            // The first build happens before the WrapPanel is placed in the layout row.
            rebuildSlots();
            Grid.SetRow(grid, 1);
            layout.Children.Add(grid);

            // Shared navigation for keyboard and gamepad: BACK, LEFT, RIGHT, UP, DOWN, X (save)
            // and OK (load or save).
            Action<string> handleSlotNav = (cmd) =>
            {
                if (cmd == "BACK") { dlg.Close(); return; }
                // Slots 1 to 6 sit three to a row (240-wide cards with a 12-pixel margin fit three
                // in the 820-wide dialog). LEFT and RIGHT step by one with wrap (1 LEFT gives 6, 6
                // RIGHT gives 1); UP and DOWN step by three with wrap (1 UP: (1-4+6)%6+1 = 4; 6
                // DOWN: (6+2)%6+1 = 3).
                if (cmd == "LEFT") { activeSlot = (activeSlot - 2 + 6) % 6 + 1; }
                else if (cmd == "RIGHT") { activeSlot = (activeSlot % 6) + 1; }
                else if (cmd == "UP") { activeSlot = (activeSlot - 4 + 6) % 6 + 1; }
                else if (cmd == "DOWN") { activeSlot = (activeSlot + 2) % 6 + 1; }
                else if (cmd == "X")
                {
                    // X saves into the selected slot and keeps the dialog open, redrawing so the
                    // new thumbnail appears.
                    UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
                    SaveStateSlot();
                    rebuildSlots();
                    return;
                }
                else if (cmd == "OK")
                {
                    UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
                    // Existence is checked on disk at the moment of the command rather than taken
                    // from the last rebuild, so a filled slot loads and closes while an empty one
                    // is saved into.
                    string activeStatePath = Path.Combine(baseDir, "saves", host.LoadedRomName + ".slot" + activeSlot + ".state");
                    if (File.Exists(activeStatePath))
                    {
                        LoadStateSlot();
                        dlg.Close();
                    }
                    else
                    {
                        SaveStateSlot();
                        rebuildSlots();
                    }
                    return;
                }
                // After a move, the toolbar label and the card highlight both follow the new
                // activeSlot.
                UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾");
                rebuildSlots();
            };

            // Arrow keys navigate, Escape closes, Enter or Z confirms, and S saves, mirroring the
            // pad commands.
            dlg.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { handleSlotNav("BACK"); e.Handled = true; }
                else if (e.Key == Key.Left) { handleSlotNav("LEFT"); e.Handled = true; }
                else if (e.Key == Key.Right) { handleSlotNav("RIGHT"); e.Handled = true; }
                else if (e.Key == Key.Up) { handleSlotNav("UP"); e.Handled = true; }
                else if (e.Key == Key.Down) { handleSlotNav("DOWN"); e.Handled = true; }
                else if (e.Key == Key.Return || e.Key == Key.Z) { handleSlotNav("OK"); e.Handled = true; }
                else if (e.Key == Key.S) { handleSlotNav("X"); e.Handled = true; }
            };
            // Gamepad input elsewhere in the window reaches this dialog through
            // activeModalPadHandler while it is open.
            this.activeModalPadHandler = handleSlotNav;
            // Clearing only on a match leaves alone any handler that replaced this one while the
            // dialog was open.
            dlg.Closed += (s, e) => { if (this.activeModalPadHandler == handleSlotNav) this.activeModalPadHandler = null; };

            outer.Child = layout;
            dlg.Content = outer;
            // ShowDialog blocks here, so activeSlot and the toolbar label hold the last selection
            // once it returns.
            dlg.ShowDialog();
        }
    }
}
