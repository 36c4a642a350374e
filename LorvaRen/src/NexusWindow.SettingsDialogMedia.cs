/*
 * Builds and drives the media and personalization rows of the settings dialog. It covers the
 * saved-file chips for boot sounds, videos and images, pickers that copy a chosen file into
 * saves/media_library and make it active, and handlers for accent color, user name, voice
 * greeting, app password and avatar. The setters generally write a field on owner, call
 * owner.SavePersonalizationSettings, then repaint their own subtitle or control. The pickers and
 * the hex handler also run every action in refreshAllSettingPills. Picking a video clears the
 * image path and picking an image clears the video path, so only one of the two stays set after a
 * pick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace LorvaRen
{
    /* =================================================================== */
    /* ============================ APP WINDOW =========================== */
    /* =================================================================== */
    public partial class NexusWindow : Window
    {
        private sealed partial class SettingsDialogState
        {
            /// <summary>
            /// Rebuilds chipsPanel from the files in saves/media_library/subFolder under
            /// owner.baseDir. There is one chip per file, and the chip whose full path matches
            /// getActivePath() is drawn highlighted. Clicking a chip passes its path to
            /// onSelectFile. Clicking its ✕ deletes the file. Both clicks then call
            /// refreshMediaChips with the same four arguments.
            /// </summary>
            public void soundsChoose(string subFolder, WrapPanel chipsPanel, Func<string> getActivePath, Action<string> onSelectFile)
            {
                // Clearing first means repeated calls never stack duplicate chips.
                chipsPanel.Children.Clear();
                string dir = Path.Combine(owner.baseDir, "saves", "media_library", subFolder);
                // Creation errors are swallowed; if the folder cannot exist, GetFiles below fails
                // too, files stays empty and the panel collapses.
                try { Directory.CreateDirectory(dir); } catch { }

                // A null from getActivePath is turned into "" so the string checks below never see
                // null.
                string active = getActivePath() ?? "";
                if (!string.IsNullOrWhiteSpace(active) && File.Exists(active))
                {
                    string parent = Path.GetDirectoryName(active) ?? "";
                    // Both sides drop trailing backslashes before the case-insensitive compare, so
                    // "...\sounds\" and "...\sounds" count as the same folder.
                    string tr = parent.TrimEnd('\\');
                    if (!string.Equals(tr, dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        // Adopt external file into library so chips look/behave consistently.
                        try
                        {
                            // A selected file from outside the library is copied in, and the copy
                            // becomes the selection and the path used for highlighting. If the
                            // copy throws, active keeps the outside path and no chip is
                            // highlighted.
                            string copied = copyToMediaLibrary(active, subFolder);
                            onSelectFile(copied);
                            active = copied;
                        }
                        catch { }
                    }
                }

                string[] files = new string[0];
                try { files = Directory.GetFiles(dir); } catch { }
                // With no files the panel is collapsed rather than left as an empty strip.
                chipsPanel.Visibility = files.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

                foreach (string capFile in files)
                {
                    // The blank check must come first because Path.GetFullPath throws on an empty
                    // or whitespace string. Example: active "" gives isAct false for every file
                    // without calling GetFullPath.
                    bool isAct = !string.IsNullOrWhiteSpace(active) && string.Equals(Path.GetFullPath(active), Path.GetFullPath(capFile), StringComparison.OrdinalIgnoreCase);

                    // Chip = [filename][ ✕ ] — full inner Border is clickable; ✕ deletes the saved item.
                    StackPanel inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    // The file name is capped at 170 pixels wide and cut with an ellipsis. The
                    // active chip gets semibold white text, the others a grey tone.
                    TextBlock fileLbl = new TextBlock
                    {
                        Text = Path.GetFileName(capFile),
                        FontSize = 11,
                        FontWeight = isAct ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = isAct ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 178, 188, 206)),
                        MaxWidth = 170,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    TextBlock deleteLbl = new TextBlock
                    {
                        Text = "  ✕",
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Color.FromArgb(255, 120, 130, 148)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = Cursors.Hand,
                        ToolTip = StoreL("Siyahıdan sil", "Remove from saved", "Listeden sil", "Удалить", "Eliminar")
                    };
                    inner.Children.Add(fileLbl);
                    inner.Children.Add(deleteLbl);

                    // The whole Border is the click target for selecting. Its background and
                    // border switch to the active colors, using owner.NintendoRed for the border,
                    // when isAct is true.
                    Border chipWrap = new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(9, 4, 8, 4),
                        Margin = new Thickness(0, 4, 6, 0),
                        Background = new SolidColorBrush(isAct ? Color.FromArgb(255, 24, 16, 18) : Color.FromArgb(255, 12, 15, 22)),
                        BorderBrush = new SolidColorBrush(isAct ? owner.NintendoRed : Color.FromArgb(255, 32, 38, 50)),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand,
                        Child = inner
                    };

                    // Each chip's handlers capture that iteration's capFile and isAct, so every ✕
                    // deletes only its own file.
                    deleteLbl.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                    {
                        // The ✕ sits inside chipWrap, and MouseLeftButtonUp bubbles. Marking it
                        // handled keeps the chip's select handler from also firing on the same
                        // click.
                        e.Handled = true;
                        try
                        {
                            // For the active item, playback is stopped before the delete, and
                            // afterwards the selection is set to "". Deleting an inactive chip
                            // leaves the selection alone.
                            if (isAct) { ConsoleSfx.StopCustomBootSound(); }
                            File.Delete(capFile);
                            if (isAct) { onSelectFile(""); }
                        }
                        catch { }
                        // This runs even when the delete threw, so the panel always reflects what
                        // is on disk afterwards.
                        refreshMediaChips(subFolder, chipsPanel, getActivePath, onSelectFile);
                    };

                    chipWrap.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                    {
                        e.Handled = true;
                        // The selection setter runs before the rebuild, so the rebuild reads the
                        // new active path and moves the highlight to this chip.
                        onSelectFile(capFile);
                        refreshMediaChips(subFolder, chipsPanel, getActivePath, onSelectFile);
                    };

                    chipsPanel.Children.Add(chipWrap);
                }
            }

            /// <summary>
            /// Lets the user pick an audio file and validates its length. It copies the file into
            /// the "sounds" library, makes it the enabled boot sound, saves, refreshes the subtitle
            /// and pills, then plays the boot sound.
            /// </summary>
            public void openCustomBootSoundPickerFlow()
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = StoreL("Özəl Açılış Səsi Seçin", "Choose Custom Boot Sound", "Özel Açılış Sesi Seçin", "Выберите звук запуска", "Elegir Sonido de Inicio"),
                    Filter = "Audio Files (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma"
                };
                // A cancelled dialog, or a name that no longer exists on disk, ends the flow with
                // nothing changed.
                if (!dlg.ShowDialog().GetValueOrDefault() || !File.Exists(dlg.FileName)) { return; }

                double dur;
                // A failed probe or a length of 0.05 seconds or less is rejected with a toast. For
                // example, a probe result of 0.04 s is refused, while 0.06 s continues.
                if (!ConsoleSfx.ProbeAudioDurationSeconds(dlg.FileName, out dur) || dur <= 0.05)
                {
                    owner.ShowPs5Toast(StoreL("Səs oxunmadı", "Invalid Audio", "Ses okunamadı", "Ошибка аудио", "Audio inválido"), StoreL("Dəstəklənən MP3 / WAV faylı seçin", "Please select a valid MP3 or WAV file", "Geçerli bir MP3 veya WAV dosyası seçin", "Выберите корректный MP3 или WAV файл", "Elige un archivo MP3 o WAV válido"));
                    return;
                }

                // Any exception from the copy or the later steps is shown as a toast with its
                // message. Fields set before the throw keep their new values.
                try
                {
                    ConsoleSfx.StopCustomBootSound();
                    string copiedPath = copyToMediaLibrary(dlg.FileName, "sounds");
                    owner.customBootSoundPath = copiedPath;
                    owner.bootSoundEnabled = true;
                    owner.SavePersonalizationSettings();
                    // The subtitle shows the picked file's original name, not the library copy's
                    // name. InvariantCulture keeps the decimal point, so 3.25 s with a limit of 5
                    // reads "intro.mp3 (3.3s)  •  Limit: 5s" in any locale.
                    bootSfxSub.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1:0.0}s)  •  {2}: {3}s", Path.GetFileName(dlg.FileName), dur, StoreL("Limit", "Limit", "Limit", "Лимит", "Límite"), owner.customBootSoundLimitSeconds);
                    foreach (Action refresh in refreshAllSettingPills) { refresh(); }
                    ConsoleSfx.PlayBoot(true);
                }
                catch (Exception ex)
                {
                    owner.ShowPs5Toast(StoreL("Səs dəyişdirilmədi", "Audio Copy Failed", "Ses değiştirilemedi", "Ошибка сохранения", "Error al guardar"), ex.Message);
                }
            }

            /// <summary>
            /// Clears the custom sound path, stops any playing custom sound, saves, and plays the
            /// boot sound again. bootSoundEnabled is left as it was.
            /// </summary>
            private void handleSoundReset()
            {
                ConsoleSfx.StopCustomBootSound();
                owner.customBootSoundPath = "";
                owner.SavePersonalizationSettings();
                bootSfxSub.Text = getBootSfxSubText();
                ConsoleSfx.PlayBoot(true);
            }

            /// <summary>
            /// Fills bootSfxSavedWrap with the saved sound chips, with owner.customBootSoundPath
            /// marking the active one.
            /// </summary>
            public void bootSfxPopulateSaved()
            {
                // This uses SelectBootSound as the selection setter for sound chips, in the same way the video
                // and image versions below use SelectBootVideo and SelectBootImage.
                refreshMediaChips("sounds", bootSfxSavedWrap, () => owner.customBootSoundPath, SelectBootSound);
            }

            /// <summary>
            /// Maps the current limit in seconds to its index in bootLimitPresets. A value that is
            /// not in the array falls back to index 1 instead of returning -1.
            /// </summary>
            private int bootSfxLimitPresetIdx()
            {
                int i = Array.IndexOf(bootLimitPresets, owner.customBootSoundLimitSeconds);
                return i < 0 ? 1 : i;
            }

            private void applyBootSfxLimitPreset(int idx)
            {
                // The index is clamped into the array first. With 4 presets, idx -2 picks index 0
                // and idx 9 picks index 3, so a bad index never throws.
                owner.customBootSoundLimitSeconds = bootLimitPresets[Math.Max(0, Math.Min(bootLimitPresets.Length - 1, idx))];
                owner.SavePersonalizationSettings();
                bootSfxSub.Text = getBootSfxSubText();
            }

            private void applyBootSfxContinueMode(int idx)
            {
                // Only index 1 turns continue-after-limit on; 0 or any other index turns it off.
                owner.customBootSoundContinueAfterLimit = idx == 1;
                owner.SavePersonalizationSettings();
                bootSfxSub.Text = getBootSfxSubText();
            }

            /// <summary>
            /// Lets the user pick a video and rejects it when its probed length is over
            /// MaxCustomBootVideoSeconds. Otherwise it copies the file into the "videos" library,
            /// makes it the boot splash, and shows the splash overlay as a preview.
            /// </summary>
            public void openCustomBootVideoPickerFlow()
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = StoreL("Özəl Açılış Videosu Seçin (Maks. 1 dəqiqə)", "Choose Custom Startup Video (Max 1 minute)", "Özel Açılış Videosu Seçin (Maks. 1 dakika)", "Выберите видео запуска (Макс. 1 мин)", "Elegir Video de Inicio (Máx. 1 min)"),
                    Filter = "Video Files (*.mp4;*.wmv;*.mov;*.avi;*.mkv)|*.mp4;*.wmv;*.mov;*.avi;*.mkv"
                };
                if (!dlg.ShowDialog().GetValueOrDefault() || !File.Exists(dlg.FileName)) { return; }

                double dur = 0;
                // The length check only applies when the probe succeeds. If probing fails, the
                // file is accepted with dur reported as unknown.
                if (ConsoleSfx.ProbeAudioDurationSeconds(dlg.FileName, out dur) && dur > MaxCustomBootVideoSeconds)
                {
                    owner.ShowPs5Toast(StoreL("Müddət limiti (Maks. 1 dəq / 60s)", "Too Long (Max 1 min / 60s)", "Süre Limiti (Maks. 1 dk / 60sn)", "Лимит времени (Макс. 1 мин)", "Demasiado largo (Máx. 1 min)"), string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}s > 60.0s", dur));
                    return;
                }

                try
                {
                    string copiedPath = copyToMediaLibrary(dlg.FileName, "videos");
                    owner.customBootVideoPath = copiedPath;
                    // Setting a video clears the image path, so the two splash choices never both
                    // stay set from a pick.
                    owner.customBootImagePath = "";
                    owner.bootSplashEnabled = true;
                    owner.SavePersonalizationSettings();
                    // A duration above 0.2 s is shown, e.g. "clip.mp4 (42.0s)". When the probe
                    // failed or gave a tiny value, the subtitle says the file is active instead.
                    bootVidSub.Text = dur > 0.2
                        ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1:0.0}s)", Path.GetFileName(dlg.FileName), dur)
                        : Path.GetFileName(dlg.FileName) + "  •  " + StoreL("Aktivdir", "Active", "Aktif", "Активно", "Activo");
                    foreach (Action refresh in refreshAllSettingPills) { refresh(); }
                    owner.ShowBootSplashOverlay(true);
                }
                catch (Exception ex)
                {
                    owner.ShowPs5Toast(StoreL("Video yüklənmədi", "Video Copy Failed", "Video yüklenemedi", "Ошибка видео", "Error al guardar"), ex.Message);
                }
            }

            /// <summary>
            /// Clears only the video path and shows the built-in splash text. The image path and
            /// bootSplashEnabled are untouched.
            /// </summary>
            private void handleVideoReset()
            {
                owner.customBootVideoPath = "";
                owner.SavePersonalizationSettings();
                bootVidSub.Text = StoreL("Daxili PS5 animasiyası aktivdir • Öz açılış videonuzu seçə bilərsiniz (maks. 1 dəq)", "Built-in PS5 splash • Pick your own MP4/WMV/MOV/AVI (max 1 min)", "Dahili PS5 açılışı aktif • Kendi videonuzu seçin (maks. 1 dk)", "Встроенная заставка • Выберите своё видео (макс. 1 мин)", "Intro integrada • Elige tu video (máx. 1 min)");
            }

            public void bootVidPopulateSaved()
            {
                refreshMediaChips("videos", bootVidSavedWrap, () => owner.customBootVideoPath, SelectBootVideo);
            }

            /// <summary>
            /// Same flow as the video picker, but for images into the "images" library, with no
            /// duration check.
            /// </summary>
            public void openCustomBootImagePickerFlow()
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = StoreL("Özəl Açılış Şəkli Seçin", "Choose Custom Startup Image", "Özel Açılış Görseli Seçin", "Выберите изображение запуска", "Elegir Imagen de Inicio"),
                    Filter = "Image Files (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
                };
                if (!dlg.ShowDialog().GetValueOrDefault() || !File.Exists(dlg.FileName)) { return; }

                try
                {
                    string copiedPath = copyToMediaLibrary(dlg.FileName, "images");
                    owner.customBootImagePath = copiedPath;
                    // An image pick clears the video path. The video subtitle is reset to the
                    // built-in text so it no longer names the old video.
                    owner.customBootVideoPath = "";
                    owner.bootSplashEnabled = true;
                    owner.SavePersonalizationSettings();
                    bootImgSub.Text = Path.GetFileName(dlg.FileName) + "  •  " + StoreL("Aktivdir", "Active", "Aktif", "Активно", "Activo");
                    bootVidSub.Text = StoreL("Daxili PS5 animasiyası aktivdir • Öz açılış videonuzu seçə bilərsiniz (maks. 1 dəq)", "Built-in PS5 splash • Pick your own MP4/WMV/MOV/AVI (max 1 min)", "Dahili PS5 açılışı aktif • Kendi videonuzu seçin (maks. 1 dk)", "Встроенная заставка • Выберите своё видео (макс. 1 мин)", "Intro integrada • Elige tu video (máx. 1 min)");
                    foreach (Action refresh in refreshAllSettingPills) { refresh(); }
                    owner.ShowBootSplashOverlay(true);
                }
                catch (Exception ex)
                {
                    owner.ShowPs5Toast(StoreL("Şəkil yüklənmədi", "Image Copy Failed", "Görsel yüklenemedi", "Ошибка фото", "Error al guardar"), ex.Message);
                }
            }

            /// <summary>
            /// Clears only the image path and sets the subtitle from getBootImgSubText.
            /// </summary>
            private void handleImageReset()
            {
                owner.customBootImagePath = "";
                owner.SavePersonalizationSettings();
                bootImgSub.Text = getBootImgSubText();
            }

            public void bootImgPopulateSaved()
            {
                refreshMediaChips("images", bootImgSavedWrap, () => owner.customBootImagePath, SelectBootImage);
            }

            /// <summary>
            /// Builds one custom-sound card and adds it to sp. The SoundCardState context holds the card's
            /// state so that the Choose and Default chip handlers (ChooseSound and ResetSound) can reach setPath,
            /// previewAct and the subtitle block. getPath is read only once, here, to set the first
            /// subtitle.
            /// </summary>
            private void buildCustomSoundCard(string cardTitle, string defaultSub, string saveBaseName, Func<string> getPath, Action<string> setPath, Action previewAct)
            {
                // The card's state lives in a SoundCardState object instead of in lambdas. The
                // Choose and Default chip handlers are methods on it that read these fields.
                SoundCardState cardCtx = new SoundCardState();
                cardCtx.settings = this;
                cardCtx.cardTitle = cardTitle;
                cardCtx.defaultSub = defaultSub;
                cardCtx.saveBaseName = saveBaseName;
                cardCtx.setPath = setPath;
                cardCtx.previewAct = previewAct;

                Border card = new Border { CornerRadius=new CornerRadius(10), Background=new LinearGradientBrush(Color.FromArgb(255,19,25,38),Color.FromArgb(255,14,19,30),new Point(0,0),new Point(0,1)), BorderBrush=new SolidColorBrush(Color.FromArgb(44,255,255,255)), BorderThickness=new Thickness(1), Padding=new Thickness(15,10,15,10), Margin=new Thickness(0,0,4,8) };
                DockPanel dp = new DockPanel();

                string cur = getPath();
                // When the current path is set and the file exists, the subtitle shows its name
                // with the fixed 1.5 s hint. Otherwise it shows defaultSub.
                cardCtx.cSub = new TextBlock {
                    Text = (!string.IsNullOrWhiteSpace(cur) && File.Exists(cur)) ? (Path.GetFileName(cur) + "  •  " + StoreL("Maks. 1.5 san","Max 1.5s","Maks. 1.5sn","Макс. 1.5 сек","Máx. 1.5s")) : cardCtx.defaultSub,
                    FontSize=11, Foreground=new SolidColorBrush(Color.FromArgb(255,134,150,178)), Margin=new Thickness(0,2,0,0)
                };

                StackPanel actions = new StackPanel { Orientation=Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center };
                actions.Children.Add(makeGlassChip("\uE8D6", StoreL("Səs Seç", "Choose", "Ses Seç", "Выбрать", "Elegir"), cardCtx.ChooseSound));
                Border resBtn = makeGlassChip("\uE711", StoreL("Sıfırla", "Default", "Sıfırla", "Сброс", "Restablecer"), cardCtx.ResetSound);
                resBtn.Margin=new Thickness(6,0,0,0);
                actions.Children.Add(resBtn);
                // The actions panel is docked right and added before the label panel. The
                // DockPanel's last child fills the rest, so the label takes the remaining width.
                DockPanel.SetDock(actions, Dock.Right);
                dp.Children.Add(actions);

                StackPanel lbl = new StackPanel { VerticalAlignment=VerticalAlignment.Center };
                lbl.Children.Add(new TextBlock { FontFamily=owner.FontDisplay,Text=cardCtx.cardTitle,FontSize=13,FontWeight=FontWeights.Bold,Foreground=Brushes.White });
                lbl.Children.Add(cardCtx.cSub);
                dp.Children.Add(lbl);
                card.Child=dp;
                sp.Children.Add(card);
            }

            /// <summary>
            /// idx must be a valid index into volSteps; it is not clamped here. Only the field on
            /// owner changes, and nothing is saved.
            /// </summary>
            private void applyVolumeStep(int idx)
            {
                owner.sfxVolumePercent = volSteps[idx];
            }

            /// <summary>
            /// Redraws the ring around each accent swatch. swRings is indexed in step with presets,
            /// so it must have at least as many entries.
            /// </summary>
            private void paintAccentSwatches()
            {
                for (int i = 0; i < presets.Length; i++)
                {
                    bool isSel = owner.accentPreset == presets[i].Item1;
                    // Only the swatch whose Item1 equals owner.accentPreset gets a colored ring
                    // (Item4) and a soft glow (Item3). All others get a transparent ring and no
                    // effect.
                    swRings[i].BorderBrush = isSel ? new SolidColorBrush(presets[i].Item4) : Brushes.Transparent;
                    swRings[i].Effect = isSel ? new DropShadowEffect { Color = presets[i].Item3, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.65 } : null;
                }
            }

            /// <summary>
            /// Runs on every edit of the hex box. When the text parses as a color, it becomes the
            /// custom accent, is saved, and the theme, nav tabs, game shelf, swatches and pills are
            /// rebuilt.
            /// </summary>
            public void onHexTextChanged(object s, TextChangedEventArgs e)
            {
                string hex = (tbHex.Text ?? "").Trim();
                Color parsed;
                // Partial or invalid text such as "#FF8" returns early, leaving the previous
                // accent in place until the text parses.
                if (!TryParseHexColor(hex, out parsed)) { return; }

                // Stored hex is normalized to a leading '#' and upper case, so "ff8800" and
                // "#ff8800" are both saved as "#FF8800".
                owner.customAccentHex = hex.StartsWith("#") ? hex.ToUpperInvariant() : "#" + hex.ToUpperInvariant();
                owner.accentPreset = "CUSTOM";
                hexWrap.BorderBrush = new SolidColorBrush(parsed);
                owner.SavePersonalizationSettings();
                owner.ApplyThemeBrushes();
                // Theme brushes are applied before the nav tabs and game shelf are rebuilt, so the
                // rebuilt controls pick up the new accent.
                owner.RebuildNavTabs();
                owner.RebuildGameShelf();
                paintSwatches();
                foreach (Action refresh in refreshAllSettingPills) { refresh(); }
            }

            /// <summary>
            /// Each keystroke saves the trimmed name, refreshes the profile avatar, and calls
            /// syncVoiceGreetGate when that delegate has been set.
            /// </summary>
            public void onUserNameTextChanged(object s, TextChangedEventArgs e)
            {
                owner.userDisplayName = tbUser.Text.Trim();
                owner.SavePersonalizationSettings();
                owner.RefreshProfileAvatarUI();
                if (syncVoiceGreetGate != null) { syncVoiceGreetGate(); }
            }

            /// <summary>
            /// Highlights the name box border with the accent glow color while it has focus.
            /// </summary>
            private void onUserNameGotFocus(object s, RoutedEventArgs e)
            {
                tbWrap.BorderBrush = new SolidColorBrush(owner.GetAccentGlowColor());
            }

            public void onUserNameLostFocus(object s, RoutedEventArgs e)
            {
                tbWrap.BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255));
                // The greeting cache is warmed only when focus leaves a non-blank name, not on
                // every keystroke.
                if (!string.IsNullOrWhiteSpace(owner.userDisplayName))
                {
                    ConsoleSfx.PrewarmVoiceGreetingCache(owner.baseDir, owner.userDisplayName, Loc.Current);
                }
            }

            /// <summary>
            /// Shows the persona label for the current voice gender value in the current language.
            /// </summary>
            public void paintVoiceGender()
            {
                vgGenderTxt.Text = ConsoleSfx.GetVoicePersonaLabel(Loc.Current, owner.bootVoiceGender);
            }

            public void onVoiceGenderClick(object s, MouseButtonEventArgs e)
            {
                // Cycles the gender value through 0, 1 and 2, e.g. 2 becomes (2 + 1) % 3 = 0. It
                // then saves, repaints, and speaks the greeting as a preview.
                owner.bootVoiceGender = (owner.bootVoiceGender + 1) % 3;
                owner.SavePersonalizationSettings();
                paintVgGender();
                owner.TrySpeakStartupVoiceGreeting(true);
            }

            /// <summary>
            /// Colors the ON/OFF pill from bootVoiceGreetingEnabled. ON uses the accent color at
            /// alpha 235 with a glow border, and OFF uses a dark fill.
            /// </summary>
            private void paintVoiceGreetToggle()
            {
                bool isOn = owner.bootVoiceGreetingEnabled;
                Color accent = owner.GetAccentPrimaryColor();
                vgTogglePill.Background = new SolidColorBrush(isOn ? Color.FromArgb(235, accent.R, accent.G, accent.B) : Color.FromArgb(255, 24, 30, 44));
                vgTogglePill.BorderBrush = new SolidColorBrush(isOn ? owner.GetAccentGlowColor() : Color.FromArgb(65, 255, 255, 255));
                vgToggleTxt.Foreground = isOn ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 150, 165, 192));
                vgToggleTxt.Text = isOn ? StoreL("Aktiv", "ON", "Açık", "ВКЛ", "ON") : StoreL("Bağlı", "OFF", "Kapalı", "ВЫКЛ", "OFF");
            }

            /// <summary>
            /// Flips the greeting flag, saves, repaints the pill and plays the confirm sound.
            /// </summary>
            private void onVoiceGreetToggleClick(object s, MouseButtonEventArgs e)
            {
                owner.bootVoiceGreetingEnabled = !owner.bootVoiceGreetingEnabled;
                owner.SavePersonalizationSettings();
                paintVgToggle();
                ConsoleSfx.PlayConfirm(owner.host);
            }

            public void syncVoiceGreetCard()
            {
                // The gate tests the sanitized spoken name. A name that sanitizes to blank
                // disables the card even when the raw text box is not empty.
                bool hasName = !string.IsNullOrWhiteSpace(ConsoleSfx.SanitizeSpokenUserName(owner.userDisplayName));
                voiceGreetCard.IsEnabled = hasName;
                // A disabled card is dimmed to 45% opacity. The subtitle then explains that a
                // username is needed instead of quoting the greeting.
                voiceGreetCard.Opacity = hasName ? 1 : 0.45;
                voiceGreetSub.Text = hasName
                    ? "«" + ConsoleSfx.GetGreetingDisplaySentence(owner.userDisplayName, Loc.Current) + "»"
                    : StoreL("İstifadəçi adı yazıldıqdan sonra aktivləşir", "Activates once a username is entered above", "Yukarıya kullanıcı adı yazıldıktan sonra aktifleşir", "Активируется после ввода имени пользователя", "Se activa al escribir un nombre de usuario");
                paintVgToggle();
            }

            /// <summary>
            /// Reads whether a password hash is set and updates the lock subtitle text and color to
            /// match.
            /// </summary>
            private void paintLockStatus()
            {
                bool hasPw = !string.IsNullOrWhiteSpace(owner.appPasswordHash);
                lockSub.Text = hasPw
                    ? StoreL("Şifrə aktivdir • Açılışda tələb olunur", "Password active • Required on launch", "Şifre aktif • Açılışta istenir", "Пароль включён • Запрашивается при запуске", "Contraseña activa • Requerida al iniciar")
                    : StoreL("Şifrə təyin edilməyib • İstəsəniz kilid qoya bilərsiniz", "No password set • Optional app lock", "Şifre ayarlanmadı • İsteğe bağlı kilit", "Пароль не задан • Необязательная блокировка", "Sin contraseña • Bloqueo opcional");
                lockSub.Foreground = new SolidColorBrush(hasPw ? Color.FromArgb(255, 76, 226, 162) : Color.FromArgb(255, 134, 150, 178));
                // The remove and lock-now buttons are shown only when a password exists. Either
                // may be null and is then skipped.
                if (btnRemoveLock != null) { btnRemoveLock.Visibility = hasPw ? Visibility.Visible : Visibility.Collapsed; }
                if (btnLockNow != null) { btnLockNow.Visibility = hasPw ? Visibility.Visible : Visibility.Collapsed; }
            }

            /// <summary>
            /// Opens a borderless modal owned by the settings dialog for setting, changing or
            /// removing the app password. Its fields and buttons live on a PasswordModalState. The
            /// height follows the mode: 230 for remove-only, 330 to change an existing password,
            /// and 280 to set a new one.
            /// </summary>
            public void openPasswordModal(bool isRemoveOnly)
            {
                PasswordModalState modal = new PasswordModalState();
                modal.settings = this;
                modal.isRemoveOnly = isRemoveOnly;
                modal.hasPw = !string.IsNullOrWhiteSpace(owner.appPasswordHash);
                modal.pwDlg = new Window
                {
                    Width = 380,
                    Height = modal.isRemoveOnly ? 230 : modal.hasPw ? 330 : 280,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = dlg,
                    Background = Brushes.Black,
                    Foreground = Brushes.White
                };
                Border frame = new Border { Background = Brushes.Black, BorderBrush = new SolidColorBrush(Color.FromArgb(255, 28, 32, 42)), BorderThickness = new Thickness(1), Padding = new Thickness(20) };
                modal.pSp = new StackPanel();
                modal.pSp.Children.Add(new TextBlock
                {
                    FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
                    Text = modal.isRemoveOnly
                        ? StoreL("Şifrəni Sil", "Remove Password", "Şifreyi Kaldır", "Удалить пароль", "Quitar Contraseña")
                        : modal.hasPw
                            ? StoreL("Şifrəni Dəyiş", "Change Password", "Şifreyi Değiştir", "Изменить пароль", "Cambiar Contraseña")
                            : StoreL("Yeni Şifrə Qoy", "Set App Password", "Şifre Belirle", "Установить пароль", "Establecer Contraseña"),
                    FontSize = 15.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 12)
                });

                Func<string, PasswordBox> makePwField = modal.AddPasswordField;
                // The current-password field appears only when a password exists. Remove-only mode
                // leaves out both new-password fields, and the handlers in PasswordModalState must accept null for
                // any field not shown.
                modal.pbCur = modal.hasPw ? makePwField(StoreL("Cari şifrə", "Current password", "Mevcut şifre", "Текущий пароль", "Contraseña actual")) : null;
                modal.pbNew = !modal.isRemoveOnly ? makePwField(StoreL("Yeni şifrə", "New password", "Yeni şifre", "Новый пароль", "Nueva contraseña")) : null;
                modal.pbConf = !modal.isRemoveOnly ? makePwField(StoreL("Yeni şifrə (təkrar)", "Confirm password", "Şifreyi onayla", "Повторите пароль", "Confirmar contraseña")) : null;

                // The error line starts collapsed and sits above the buttons, so the Confirm
                // handler can show a message there.
                modal.pErr = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(owner.NintendoRed), Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
                modal.pSp.Children.Add(modal.pErr);

                StackPanel btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                Border cancelBtn = makeGlassChip("", StoreL("Ləğv et", "Cancel", "İptal", "Отмена", "Cancelar"), modal.Cancel);
                // The OK chip is labelled Remove in remove-only mode and Save otherwise. Both
                // labels call modal.Confirm.
                Border okBtn = makeGlassChip("", modal.isRemoveOnly ? StoreL("Sil", "Remove", "Kaldır", "Удалить", "Quitar") : StoreL("Yadda saxla", "Save", "Kaydet", "Сохранить", "Guardar"), modal.Confirm);
                okBtn.Margin = new Thickness(8, 0, 0, 0);
                btnRow.Children.Add(cancelBtn);
                btnRow.Children.Add(okBtn);
                modal.pSp.Children.Add(btnRow);

                frame.Child = modal.pSp;
                modal.pwDlg.Content = frame;
                // The pad's BACK and OK act on this modal, not on the settings dialog behind it.
                Action<string> prevPad = owner.activeModalPadHandler;
                owner.activeModalPadHandler = cmd => { if (cmd == "BACK") modal.Cancel(); else if (cmd == "OK") modal.Confirm(); };
                // Restoring on Closed puts the previous pad handler back however the modal closes,
                // whether by Cancel, Confirm or anything else.
                modal.pwDlg.Closed += (s, e) => owner.activeModalPadHandler = prevPad;
                // ShowDialog blocks here until the modal closes.
                modal.pwDlg.ShowDialog();
            }

            private void onChangePasswordClick()
            {
                openPwModal(false);
            }

            /// <summary>
            /// Closes the settings dialog first, then shows the app lock overlay.
            /// </summary>
            private void onLockNowClick()
            {
                dlg.Close();
                owner.ShowAppLockOverlay();
            }

            private void onRemovePasswordClick()
            {
                openPwModal(true);
            }

            /// <summary>
            /// Highlights the avatar whose id equals owner.profileAvatarId with the accent glow on
            /// its border and a translucent glow fill. Every other avatar gets a faint border and a
            /// dark fill.
            /// </summary>
            private void paintAvatarButtons()
            {
                Color glow = owner.GetAccentGlowColor();
                foreach (Tuple<int, Border> av in avBtns)
                {
                    bool isSel = owner.profileAvatarId == av.Item1;
                    av.Item2.BorderBrush = isSel ? new SolidColorBrush(glow) : new SolidColorBrush(Color.FromArgb(45, 255, 255, 255));
                    av.Item2.Background = isSel ? new SolidColorBrush(Color.FromArgb(65, glow.R, glow.G, glow.B)) : new SolidColorBrush(Color.FromArgb(255, 10, 14, 24));
                }
            }

            /// <summary>
            /// The avatar buttons are repainted only when the custom pick reports success.
            /// </summary>
            public void onPickCustomAvatarClick()
            {
                if (owner.PickCustomProfileAvatar()) { paintAvs(); }
            }
        }
    }
}
