/*
 * Builds the window's whole visual tree in code: a root grid holds a launcher view and a gameplay
 * view in the same cell, and the gameplay view starts collapsed. The launcher has four rows: a top
 * bar, a showcase card for the selected game, the game shelf and a footer. The gameplay view has a
 * header toolbar above a border that hosts the shared viewport grid. Most controls are kept in
 * fields so other methods of the class can later change their text, visibility and layout, and the
 * handlers wired here forward to those methods. The overlay layer is built once both views exist,
 * and the root is assigned as the window content last.
 */
using System;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Creates every launcher and gameplay control and wires its events. Fields such as
        /// shelfScroller, shelfRowPanel, navTabsPanel and the scrubber parts are first assigned
        /// here. The method dereferences superScaler, passes baseDir to Path.Combine and places
        /// sharedViewportGrid, so those must be set before it runs.
        /// </summary>
        private void BuildEditorialConsoleUI()
        {
            // Both views are added to this grid without a row or column, so they share one cell.
            // Which one the user sees depends only on their Visibility.
            this.rootContainer = new Grid();
            this.rootContainer.Background = BrushShell;

            this.launcherView = new Grid();
            // In carousel mode, the vertical wheel scrolls the shelf sideways from anywhere in the
            // launcher. Delta is negated so wheel-down, which gives a negative Delta, moves the
            // shelf right. One notch of -120 asks for +162 pixels. As a Preview handler on the
            // whole launcher, this runs before child controls, and marking the event handled stops
            // them from scrolling too. Grid modes and gameplay fall through so the wheel keeps its
            // normal behavior. The null test covers the time before shelfScroller is assigned
            // further down in this method.
            this.launcherView.PreviewMouseWheel += delegate (object s, MouseWheelEventArgs e)
            {
                if (!this.inGameplayView && !this.IsEffectiveGridMode && this.shelfScroller != null)
                {
                    this.SmoothScrollShelfBy((double)-e.Delta * 1.35);
                    e.Handled = true;
                }
            };
            // The showcase and shelf rows are kept in fields so their heights can be changed after
            // the build. The showcase row takes all leftover height, and the shelf row starts at a
            // fixed 252.
            this.launcherShowcaseRow = new RowDefinition();
            this.launcherShowcaseRow.Height = new GridLength(1.0, GridUnitType.Star);

            this.launcherShelfRow = new RowDefinition();
            this.launcherShelfRow.Height = new GridLength(252.0);

            // Row indexes used by the children below: 0 is the 64-pixel top bar, 1 is the
            // showcase, 2 is the shelf and 3 is the 48-pixel footer.
            this.launcherView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64.0) });
            this.launcherView.RowDefinitions.Add(this.launcherShowcaseRow);
            this.launcherView.RowDefinitions.Add(this.launcherShelfRow);
            this.launcherView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48.0) });

            // The wallpaper spans all four rows. It is added before any other launcher child, so
            // everything else draws over it. It starts collapsed and never takes clicks. Uniform
            // stretch keeps its aspect ratio and leaves empty bands rather than cropping the
            // image.
            this.homeWallpaperImage = new Image
            {
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Opacity = 0.36,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            RenderOptions.SetBitmapScalingMode(this.homeWallpaperImage, BitmapScalingMode.HighQuality);
            Grid.SetRow(this.homeWallpaperImage, 0);
            Grid.SetRowSpan(this.homeWallpaperImage, 4);
            this.launcherView.Children.Add(this.homeWallpaperImage);

            // The top bar sits in row 0 and doubles as the window's drag handle, because the
            // window draws its own caption buttons.
            Border topBar = new Border
            {
                Background = BrushSurface,
                BorderBrush = BrushLine,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // A double-click toggles maximize and returns before DragMove. DragMove is called only
            // while the left button is still pressed, because WPF throws InvalidOperationException
            // otherwise.
            topBar.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                if (e.ClickCount == 2) { this.ToggleMaximizeWindow(); return; }
                if (e.ButtonState == MouseButtonState.Pressed) { this.DragMove(); }
            };

            // Three columns: brand on the left, the category bar stretching in the middle with at
            // least 220 pixels, and the button cluster on the right. Both outer columns size to
            // their content.
            Grid topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star), MinWidth = 220 });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            this.brandBoxPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(20, 0, 16, 0) };
            // The first logo name in baseDir is tried, then the second. If neither file exists,
            // the else branch draws a rounded badge with a font glyph instead of an image.
            string logoPath = System.IO.Path.Combine(this.baseDir, "KairoBoxLogo.png");
            if (!System.IO.File.Exists(logoPath))
                logoPath = System.IO.Path.Combine(this.baseDir, "PlayBoxLogo.png");

            if (System.IO.File.Exists(logoPath))
            {
                // OnLoad caching reads the whole file during EndInit, so the file is not kept open
                // afterwards. Freeze makes the bitmap read-only, which also lets other threads use
                // it.
                var logoBmp = new System.Windows.Media.Imaging.BitmapImage();
                logoBmp.BeginInit();
                logoBmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                logoBmp.UriSource = new System.Uri(logoPath, System.UriKind.Absolute);
                logoBmp.EndInit();
                logoBmp.Freeze();
                Image brandLogoImg = new Image
                {
                    Source = logoBmp,
                    Width = 36,
                    Height = 36,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(brandLogoImg, System.Windows.Media.BitmapScalingMode.HighQuality);
                this.brandBoxPanel.Children.Add(brandLogoImg);
            }
            else
            {
                // The drawn badge is 34 pixels with a 10-pixel gap. The image is 36 pixels with a
                // 4-pixel gap. Either way, the wordmark added next follows it in the same
                // horizontal panel.
                Border dpd = new Border
                {
                    Width = 34,
                    Height = 34,
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(this.NintendoRed),
                    Margin = new Thickness(0, 0, 10, 0)
                };
                dpd.Child = new TextBlock
                {
                    FontFamily = this.FontFluent,
                    Text = "\uE7FC",
                    Foreground = Brushes.White,
                    FontSize = 17,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                this.brandBoxPanel.Children.Add(dpd);
            }
            // The wordmark is kept in a field so its brush or text can be updated after the build.
            this.txtBrandWordmark = new TextBlock
            {
                FontFamily = this.FontDisplay,
                Text = "KairoBox",
                Foreground = this.BrushInkPrimary,
                FontWeight = FontWeights.Bold,
                FontSize = 21,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            this.brandBoxPanel.Children.Add(this.txtBrandWordmark);
            Grid.SetColumn(this.brandBoxPanel, 0);
            topGrid.Children.Add(this.brandBoxPanel);

            // Three columns: the previous bumper, the tab strip filling the middle and the next
            // bumper. ClipToBounds keeps tabs that are scrolled part way from drawing outside the
            // bar.
            Grid consoleTopCategoryBar = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                ClipToBounds = true
            };
            consoleTopCategoryBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            consoleTopCategoryBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            consoleTopCategoryBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Button prevBtn = this.CreateBumperBadgeBtn("L1");
            prevBtn.Margin = new Thickness(0, 0, 6, 0);
            prevBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The L1 button steps the filter tab back by one. The R1 button below passes +1 to the
            // same CycleFilterTab.
            prevBtn.Click += delegate (object s, RoutedEventArgs e) { this.CycleFilterTab(-1); };
            Grid.SetColumn(prevBtn, 0);
            consoleTopCategoryBar.Children.Add(prevBtn);

            // A rounded track behind the tabs. It clips so the scrolled tab strip stays inside its
            // 18-pixel corners' box.
            Border topTabsContainer = new Border
            {
                Background = this.BrushTrack,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(4, 3, 4, 3),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ClipToBounds = true
            };

            // The tab strip hides its scroll bar and only moves horizontally. Scrolling comes from
            // the wheel and drag handlers below. The viewer is not focusable, so it does not take
            // keyboard focus from the tabs.
            this.navTabsScroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.HorizontalOnly,
                Focusable = false,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The wheel scrolls the tabs sideways. A notch of -120 (wheel down) adds 84 to the
            // offset. The event is marked handled so the launcher-wide wheel handler does not also
            // scroll the shelf.
            this.navTabsScroller.PreviewMouseWheel += delegate (object s, MouseWheelEventArgs e)
            {
                navTabsScroller.ScrollToHorizontalOffset(navTabsScroller.HorizontalOffset - (e.Delta * 0.7));
                e.Handled = true;
            };
            // Every press starts a possible drag, including presses on a tab button. It records
            // the point relative to the scroller, which does not move while its content scrolls,
            // and the offset at that moment.
            this.navTabsScroller.PreviewMouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                isDraggingNavTabs = true;
                navTabsDragStart = e.GetPosition(navTabsScroller);
                navTabsStartOffset = navTabsScroller.HorizontalOffset;
            };
            // The strip only moves after the pointer travels more than 5 pixels from the press
            // point, so a normal tab click does not nudge it. Past that, the offset follows the
            // pointer. Starting at offset 100 and moving 40 pixels right gives 60. Unlike the
            // shelf drag, the mouse is not captured here.
            this.navTabsScroller.PreviewMouseMove += delegate (object s, MouseEventArgs e)
            {
                if (isDraggingNavTabs && e.LeftButton == MouseButtonState.Pressed)
                {
                    double diffX = e.GetPosition(navTabsScroller).X - navTabsDragStart.X;
                    if (Math.Abs(diffX) > 5)
                    {
                        navTabsScroller.ScrollToHorizontalOffset(navTabsStartOffset - diffX);
                    }
                }
            };
            // Releasing the button ends the drag. The flag is also checked against the live button
            // state while moving, so a release the strip never sees cannot keep it dragging.
            this.navTabsScroller.PreviewMouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                isDraggingNavTabs = false;
            };

            this.navTabsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.navTabsScroller.Content = this.navTabsPanel;
            topTabsContainer.Child = this.navTabsScroller;
            Grid.SetColumn(topTabsContainer, 1);
            consoleTopCategoryBar.Children.Add(topTabsContainer);

            // The R1 bumper mirrors L1 in column 2 and cycles forward.
            Button nextBtn = this.CreateBumperBadgeBtn("R1");
            nextBtn.Margin = new Thickness(6, 0, 0, 0);
            nextBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            nextBtn.Click += delegate (object s, RoutedEventArgs e) { this.CycleFilterTab(1); };
            Grid.SetColumn(nextBtn, 2);
            consoleTopCategoryBar.Children.Add(nextBtn);

            Grid.SetColumn(consoleTopCategoryBar, 1);
            topGrid.Children.Add(consoleTopCategoryBar);

            // The right cluster stretches vertically so the caption buttons at its end can fill
            // the full height of the top bar.
            StackPanel topRight = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };

            // The label is formatted from the Btn_FsrOn resource with the upscaler's short name.
            // The tooltip joins the detected GPU name and the full upscaler title. A click here
            // calls ToggleFsrSuperRes directly, while the gameplay header's matching button opens
            // a menu instead.
            this.btnHomeFsr = this.CreateToolbarBtn("\uE790", Loc.F("Btn_FsrOn", new object[] { this.superScaler.UpscalerShortName }), SonyCobalt, true);
            this.btnHomeFsr.ToolTip = this.superScaler.DetectedGpuName + " — " + this.superScaler.UpscalerFullTitle;
            this.btnHomeFsr.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeFsr.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeFsr.Click += delegate (object s, RoutedEventArgs e) { this.ToggleFsrSuperRes(); };
            topRight.Children.Add(this.btnHomeFsr);

            // The label and color both come from the current emulatorPowerMode when the view is
            // built. A click goes to OnPowerModeMenuClick, the same handler the gameplay header's
            // power button uses.
            this.btnHomePowerMode = this.CreateToolbarBtn("\uE945", this.GetPowerModeLabel(this.emulatorPowerMode), this.GetPowerModeColor(this.emulatorPowerMode), false);
            // Each Loc.L call in this method passes five strings, in the same order of languages
            // every time.
            this.btnHomePowerMode.ToolTip = Loc.L("Emulator İş Rejimi (Səssiz / Standart / Performans / Turbo)", "Emulator Power Mode (Silent / Standard / Performance / Turbo)", "Emülatör Güç Modu (Sessiz / Standart / Performans / Turbo)", "Режим производительности (Тихий / Стандарт / Производительный / Turbo)", "Modo de Energía (Silencioso / Estándar / Rendimiento / Turbo)");
            this.btnHomePowerMode.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomePowerMode.Margin = new Thickness(2, 0, 2, 0);
            this.btnHomePowerMode.Click += new RoutedEventHandler(this.OnPowerModeMenuClick);
            topRight.Children.Add(this.btnHomePowerMode);

            // A thin 1-by-16 divider separates the mode buttons from the utility buttons. A
            // matching one closes the group further on.
            topRight.Children.Add(new Border { Width = 1, Height = 16, Background = BrushLine, Opacity = 0.65, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });

            // The theme button has an empty label, so only its glyph shows. Unlike most dialog
            // buttons here, its click plays no confirm sound before ToggleDarkTheme.
            this.btnHomeTheme = this.CreateToolbarBtn("\uE708", "", InkPrimary, false);
            this.btnHomeTheme.ToolTip = Loc.T("Btn_ThemeDark");
            this.btnHomeTheme.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeTheme.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeTheme.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ToggleDarkTheme(); });
            topRight.Children.Add(this.btnHomeTheme);

            this.btnHomeControls = this.CreateToolbarBtn("\uE7FC", "", InkPrimary, false);
            this.btnHomeControls.ToolTip = Loc.T("Btn_Controls");
            this.btnHomeControls.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeControls.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeControls.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                // The dialog buttons on the home bar play the confirm sound through host first and
                // then open their dialog. The theme, captures and random buttons skip the sound.
                ConsoleSfx.PlayConfirm(this.host);
                OpenControlsRemapperDialog();
            });
            topRight.Children.Add(this.btnHomeControls);

            this.btnHomeSettings = this.CreateToolbarBtn("\uE713", "", InkPrimary, false);
            this.btnHomeSettings.ToolTip = Loc.L("Ayarlar & Fərdiləşdirmə", "Settings & Personalization", "Ayarlar & Kişiselleştirme", "Настройки и персонализация", "Ajustes y Personalización");
            this.btnHomeSettings.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeSettings.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeSettings.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                OpenSettingsDialog();
            });
            topRight.Children.Add(this.btnHomeSettings);

            this.btnHomeGuide = this.CreateToolbarBtn("\uE897", "", InkPrimary, false);
            this.btnHomeGuide.ToolTip = Loc.L("İstifadə Qaydaları (F1)", "User Guide (F1)", "Kullanım Kılavuzu (F1)", "Руководство (F1)", "Guía de Uso (F1)");
            this.btnHomeGuide.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeGuide.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeGuide.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                OpenUserGuideDialog();
            });
            topRight.Children.Add(this.btnHomeGuide);

            // The label is the current language's short code plus a dropdown arrow. It is set once
            // here, and OnLanguageMenuClick shows the choices.
            this.btnHomeLang = this.CreateToolbarBtn("\uE774", Loc.ShortCode() + " ▾", SonyCobalt, false);
            this.btnHomeLang.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeLang.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeLang.Click += new RoutedEventHandler(this.OnLanguageMenuClick);
            topRight.Children.Add(this.btnHomeLang);

            // The mute button opens OnAudioMenuClick, the same menu as the gameplay header's
            // volume button, rather than toggling mute directly.
            this.btnHomeMute = this.CreateToolbarBtn("\uE74F", Loc.T("Audio_MutedKey"), InkPrimary, false);
            this.btnHomeMute.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeMute.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeMute.Click += new RoutedEventHandler(this.OnAudioMenuClick);
            topRight.Children.Add(this.btnHomeMute);

            // The captures button and the gameplay header's folder button both call
            // OpenCapturesFolder.
            this.btnHomeCaptures = this.CreateToolbarBtn("\uE8B7", Loc.T("Btn_Captures"), InkPrimary, false);
            this.btnHomeCaptures.ToolTip = Loc.T("Btn_Captures");
            this.btnHomeCaptures.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeCaptures.Margin = new Thickness(0, 0, 2, 0);
            this.btnHomeCaptures.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.OpenCapturesFolder(); });
            topRight.Children.Add(this.btnHomeCaptures);

            this.btnHomeStats = this.CreateToolbarBtn("\uE9D2", Loc.L("Profil", "Profile", "Profil", "Профиль", "Perfil"), InkPrimary, false);
            this.btnHomeStats.ToolTip = Loc.L("KairoBox Profil & Statistika (sağ klik: profil şəkli seç)", "KairoBox Profile & Stats (right-click: change photo)", "KairoBox Profil & İstatistik (sağ tık: fotoğraf seç)", "Профиль KairoBox (ПКМ: выбрать фото)", "Perfil KairoBox (clic derecho: cambiar foto)");
            this.btnHomeStats.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeStats.Margin = new Thickness(0, 0, 2, 0);
            // A left click opens the stats dashboard with the confirm sound. A right click,
            // handled below, shows a small menu instead.
            this.btnHomeStats.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                OpenStatsDashboardDialog();
            });
            // The menu is rebuilt on every right-click, so the remove item reflects the avatar
            // state at that moment. The event is marked handled so it stops here.
            this.btnHomeStats.MouseRightButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                ContextMenu pm = CreateOledContextMenu();
                MenuItem itmChoose = new MenuItem { Header = Loc.L("Profil Şəkli Seç...", "Choose Profile Photo...", "Profil Fotoğrafı Seç...", "Выбрать фото профиля...", "Elegir Foto de Perfil...") };
                itmChoose.Click += delegate (object ms, RoutedEventArgs me)
                {
                    // The toast appears only when PickCustomProfileAvatar returns true. A false
                    // return leaves the screen unchanged.
                    if (this.PickCustomProfileAvatar())
                        this.ShowPs5Toast(Loc.L("Profil Şəkli", "Profile Photo", "Profil Fotoğrafı", "Фото профиля", "Foto de Perfil"), Loc.L("Yeni profil şəkli tətbiq edildi", "Profile photo updated", "Profil fotoğrafı güncellendi", "Фото профиля обновлено", "Foto de perfil actualizada"), true);
                };
                pm.Items.Add(itmChoose);
                // The remove item is offered only when profileAvatarId is 99 and a custom path is
                // stored. With either condition missing, the menu has just the choose and open
                // items.
                if (this.profileAvatarId == 99 && !string.IsNullOrEmpty(this.customAvatarPath))
                {
                    MenuItem itmClear = new MenuItem { Header = Loc.L("Profil Şəklini Sil", "Remove Profile Photo", "Profil Fotoğrafını Kaldır", "Удалить фото профиля", "Quitar Foto de Perfil") };
                    itmClear.Click += delegate (object ms, RoutedEventArgs me) { this.ClearCustomProfileAvatar(); };
                    pm.Items.Add(itmClear);
                }
                MenuItem itmOpenStats = new MenuItem { Header = Loc.L("Profil & Statistika", "Open Profile & Stats", "Profil & İstatistik", "Открыть профиль", "Abrir Perfil") };
                itmOpenStats.Click += delegate (object ms, RoutedEventArgs me) { this.OpenStatsDashboardDialog(); };
                pm.Items.Add(itmOpenStats);
                // The menu is placed against the profile button and opened by setting IsOpen. It
                // is not assigned to the button's ContextMenu property.
                pm.PlacementTarget = this.btnHomeStats;
                pm.IsOpen = true;
            };
            topRight.Children.Add(this.btnHomeStats);

            topRight.Children.Add(new Border { Width = 1, Height = 16, Background = BrushLine, Opacity = 0.65, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) });



            // The store button uses a fixed ARGB fill rather than a theme brush, and its tooltip
            // adds the F3 shortcut to the title text. The click passes null to the store dialog.
            this.btnHomeStore = this.CreateActionBtn("\uE719", Loc.T("Btn_Store"), System.Windows.Media.Color.FromArgb(255, 16, 138, 92), System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, 11, 6);
            this.btnHomeStore.ToolTip = Loc.T("Store_Title") + " (F3)";
            this.btnHomeStore.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeStore.Margin = new Thickness(0, 0, 6, 0);
            this.btnHomeStore.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                OpenPlayBoxStoreDialog(null);
            });
            topRight.Children.Add(this.btnHomeStore);

            // The open-game button is the last action button before the status badges.
            // OnOpenRomFile handles its click without the confirm sound.
            this.btnHomeOpenRom = this.CreateActionBtn("\uE8E5", Loc.T("Btn_OpenGame"), SonyCobalt, System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, 12, 6);
            this.btnHomeOpenRom.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeOpenRom.Margin = new Thickness(0, 0, 10, 0);
            this.btnHomeOpenRom.Click += new RoutedEventHandler(this.OnOpenRomFile);
            topRight.Children.Add(this.btnHomeOpenRom);

            // The battery badge starts collapsed. Its icon and percent text are kept in fields so
            // they can be shown and filled later.
            this.batteryStatusBadge = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };
            this.txtBatteryIcon = new TextBlock { FontFamily = this.FontFluent, Text = "\uEBA7", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 86, 224, 152)), FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            this.txtBatteryPct = new TextBlock { FontFamily = this.FontDisplay, Text = "100%", Foreground = this.BrushInkSecondary, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.batteryStatusBadge.Children.Add(this.txtBatteryIcon);
            this.batteryStatusBadge.Children.Add(this.txtBatteryPct);
            topRight.Children.Add(this.batteryStatusBadge);

            // The clock shows the current time as soon as the view appears, formatted by
            // FormatHomeClock. This method sets only that first value.
            this.txtClock = new TextBlock
            {
                FontFamily = this.FontDisplay,
                Text = FormatHomeClock(DateTime.Now),
                Foreground = new System.Windows.Media.SolidColorBrush(InkSecondary),
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            topRight.Children.Add(this.txtClock);

            // The caption buttons take a flag that is true only for close. Minimize sets
            // WindowState directly, and maximize goes through ToggleMaximizeWindow, the same
            // method the top bar's double-click uses.
            Button minBtn = this.CreateCaptionBtn("\uE921", false);
            minBtn.Click += delegate (object s, RoutedEventArgs e) { this.WindowState = WindowState.Minimized; };

            Button maxBtn = this.CreateCaptionBtn("\uE922", false);
            maxBtn.Click += delegate (object s, RoutedEventArgs e) { this.ToggleMaximizeWindow(); };

            Button closeBtn = this.CreateCaptionBtn("\uE8BB", true);
            closeBtn.Click += delegate (object s, RoutedEventArgs e) { this.Close(); };

            topRight.Children.Add(minBtn);
            topRight.Children.Add(maxBtn);
            topRight.Children.Add(closeBtn);
            Grid.SetColumn(topRight, 2);
            topGrid.Children.Add(topRight);
            topBar.Child = topGrid;
            Grid.SetRow(topBar, 0);
            this.launcherView.Children.Add(topBar);

            // The showcase card fills row 1 inside a margin. showcaseCardRef keeps it reachable
            // after this method returns.
            Border showcaseCard = new Border
            {
                Margin = new Thickness(28, 18, 28, 16),
                Background = this.BrushSurface,
                BorderBrush = this.BrushLine,
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(18),
                ClipToBounds = true
            };
            this.showcaseCardRef = showcaseCard;

            // Children of this grid draw in the order they are added: blurred backdrop, ambient
            // glow, gradient sheen, two edge stripes, and the content columns last on top. All the
            // decorative layers have hit testing off, so clicks reach the content.
            Grid showcaseInternalGrid = new Grid();
            // The backdrop crops to fill the card, with a 56-pixel blur at 0.22 opacity. It is
            // kept in a field so its source can be set per game.
            this.showcaseBackdropImage = new Image
            {
                Stretch = Stretch.UniformToFill,
                Opacity = 0.22,
                IsHitTestVisible = false,
                Effect = new BlurEffect { Radius = 56 }
            };
            showcaseInternalGrid.Children.Add(this.showcaseBackdropImage);

            // The glow starts transparent and is stored so its background can be changed later.
            this.showcaseAmbientGlow = new Border
            {
                IsHitTestVisible = false,
                Background = Brushes.Transparent
            };
            showcaseInternalGrid.Children.Add(this.showcaseAmbientGlow);

            // A faint diagonal gradient with very low alpha, from the top-left to the bottom-right
            // corner of the card.
            this.showcaseGlassSheen = new Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(System.Windows.Media.Color.FromArgb(14, 0, 195, 227), System.Windows.Media.Color.FromArgb(8, 255, 0, 0), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1))
            };
            showcaseInternalGrid.Children.Add(this.showcaseGlassSheen);

            // Two 4-pixel stripes are inset 18 pixels top and bottom, one on each side edge, each
            // with its own ARGB color.
            showcaseInternalGrid.Children.Add(new Border
            {
                IsHitTestVisible = false,
                Width = 4,
                Margin = new Thickness(0, 18, 0, 18),
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 0, 195, 227))
            });
            showcaseInternalGrid.Children.Add(new Border
            {
                IsHitTestVisible = false,
                Width = 4,
                Margin = new Thickness(0, 18, 0, 18),
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 255, 0, 0))
            });

            // Five columns: the info panel takes all leftover width, then a 20-pixel gap, the
            // quick hub, a 24-pixel gap and the monitor. The hub and monitor are each 236 pixels
            // wide, so only the info column shrinks when the card narrows.
            Grid showcaseContentColumns = new Grid();
            showcaseContentColumns.Margin = new Thickness(34, 20, 30, 20);
            showcaseContentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            showcaseContentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            showcaseContentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            showcaseContentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            showcaseContentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel showcaseInfoPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            StackPanel metaPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };

            this.showcaseConsoleBadge = new Border
            {
                Background = new SolidColorBrush(this.NintendoRed),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // The badge and meta line are kept in fields. The meta line trims with an ellipsis so
            // a long name stays on one line.
            this.txtShowcaseConsole = new TextBlock { FontFamily = this.FontDisplay, Text = "GBA", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12 };
            this.showcaseConsoleBadge.Child = this.txtShowcaseConsole;
            metaPanel.Children.Add(this.showcaseConsoleBadge);

            this.txtShowcaseMeta = new TextBlock { Text = "Game Boy Advance  •  908 KB", Foreground = this.BrushInkSecondary, FontWeight = FontWeights.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            metaPanel.Children.Add(this.txtShowcaseMeta);
            showcaseInfoPanel.Children.Add(metaPanel);

            // The title is set at 38 points and trims with an ellipsis instead of wrapping.
            this.txtShowcaseTitle = new TextBlock { FontFamily = this.FontDisplay, Text = "Blind Jump DX", Foreground = this.BrushInkPrimary, FontWeight = FontWeights.Bold, FontSize = 38, Margin = new Thickness(0, 0, 0, 10), TextTrimming = TextTrimming.CharacterEllipsis };
            showcaseInfoPanel.Children.Add(this.txtShowcaseTitle);

            // The description wraps, but MaxHeight 68 with LineHeight 22 fits three lines (66
            // pixels). Anything longer is trimmed, and MaxWidth 520 keeps the lines short.
            this.txtShowcaseDesc = new TextBlock { Text = "", Foreground = this.BrushInkSecondary, FontSize = 14.5, LineHeight = 22, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 68, MaxWidth = 520, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
            showcaseInfoPanel.Children.Add(this.txtShowcaseDesc);

            // A WrapPanel lets the action buttons flow onto a new line when the info column is
            // narrow. The 6-pixel bottom margin on each button spaces out the wrapped rows.
            WrapPanel buttonsPanel = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The play button, the load-saved button and the monitor all call
            // LaunchOrResumeSelectedGame.
            this.btnShowcasePlay = this.CreateActionBtn("\uE768", Loc.T("Btn_Play"), this.NintendoRed, System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, 22, 10);
            this.btnShowcasePlay.Margin = new Thickness(0, 0, 10, 6);
            this.btnShowcasePlay.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.LaunchOrResumeSelectedGame(); });
            buttonsPanel.Children.Add(this.btnShowcasePlay);

            this.btnShowcaseLoadSaved = this.CreateActionBtn("\uE8E5", Loc.T("Btn_StartSaved"), this.BgSurface, this.InkPrimary, this.LineSubtle, 15, 10);
            this.btnShowcaseLoadSaved.Margin = new Thickness(0, 0, 10, 6);
            // First launches or resumes the selected game, then loads the current state slot. The
            // order matters so the load runs after the launch call.
            this.btnShowcaseLoadSaved.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.LaunchOrResumeSelectedGame(); this.LoadStateSlot(); });
            buttonsPanel.Children.Add(this.btnShowcaseLoadSaved);

            this.btnShowcaseFav = this.CreateActionBtn("\uE734", Loc.T("Btn_FavAdd"), this.BgSurface, this.InkPrimary, this.LineSubtle, 14, 10);
            this.btnShowcaseFav.Margin = new Thickness(0, 0, 10, 6);
            this.btnShowcaseFav.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ToggleSelectedGameFavorite(); });
            buttonsPanel.Children.Add(this.btnShowcaseFav);

            // The remove and stop buttons use the red accent as foreground on the surface fill,
            // unlike the neutral fav and load buttons.
            this.btnShowcaseRemove = this.CreateActionBtn("\uE74D", Loc.T("Btn_Remove"), this.BgSurface, this.NintendoRed, this.LineSubtle, 14, 10);
            this.btnShowcaseRemove.Margin = new Thickness(0, 0, 10, 6);
            this.btnShowcaseRemove.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.RemoveSelectedGameFromLibrary(); });
            buttonsPanel.Children.Add(this.btnShowcaseRemove);

            // The stop button starts collapsed and is last in the row, so it has no right margin.
            this.btnShowcaseStop = this.CreateActionBtn("\uE71A", Loc.T("Btn_CloseGame"), this.BgSurface, this.NintendoRed, this.LineSubtle, 14, 10);
            this.btnShowcaseStop.Margin = new Thickness(0, 0, 0, 6);
            this.btnShowcaseStop.Visibility = Visibility.Collapsed;
            this.btnShowcaseStop.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.StopRunningGameFromMenu(); });
            buttonsPanel.Children.Add(this.btnShowcaseStop);

            showcaseInfoPanel.Children.Add(buttonsPanel);

            // The activity panel starts collapsed beneath the buttons.
            this.showcaseActivityPanel = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            showcaseInfoPanel.Children.Add(this.showcaseActivityPanel);

            Grid.SetColumn(showcaseInfoPanel, 0);
            showcaseContentColumns.Children.Add(showcaseInfoPanel);

            // The glow effect is stored so its color and opacity can be changed later. ShadowDepth
            // 0 centers the shadow, so it reads as a halo around the bezel rather than an offset
            // drop shadow.
            this.monitorGlowEffect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = this.SonyCobalt,
                BlurRadius = 34,
                ShadowDepth = 0,
                Opacity = 0.42
            };

            // The rim goes diagonally between two nearly opaque colors, the same two used by the
            // card's edge stripes.
            LinearGradientBrush monitorRimBrush = new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(235, 0, 195, 227),
                System.Windows.Media.Color.FromArgb(235, 255, 0, 0),
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));

            // The monitor is a fixed 236-pixel square aligned right. It reacts to
            // MouseLeftButtonDown, so a launch starts on press, not on release as with the
            // buttons.
            this.showcaseMonitorBezel = new Border
            {
                Background = Brushes.Black,
                BorderBrush = monitorRimBrush,
                BorderThickness = new Thickness(2.2),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(4),
                Width = 236,
                Height = 236,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = this.monitorGlowEffect
            };
            this.showcaseMonitorBezel.MouseLeftButtonDown += new MouseButtonEventHandler(delegate (object s, MouseButtonEventArgs e) { this.LaunchOrResumeSelectedGame(); });

            // The cover fills the screen and crops any overflow. High-quality scaling is set
            // because the cover is scaled into the 236-pixel bezel.
            this.showcaseStaticCoverImage = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(this.showcaseStaticCoverImage, BitmapScalingMode.HighQuality);

            // The fallback box holds a tag and a title, and it starts collapsed. The title wraps
            // within 360 pixels and is centered.
            this.showcaseFallbackBox = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Visibility = Visibility.Collapsed, Margin = new Thickness(24) };
            this.txtFallbackTag = new TextBlock { FontFamily = this.FontDisplay, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(this.SwitchFocus), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            this.txtFallbackTitle = new TextBlock { FontFamily = this.FontDisplay, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 240, 245, 255)), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
            this.showcaseFallbackBox.Children.Add(this.txtFallbackTag);
            this.showcaseFallbackBox.Children.Add(this.txtFallbackTitle);

            // The inner sheen is a white gradient that starts at alpha 14 in the top-left and
            // fades to fully clear by 35 percent of the way across.
            Border innerScreenSheen = new Border
            {
                IsHitTestVisible = false,
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(14, 255, 255, 255), 0.0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.35),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 1.0)
                }, new System.Windows.Point(0, 0), new System.Windows.Point(0.85, 0.95))
            };

            // Binding to the static cover's Source makes this blurred copy follow every cover
            // change with no extra code. It sits underneath at 0.48 opacity with a 28-pixel blur.
            Image layeredGameCoverStack = new Image { Stretch = Stretch.UniformToFill, Opacity = 0.48, IsHitTestVisible = false, Effect = new BlurEffect { Radius = 28 } };
            layeredGameCoverStack.SetBinding(Image.SourceProperty, new Binding("Source") { Source = this.showcaseStaticCoverImage });

            // The radial dim runs from alpha 30 at the center to 150 at the edges, darkening the
            // blurred copy toward the rim.
            Border innerGridDim = new Border
            {
                IsHitTestVisible = false,
                Background = new RadialGradientBrush(System.Windows.Media.Color.FromArgb(30, 0, 0, 0), System.Windows.Media.Color.FromArgb(150, 0, 0, 0))
            };

            // Screen layers from back to front: blurred copy, dim, sharp cover, fallback text,
            // sheen, and then the start hint added below.
            Grid monitorScreenContent = new Grid();
            monitorScreenContent.Children.Add(layeredGameCoverStack);
            monitorScreenContent.Children.Add(innerGridDim);
            monitorScreenContent.Children.Add(this.showcaseStaticCoverImage);
            monitorScreenContent.Children.Add(this.showcaseFallbackBox);
            monitorScreenContent.Children.Add(innerScreenSheen);

            // The start hint sits in the bottom-right corner and has hit testing off, so a click
            // on it still reaches the bezel's launch handler.
            Border innerStartHint = new Border
            {
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(12),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 255, 0, 0)),
                Child = new TextBlock { FontFamily = this.FontDisplay, Text = "▶ START", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
            };
            monitorScreenContent.Children.Add(innerStartHint);

            // The screen border clips its layered content and gives it a black base where no image
            // covers it.
            Border screenBorder = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Brushes.Black,
                ClipToBounds = true,
                Child = monitorScreenContent
            };
            this.showcaseMonitorBezel.Child = screenBorder;

            // The quick hub card gets its width and padding here. Its content comes from
            // RebuildShowcaseQuickHub, which is called once the field is assigned.
            this.showcaseQuickHubCard = new Border
            {
                Width = 236,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 13, 14, 13),
                BorderThickness = new Thickness(0),
                BorderBrush = System.Windows.Media.Brushes.Transparent
            };
            this.RebuildShowcaseQuickHub();
            Grid.SetColumn(this.showcaseQuickHubCard, 2);
            showcaseContentColumns.Children.Add(this.showcaseQuickHubCard);
            Grid.SetColumn(this.showcaseMonitorBezel, 4);
            showcaseContentColumns.Children.Add(this.showcaseMonitorBezel);

            showcaseInternalGrid.Children.Add(showcaseContentColumns);
            showcaseCard.Child = showcaseInternalGrid;
            Grid.SetRow(showcaseCard, 1);
            this.launcherView.Children.Add(showcaseCard);

            // The shelf area is stored in shelfAreaRef. It has an auto-height header row and a
            // body row that takes the remaining height of launcher row 2.
            this.shelfAreaRef = new Grid { Margin = new Thickness(28, 0, 28, 12) };
            Grid shelfInternalContainer = this.shelfAreaRef;
            shelfInternalContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shelfInternalContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });

            // The header has three columns: the title, the action strip stretching in the middle,
            // and the hint text on the right.
            Grid shelfHeaderGrid = new Grid { Margin = new Thickness(6, 0, 6, 8) };
            shelfHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            shelfHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            shelfHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            this.lblShelfHeader = new TextBlock { FontFamily = this.FontDisplay, Text = Loc.T("Shelf_Title"), Foreground = this.BrushInkPrimary, FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(this.lblShelfHeader, 0);
            shelfHeaderGrid.Children.Add(this.lblShelfHeader);

            StackPanel shelfHeaderCenterActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

            // A right margin of 8 is set here, but it is replaced with 12 before the box is added,
            // so the final gap is 12.
            Border searchBox = new Border
            {
                Width = 220,
                Height = 32,
                Background = this.BrushSurface,
                BorderBrush = this.BrushLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid searchGridInternal = new Grid();
            searchGridInternal.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchGridInternal.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            TextBlock searchIcon = new TextBlock { FontFamily = this.FontFluent, Text = "\uE721", Foreground = this.BrushInkSecondary, FontSize = 11.5, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(searchIcon, 0);
            searchGridInternal.Children.Add(searchIcon);

            // The hint and the transparent TextBox share one cell, with the hint underneath.
            // Because the hint has hit testing off, clicks reach the TextBox.
            this.searchOverlayGrid = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.txtSearchHint = new TextBlock { Text = Loc.T("Search_Hint"), Foreground = this.BrushInkSecondary, FontSize = 12, IsHitTestVisible = false, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.txtLibrarySearch = new TextBox { FontFamily = this.FontBody, FontSize = 12.5, Foreground = this.BrushInkPrimary, CaretBrush = this.BrushInkPrimary, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Each change to the text stores it in searchQuery, with ?? turning a null Text into
            // an empty string, and then rebuilds the whole shelf. The hint shows only while the
            // query is empty.
            this.txtLibrarySearch.TextChanged += delegate (object s, System.Windows.Controls.TextChangedEventArgs e)
            {
                this.searchQuery = this.txtLibrarySearch.Text ?? "";
                this.txtSearchHint.Visibility = String.IsNullOrEmpty(this.searchQuery) ? Visibility.Visible : Visibility.Collapsed;
                this.RebuildGameShelf();
            };
            this.searchOverlayGrid.Children.Add(this.txtSearchHint);
            this.searchOverlayGrid.Children.Add(this.txtLibrarySearch);
            Grid.SetColumn(this.searchOverlayGrid, 1);
            searchGridInternal.Children.Add(this.searchOverlayGrid);
            searchBox.Child = searchGridInternal;
            searchBox.Margin = new Thickness(0, 0, 12, 0);
            shelfHeaderCenterActions.Children.Add(searchBox);

            // OnScanFolderClick handles the folder scan directly, and this button's click plays no
            // confirm sound.
            this.btnHomeScanFolder = this.CreateActionBtn("\uE8B7", Loc.T("Btn_ScanFolder"), this.BgSurface, this.SonyCobalt, this.LineSubtle, 10, 4);
            this.btnHomeScanFolder.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeScanFolder.Margin = new Thickness(0, 0, 8, 0);
            this.btnHomeScanFolder.Click += new RoutedEventHandler(this.OnScanFolderClick);
            shelfHeaderCenterActions.Children.Add(this.btnHomeScanFolder);

            this.btnHomeImport = this.CreateToolbarBtn("\uE896", Loc.L("İdxal", "Import", "İçe Aktar", "Импорт", "Importar"), InkPrimary, true);
            this.btnHomeImport.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeImport.Margin = new Thickness(0, 0, 10, 0);
            this.btnHomeImport.ToolTip = Loc.L("Downloads / Arxiv (.7z/.zip/.iso) İdxalçısı — Explorer 0x80004005 xətasız", "Smart Downloads & Archive Importer (.7z / .zip / .iso)", "Downloads & Arşiv İçe Aktarıcı", "Умный импорт из Загрузок", "Importador de Descargas");
            this.btnHomeImport.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                OpenDownloadsImporterDialog();
            });
            shelfHeaderCenterActions.Children.Add(this.btnHomeImport);

            // The sort and collection labels are read once from GetSortButtonLabel and
            // GetCollectionButtonLabel. Each click opens its own menu handler.
            this.btnHomeSort = this.CreateToolbarBtn("\uE8CB", GetSortButtonLabel(), InkPrimary, true);
            this.btnHomeSort.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeSort.Margin = new Thickness(0, 0, 10, 0);
            this.btnHomeSort.ToolTip = Loc.L("Kitabxana sıralaması", "Library Sort Order", "Kütüphane Sıralaması", "Сортировка библиотеки", "Orden de Biblioteca");
            this.btnHomeSort.Click += new RoutedEventHandler(this.OnLibrarySortMenuClick);
            shelfHeaderCenterActions.Children.Add(this.btnHomeSort);

            this.btnHomeCollection = this.CreateToolbarBtn("\uE8F1", GetCollectionButtonLabel(), InkPrimary, true);
            this.btnHomeCollection.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeCollection.Margin = new Thickness(0, 0, 6, 0);
            this.btnHomeCollection.ToolTip = Loc.L("Xüsusi Kolleksiyalar & Siyahılar", "Custom Collections & Playlists", "Özel Koleksiyonlar", "Коллекции игр", "Colecciones Personalizadas");
            this.btnHomeCollection.Click += new RoutedEventHandler(this.OnCollectionMenuClick);
            shelfHeaderCenterActions.Children.Add(this.btnHomeCollection);

            shelfHeaderCenterActions.Children.Add(new Border { Width = 1, Height = 16, Background = BrushLine, Opacity = 0.7, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0) });

            this.btnHomeRandom = this.CreateToolbarBtn("\uE8B1", "", InkPrimary, true);
            this.btnHomeRandom.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeRandom.Margin = new Thickness(0, 0, 8, 0);
            this.btnHomeRandom.ToolTip = Loc.L("Təsadüfi Oyun Seç (Surprise Me)", "Pick Random Game (Surprise Me)", "Rastgele Oyun Seç (Sürpriz)", "Случайная игра", "Juego Aleatorio");
            // The random button opens the mystery game dialog without the confirm sound.
            this.btnHomeRandom.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.OpenMysteryGameDialog(); });
            shelfHeaderCenterActions.Children.Add(this.btnHomeRandom);

            this.btnHomeViewMode = this.CreateToolbarBtn("\uF0E2", "", InkPrimary, true);
            this.btnHomeViewMode.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeViewMode.Margin = new Thickness(0, 0, 8, 0);
            this.btnHomeViewMode.ToolTip = Loc.L("Görünüş: Karusel ↔ Grid ↔ Kitab Rəfi", "View: Carousel ↔ Grid ↔ Bookshelf", "Görünüm: Karusel ↔ Izgara ↔ Kitaplık", "Вид: Карусель ↔ Сетка ↔ Полка", "Vista: Carrusel ↔ Cuadrícula ↔ Estantería");
            // The layout cycles carousel → grid → bookshelf → carousel. The first test catches
            // carousel (both flags false), the else-if catches grid, and the else catches
            // bookshelf. Every branch sets both flags, leaving at most one true. After the toast,
            // the choice is saved, the layout is applied, and then the shelf is rebuilt, in that
            // order.
            this.btnHomeViewMode.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                if (!this.libraryGridMode && !this.bookshelfMode)
                {
                    this.libraryGridMode = true;
                    this.bookshelfMode = false;
                    this.ShowPs5Toast(Loc.L("Görünüş", "View Mode", "Görünüm", "Вид", "Vista"), "Grid", true);
                }
                else if (this.libraryGridMode)
                {
                    this.libraryGridMode = false;
                    this.bookshelfMode = true;
                    this.ShowPs5Toast(
                        Loc.L("Görünüş", "View Mode", "Görünüm", "Вид", "Vista"),
                        Loc.L("Kitab Rəfi (Bookshelf)", "Bookshelf Mode", "Kitaplık Modu", "Книжная полка", "Estantería"),
                        true);
                }
                else
                {
                    this.libraryGridMode = false;
                    this.bookshelfMode = false;
                    this.ShowPs5Toast(
                        Loc.L("Görünüş", "View Mode", "Görünüm", "Вид", "Vista"),
                        Loc.L("Karusel (Carousel)", "Carousel", "Karusel", "Карусель", "Carrusel"),
                        true);
                }

                this.SavePersonalizationSettings();
                this.ApplyLibraryLayoutMode();
                this.RebuildGameShelf();
            });
            shelfHeaderCenterActions.Children.Add(this.btnHomeViewMode);

            this.btnHomeZen = this.CreateToolbarBtn("\uE740", "", InkPrimary, true);
            this.btnHomeZen.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.btnHomeZen.ToolTip = Loc.L("Zen Modu (Hero Banneri Gizlət/Göstər)", "Zen Mode (Hide/Show Hero Banner)", "Zen Modu (Hero Alanını Gizle/Göster)", "Режим Дзен (скрыть/показать баннер)", "Modo Zen (Ocultar/Mostrar Banner)");
            // Zen mode flips zenModeHideHero and then runs the same save, apply and rebuild
            // sequence as the view mode button.
            this.btnHomeZen.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                ConsoleSfx.PlayConfirm(this.host);
                zenModeHideHero = !zenModeHideHero;
                this.SavePersonalizationSettings();
                this.ApplyLibraryLayoutMode();
                this.RebuildGameShelf();
            });
            shelfHeaderCenterActions.Children.Add(this.btnHomeZen);

            Grid.SetColumn(shelfHeaderCenterActions, 1);
            shelfHeaderGrid.Children.Add(shelfHeaderCenterActions);

            // The sub-hint sits in the right column, and its text comes from the Shelf_Hint
            // resource.
            this.lblShelfSubHint = new TextBlock { Text = Loc.T("Shelf_Hint"), Foreground = this.BrushInkSecondary, FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(this.lblShelfSubHint, 2);
            shelfHeaderGrid.Children.Add(this.lblShelfSubHint);
            Grid.SetRow(shelfHeaderGrid, 0);
            shelfInternalContainer.Children.Add(shelfHeaderGrid);

            // The body has a row for the shelf that takes all spare height and an 18-pixel row for
            // the scrubber. The scrubber row is kept in a field so its height can be changed.
            Grid shelfCylinderRow = new Grid();
            this.shelfScrubberRow = new RowDefinition { Height = new GridLength(18) };
            shelfCylinderRow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            shelfCylinderRow.RowDefinitions.Add(this.shelfScrubberRow);

            // The side columns are 48 pixels wide and are stored in fields so the round nav
            // buttons' space can be resized around the scroller.
            Grid shelfHorizontalScrollGrid = new Grid();
            this.shelfLeftCol = new ColumnDefinition { Width = new GridLength(48) };
            this.shelfRightCol = new ColumnDefinition { Width = new GridLength(48) };
            shelfHorizontalScrollGrid.ColumnDefinitions.Add(this.shelfLeftCol);
            shelfHorizontalScrollGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            shelfHorizontalScrollGrid.ColumnDefinitions.Add(this.shelfRightCol);

            this.shelfCirclePrev = this.CreateConsoleRoundNavBtn("\uE76B");
            this.shelfCirclePrev.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // The round previous and next buttons move the shelf a fixed 456 pixels each way
            // through the same smooth scroll as the wheel.
            this.shelfCirclePrev.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.SmoothScrollShelfBy(-456); });
            Grid.SetColumn(this.shelfCirclePrev, 0);
            shelfHorizontalScrollGrid.Children.Add(this.shelfCirclePrev);

            // The shelf hides its scroll bar and is moved by the wheel, the nav buttons, drag and
            // the scrubber. A transparent background lets empty areas receive mouse events for
            // dragging.
            this.shelfScroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.HorizontalOnly,
                Background = Brushes.Transparent,
                Focusable = false
            };
            // Every offset change, from any source, updates the scrubber thumb, which keeps the
            // thumb in sync with the shelf.
            this.shelfScroller.ScrollChanged += new ScrollChangedEventHandler(delegate (object s, ScrollChangedEventArgs e) { this.UpdateConsoleScrubberThumb(); });
            // Any press clears the last drag, so grid and bookshelf clicks are not taken for one.
            // A press in carousel mode stops any running smooth scroll, so the drag starts from
            // where the shelf is now. The start point is taken relative to the window, so it stays
            // stable while the content moves.
            this.shelfScroller.PreviewMouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                this.shelfDragMoved = false;
                if (this.IsEffectiveGridMode) return;
                this.isSmoothAnimating = false;
                this.isDraggingShelf = true;
                this.shelfDragStartPt = e.GetPosition(this);
                this.shelfDragStartOffset = this.shelfScroller.HorizontalOffset;
            };
            this.shelfScroller.PreviewMouseMove += delegate (object s, MouseEventArgs e)
            {
                // Movement is ignored in grid modes, when no drag was started, or once the button
                // is up.
                if (this.IsEffectiveGridMode || !this.isDraggingShelf || e.LeftButton != MouseButtonState.Pressed) return;
                Point curPt = e.GetPosition(this);
                double diffX = curPt.X - this.shelfDragStartPt.X;
                // A move counts as a drag only after more than 6 pixels. The mouse is then
                // captured so the drag continues even outside the scroller. The target is clamped
                // to between 0 and ScrollableWidth: starting at 300, moving 100 right gives 200,
                // and moving 400 right gives 0. smoothTargetOffset is set to the same value so the
                // smooth-scroll target matches where the drag left the shelf.
                if (Math.Abs(diffX) > 6)
                {
                    this.shelfDragMoved = true;
                    if (!this.shelfScroller.IsMouseCaptured)
                    {
                        this.shelfScroller.CaptureMouse();
                    }
                    double clampedTarget = Math.Max(0, Math.Min(this.shelfScroller.ScrollableWidth, this.shelfDragStartOffset - diffX));
                    this.shelfScroller.ScrollToHorizontalOffset(clampedTarget);
                    this.smoothTargetOffset = clampedTarget;
                }
            };
            // The release always ends the drag. Capture exists only after a real drag, so only
            // then is the release marked handled. That keeps a drag from ending as a click on the
            // tile under the pointer, while a plain click with no movement passes through.
            this.shelfScroller.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(delegate (object s, MouseButtonEventArgs e)
            {
                this.isDraggingShelf = false;
                if (this.shelfScroller.IsMouseCaptured)
                {
                    this.shelfScroller.ReleaseMouseCapture();
                    e.Handled = true;
                }
            });

            // Three panels are built, one each for carousel, grid and bookshelf. Only the
            // carousel's row panel is set as the scroller's content here.
            this.shelfRowPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Background = Brushes.Transparent };
            this.shelfGridPanel = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Background = Brushes.Transparent, Margin = new Thickness(4, 4, 4, 10) };
            this.shelfBookshelfPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Background = Brushes.Transparent, Margin = new Thickness(4, 4, 4, 16) };
            this.shelfScroller.Content = this.shelfRowPanel;
            Grid.SetColumn(this.shelfScroller, 1);
            shelfHorizontalScrollGrid.Children.Add(this.shelfScroller);

            // The next button mirrors the previous button in column 2 with a positive step.
            this.shelfCircleNext = this.CreateConsoleRoundNavBtn("\uE76C");
            this.shelfCircleNext.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            this.shelfCircleNext.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.SmoothScrollShelfBy(456); });
            Grid.SetColumn(this.shelfCircleNext, 2);
            shelfHorizontalScrollGrid.Children.Add(this.shelfCircleNext);

            Grid.SetRow(shelfHorizontalScrollGrid, 0);
            shelfCylinderRow.Children.Add(shelfHorizontalScrollGrid);

            // The scrubber rail starts Hidden rather than Collapsed, so its 18-pixel row keeps its
            // space when the rail is not shown. The 56-pixel side margins keep it inside the area
            // between the nav columns.
            this.scrubberRail = new Border
            {
                Height = 4,
                Margin = new Thickness(56, 10, 56, 0),
                CornerRadius = new CornerRadius(2),
                Background = this.BrushTrack,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                ClipToBounds = true,
                Visibility = Visibility.Hidden
            };
            // The thumb starts at 100 pixels wide at the canvas origin. UpdateConsoleScrubberThumb
            // sizes and places it, and it also runs on every canvas resize.
            this.scrubberTrackCanvas = new Canvas { Background = Brushes.Transparent };
            this.scrubberThumb = new Border { Height = 4, Width = 100, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 58, 69, 90)) };
            this.scrubberTrackCanvas.Children.Add(this.scrubberThumb);

            this.scrubberTrackCanvas.SizeChanged += new SizeChangedEventHandler(delegate (object s, SizeChangedEventArgs e) { this.UpdateConsoleScrubberThumb(); });
            // Hover only changes the look. The flag is read by UpdateScrubberAppearance along with
            // the dragging flag.
            this.scrubberRail.MouseEnter += delegate (object s, MouseEventArgs e) { this.isHoveringScrubber = true; this.UpdateScrubberAppearance(); };
            this.scrubberRail.MouseLeave += delegate (object s, MouseEventArgs e) { this.isHoveringScrubber = false; this.UpdateScrubberAppearance(); };
            // A press on the rail stops any smooth animation, so it cannot fight the scrub. It
            // captures the mouse so moves outside the thin rail still scrub, and jumps straight to
            // the pressed X measured in canvas coordinates.
            this.scrubberRail.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                this.isSmoothAnimating = false;
                this.isDraggingScrubber = true;
                this.UpdateScrubberAppearance();
                this.scrubberRail.CaptureMouse();
                this.ScrubToPoint(e.GetPosition(this.scrubberTrackCanvas).X);
                e.Handled = true;
            };
            // While dragging, each move with the button down scrubs to the new X.
            this.scrubberRail.MouseMove += delegate (object s, MouseEventArgs e)
            {
                if (this.isDraggingScrubber && e.LeftButton == MouseButtonState.Pressed)
                    this.ScrubToPoint(e.GetPosition(this.scrubberTrackCanvas).X);
            };
            // The release ends the scrub only if one was running, then restores the look and
            // releases capture.
            this.scrubberRail.MouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                if (this.isDraggingScrubber)
                {
                    this.isDraggingScrubber = false;
                    this.UpdateScrubberAppearance();
                    this.scrubberRail.ReleaseMouseCapture();
                }
            };
            this.scrubberRail.Child = this.scrubberTrackCanvas;
            Grid.SetRow(this.scrubberRail, 1);
            shelfCylinderRow.Children.Add(this.scrubberRail);

            Grid.SetRow(shelfCylinderRow, 1);
            shelfInternalContainer.Children.Add(shelfCylinderRow);
            Grid.SetRow(shelfInternalContainer, 2);
            this.launcherView.Children.Add(shelfInternalContainer);

            // The footer fills launcher row 3, with a top border line and 20 pixels of side
            // padding.
            Border footerBar = new Border
            {
                Background = this.BrushSurface,
                BorderBrush = this.BrushLine,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 0, 20, 0)
            };
            Grid footerGrid = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            StackPanel footerSystemStatus = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            // A small round status dot leads the footer, drawn with a fixed ARGB fill.
            footerSystemStatus.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 34, 197, 94)), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });

            // This badge shows superScaler's CompactGpuName, and the next badge joins the upscaler
            // and frame generation short names with " + ".
            Border cpuBadge = new Border { CornerRadius = new CornerRadius(5), Background = this.BrushTrack, BorderBrush = this.BrushLine, BorderThickness = new Thickness(1), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            cpuBadge.Child = new TextBlock { FontFamily = this.FontDisplay, Text = this.superScaler.CompactGpuName(), Foreground = this.BrushInkPrimary, FontWeight = FontWeights.SemiBold, FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            footerSystemStatus.Children.Add(cpuBadge);

            Border scalerFooterBadge = new Border { CornerRadius = new CornerRadius(5), Background = this.BrushTrack, BorderBrush = this.BrushLine, BorderThickness = new Thickness(1), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            scalerFooterBadge.Child = new TextBlock { FontFamily = this.FontDisplay, Text = this.superScaler.UpscalerShortName + " + " + this.superScaler.FrameGenShortName, Foreground = this.BrushAccent, FontWeight = FontWeights.SemiBold, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            footerSystemStatus.Children.Add(scalerFooterBadge);

            // The footer status text is kept in a field and trims with an ellipsis past 340
            // pixels.
            this.txtFooterFps = new TextBlock { FontFamily = this.FontBody, Text = Loc.L("Hazır", "Ready", "Hazır", "Готово", "Listo"), Foreground = this.BrushInkSecondary, FontWeight = FontWeights.Medium, FontSize = 12, MaxWidth = 340, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            footerSystemStatus.Children.Add(this.txtFooterFps);
            Grid.SetColumn(footerSystemStatus, 0);
            footerGrid.Children.Add(footerSystemStatus);

            this.footerPromptsScroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.HorizontalOnly,
                Focusable = false,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The footer prompts scroll sideways with the wheel at 0.8 pixels per unit of Delta.
            // The event is marked handled so the shelf does not move as well.
            this.footerPromptsScroller.PreviewMouseWheel += delegate (object s, MouseWheelEventArgs e)
            {
                footerPromptsScroller.ScrollToHorizontalOffset(footerPromptsScroller.HorizontalOffset - (e.Delta * 0.8));
                e.Handled = true;
            };
            // The prompts panel is right-aligned inside the scroller and kept in a field so
            // prompts can be filled in later.
            this.footerKeyPromptsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.footerPromptsScroller.Content = this.footerKeyPromptsPanel;
            Grid.SetColumn(this.footerPromptsScroller, 1);
            footerGrid.Children.Add(this.footerPromptsScroller);

            footerBar.Child = footerGrid;
            Grid.SetRow(footerBar, 3);
            this.launcherView.Children.Add(footerBar);

            // The gameplay view starts collapsed. It has a 52-pixel header row over a row for the
            // viewport.
            this.gameplayView = new Grid { Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 10, 11, 14)), Visibility = Visibility.Collapsed };
            this.gameplayView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52.0) });
            this.gameplayView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });

            Border stageHeader = new Border
            {
                Background = new SolidColorBrush(this.ConsoleDark),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 38, 42, 48)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 0, 0, 0)
            };
            // In gameplay, a header double-click toggles borderless fullscreen, unlike the
            // launcher top bar, which toggles maximize. A single press still drags the window.
            stageHeader.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                if (e.ClickCount == 2) { this.ToggleBorderlessFullscreen(); return; }
                if (e.ButtonState == MouseButtonState.Pressed) { this.DragMove(); }
            };
            Grid stageWrapGrid = new Grid();
            stageWrapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stageWrapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            stageWrapGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel stageTitlePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // The back button calls ExitGameplayToLauncher.
            this.btnStageBack = this.CreateStagePodBtn("\uE72B", Loc.T("Btn_Library"), System.Windows.Media.Colors.White, this.NintendoRed, Loc.T("Btn_Library"));
            this.btnStageBack.Margin = new Thickness(0, 0, 12, 0);
            this.btnStageBack.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ExitGameplayToLauncher(); });
            stageTitlePanel.Children.Add(this.btnStageBack);

            this.txtStageTitle = new TextBlock { FontFamily = this.FontDisplay, Text = "KairoBox", Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, FontSize = 14.5, MaxWidth = 210, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            stageTitlePanel.Children.Add(this.txtStageTitle);
            // The FPS badge and its text are kept in fields so the figure can be updated during
            // play.
            this.stageFpsBadgeWrap = new Border { Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 26, 30, 38)), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 44, 50, 62)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 3, 9, 3), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.txtStageFps = new TextBlock { FontFamily = this.FontDisplay, Text = "60 FPS", Foreground = new System.Windows.Media.SolidColorBrush(this.SwitchFocus), FontWeight = FontWeights.Bold, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            this.stageFpsBadgeWrap.Child = this.txtStageFps;
            stageTitlePanel.Children.Add(this.stageFpsBadgeWrap);
            Grid.SetColumn(stageTitlePanel, 0);
            stageWrapGrid.Children.Add(stageTitlePanel);

            // The stage toolbar scrolls like the tab strip: the wheel moves it 0.9 pixels per unit
            // of Delta, and a drag past 5 pixels moves the offset from the press point without
            // capturing the mouse.
            this.stageToolbarScroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
            this.stageToolbarScroller.PreviewMouseWheel += delegate (object s, MouseWheelEventArgs e) { this.stageToolbarScroller.ScrollToHorizontalOffset(this.stageToolbarScroller.HorizontalOffset - (e.Delta * 0.9)); e.Handled = true; };
            this.stageToolbarScroller.PreviewMouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { this.isDraggingStageBar = true; this.stageBarDragStart = e.GetPosition(this.stageToolbarScroller); this.stageBarStartOffset = this.stageToolbarScroller.HorizontalOffset; };
            this.stageToolbarScroller.PreviewMouseMove += delegate (object s, MouseEventArgs e) { if (isDraggingStageBar && e.LeftButton == MouseButtonState.Pressed) { double df = e.GetPosition(this.stageToolbarScroller).X - this.stageBarDragStart.X; if (Math.Abs(df) > 5) { this.stageToolbarScroller.ScrollToHorizontalOffset(this.stageBarStartOffset - df); } } };
            this.stageToolbarScroller.PreviewMouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e) { this.isDraggingStageBar = false; };

            StackPanel stageToolbarPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            StackPanel tGroup1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            this.btnStagePause = this.CreateStagePodBtn("\uE769", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_Pause") + " (P)");
            this.btnStagePause.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.TogglePause(); });
            tGroup1.Children.Add(this.btnStagePause);

            this.btnStageRewind = this.CreateStagePodBtn("\uE892", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_Rewind"));
            // Rewind runs only while held. The press starts it, and either the release or the
            // pointer leaving stops it. Preview events are used because Button handles the plain
            // left-button press itself for its Click.
            this.btnStageRewind.PreviewMouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { this.StartHoldRewind(); };
            this.btnStageRewind.PreviewMouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e) { this.StopHoldRewind(); };
            this.btnStageRewind.MouseLeave += delegate (object s, MouseEventArgs e) { this.StopHoldRewind(); };
            tGroup1.Children.Add(this.btnStageRewind);

            // The speed button starts labeled 1x. CycleTurbo steps the speed, and its tooltip
            // lists the 1x, 2x and 4x steps.
            this.btnStageSpeed = this.CreateStagePodBtn("", "1x", this.SwitchFocus, System.Windows.Media.Colors.Transparent, "Turbo (1x / 2x / 4x)");
            this.btnStageSpeed.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.CycleTurbo(); });
            tGroup1.Children.Add(this.btnStageSpeed);

            this.btnStageReset = this.CreateStagePodBtn("\uE72C", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_Reset"));
            this.btnStageReset.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                // With the hardware engine active and a game running, a reset is a full restart:
                // the running game is kept in a local, the view returns to the launcher, and
                // LaunchModernDockedEngine starts the same game again. Otherwise host.ResetGame is
                // called when host is set, and the notice shows even when host is null.
                if (this.IsHardwareEngineActive() && this.runningGame != null)
                {
                    GameEntry g = this.runningGame;
                    this.NotifyStage(Loc.T("Msg_Reset"));
                    this.ExitGameplayToLauncher();
                    this.LaunchModernDockedEngine(g);
                }
                else
                {
                    if (this.host != null)
                    {
                        this.host.ResetGame();
                    }
                    this.NotifyStage(Loc.T("Msg_Reset"));
                }
            });
            tGroup1.Children.Add(this.btnStageReset);
            // Each group of stage buttons is put into its own pod by WrapStagePod before it is
            // added to the toolbar.
            stageToolbarPanel.Children.Add(this.WrapStagePod(tGroup1));

            StackPanel tGroup2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            this.btnStageShot = this.CreateStagePodBtn("\uE722", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_ShotF12"));
            this.btnStageShot.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.TakeInstantScreenshot(); });
            tGroup2.Children.Add(this.btnStageShot);

            this.btnStageRec = this.CreateStagePodBtn("\uE7C8", "REC", this.NintendoRed, System.Windows.Media.Colors.Transparent, Loc.T("Btn_RecF9"));
            this.btnStageRec.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ToggleVideoRecording(); });
            tGroup2.Children.Add(this.btnStageRec);

            // The replay button's label shows the 15-second clip length, and the click saves the
            // clip through SaveInstantReplayClip.
            this.btnStageReplay = this.CreateStagePodBtn("\uE81C", "15s", this.SwitchFocus, System.Windows.Media.Colors.Transparent, Loc.L("PS5 Share — Son 15 Saniyəni Saxla (Alt+F12)", "PS5 Share — Save Last 15s Clip (Alt+F12)", "PS5 Share — Son 15sn Klip Kaydet (Alt+F12)", "PS5 Share — Сохранить последние 15 сек (Alt+F12)", "PS5 Share — Guardar últimos 15s (Alt+F12)"));
            this.btnStageReplay.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.SaveInstantReplayClip(); });
            tGroup2.Children.Add(this.btnStageReplay);

            this.btnStageFolder = this.CreateStagePodBtn("\uE8B7", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_Folder"));
            this.btnStageFolder.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.OpenCapturesFolder(); });
            tGroup2.Children.Add(this.btnStageFolder);
            stageToolbarPanel.Children.Add(this.WrapStagePod(tGroup2));

            StackPanel tGroup3 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            this.btnStageSave = this.CreateStagePodBtn("\uE74E", Loc.T("Btn_Save"), System.Windows.Media.Colors.White, this.SonyCobalt, Loc.T("Btn_Save") + " (F5)");
            this.btnStageSave.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.SaveStateSlot(); });
            tGroup3.Children.Add(this.btnStageSave);

            this.btnStageLoad = this.CreateStagePodBtn("\uE8E5", Loc.T("Btn_Load"), System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_Load") + " (F8)");
            this.btnStageLoad.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.LoadStateSlot(); });
            tGroup3.Children.Add(this.btnStageLoad);

            // The slot button starts labeled S1, matching slot 1 in its tooltip.
            // OnStageSlotMenuClick picks the slot.
            this.btnStageSlot = this.CreateStagePodBtn("", "S1 ▾", this.SwitchFocus, System.Windows.Media.Colors.Transparent, Loc.F("Btn_Slot", new object[] { 1 }));
            this.btnStageSlot.Click += new RoutedEventHandler(this.OnStageSlotMenuClick);
            tGroup3.Children.Add(this.btnStageSlot);
            // The save pod is the only pod kept in a field, so that group can be changed as a
            // whole later.
            this.stagePodSaveWrap = this.WrapStagePod(tGroup3);
            stageToolbarPanel.Children.Add(this.stagePodSaveWrap);

            StackPanel tGroup4 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            Button ic = this.CreateStagePodBtn("\uE700", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Menu_Title") + " (F1)");
            ic.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ToggleOverlayMenu(); });
            tGroup4.Children.Add(ic);

            Button id = this.CreateStagePodBtn("\uE8C1", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Menu_Translate"));
            id.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.TriggerLiveScreenTranslation(); });
            // A left click translates the screen once, and a right click toggles the automatic
            // watch instead. The right click is marked handled so it stops here.
            id.MouseRightButtonUp += new MouseButtonEventHandler(delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                this.ToggleAutoTranslateWatch();
            });
            id.ToolTip = Loc.L("Canlı Tərcümə (F2/F9) • Sağ klik: Avtomatik Subtitr Rejimi", "Live Translate (F2/F9) • Right-click: Auto-Watch Subtitles", "Canlı Çeviri (F2/F9) • Sağ tık: Otomatik Altyazı", "Живой перевод (F2/F9) • ПКМ: Авто-субтитры", "Traducción en Vivo (F2/F9) • Clic derecho: Subtítulos Auto");
            tGroup4.Children.Add(id);

            this.btnStageCheats = this.CreateStagePodBtn("\uE945", Loc.T("Btn_Cheats"), System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Dlg_CheatsTitle"));
            this.btnStageCheats.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.OpenCheatsDialog(); });
            tGroup4.Children.Add(this.btnStageCheats);

            this.btnStageControls = this.CreateStagePodBtn("\uE7FC", "", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, Loc.T("Btn_Controls"));
            this.btnStageControls.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.OpenControlsRemapperDialog(); });
            tGroup4.Children.Add(this.btnStageControls);

            // The graphics button's label comes from GetStageGraphicsBadgeText, and its click
            // opens a menu through OnStageGraphicsMenuClick rather than toggling directly.
            this.btnStageFsr = this.CreateStagePodBtn("\uE790", this.GetStageGraphicsBadgeText(), System.Windows.Media.Colors.White, this.SonyCobalt, this.superScaler.DetectedGpuName + " — " + this.superScaler.UpscalerFullTitle);
            this.btnStageFsr.Click += new RoutedEventHandler(OnStageGraphicsMenuClick);
            tGroup4.Children.Add(this.btnStageFsr);

            // The volume button starts labeled 100% and opens the same audio menu as the
            // launcher's mute button.
            this.btnStageVol = this.CreateStagePodBtn("\uE767", "100% ▾", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, "Audio & Output Speaker (M)");
            this.btnStageVol.Click += new RoutedEventHandler(this.OnAudioMenuClick);
            tGroup4.Children.Add(this.btnStageVol);

            this.btnStagePerfHud = this.CreateStagePodBtn("\uE9D9", "HUD", System.Windows.Media.Colors.White, System.Windows.Media.Colors.Transparent, "Performans HUD (F4)");
            this.btnStagePerfHud.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.TogglePerfHud(); });
            tGroup4.Children.Add(this.btnStagePerfHud);

            this.btnStagePowerMode = this.CreateStagePodBtn("\uE945", this.GetPowerModeLabel(this.emulatorPowerMode), this.GetPowerModeColor(this.emulatorPowerMode), System.Windows.Media.Colors.Transparent, "Emulator Power Mode");
            this.btnStagePowerMode.Click += new RoutedEventHandler(this.OnPowerModeMenuClick);
            tGroup4.Children.Add(this.btnStagePowerMode);

            Button fs = this.CreateStagePodBtn("\uE740", "", this.SwitchFocus, System.Windows.Media.Colors.Transparent, "Fullscreen (F11)");
            fs.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ToggleBorderlessFullscreen(); });
            tGroup4.Children.Add(fs);
            stageToolbarPanel.Children.Add(this.WrapStagePod(tGroup4));

            this.stageToolbarScroller.Content = stageToolbarPanel;
            Grid.SetColumn(this.stageToolbarScroller, 1);
            stageWrapGrid.Children.Add(this.stageToolbarScroller);

            StackPanel stageWindowControls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
            // The dark caption buttons behave like the launcher's: minimize, ToggleMaximizeWindow
            // and Close.
            Button gMin = this.CreateDarkCaptionBtn("\uE921", false);
            gMin.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.WindowState = WindowState.Minimized; });

            Button gMax = this.CreateDarkCaptionBtn("\uE922", false);
            gMax.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.ToggleMaximizeWindow(); });

            Button gClose = this.CreateDarkCaptionBtn("\uE8BB", true);
            gClose.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e) { this.Close(); });

            stageWindowControls.Children.Add(gMin);
            stageWindowControls.Children.Add(gMax);
            stageWindowControls.Children.Add(gClose);
            Grid.SetColumn(stageWindowControls, 2);
            stageWrapGrid.Children.Add(stageWindowControls);
            stageHeader.Child = stageWrapGrid;
            Grid.SetRow(stageHeader, 0);
            this.gameplayView.Children.Add(stageHeader);

            // The host only places sharedViewportGrid, which is created elsewhere. A WPF element
            // can have only one parent, so the grid must not already be attached to another parent
            // when this runs.
            this.cinemaViewportHost = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 8, 9, 12)),
                Padding = new Thickness(8),
                Child = this.sharedViewportGrid
            };
            Grid.SetRow(this.cinemaViewportHost, 1);
            this.gameplayView.Children.Add(this.cinemaViewportHost);

            // The gameplay view is added after the launcher, so it draws on top in the shared cell
            // whenever it is visible.
            this.rootContainer.Children.Add(this.launcherView);
            this.rootContainer.Children.Add(this.gameplayView);

            // The overlay layer is built after both views are in the root grid and before the root
            // becomes the window content.
            this.BuildOverlayLayer();

            // The content is assigned last, so the window receives the finished tree in one step.
            this.Content = this.rootContainer;
        }
    }
}
