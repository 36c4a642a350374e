/*
 * Builds a borderless modal dialog of core video and quality options in code. The dialog has two
 * kinds of rows: on/off cards made by makeCoreToggle through argCheck, and buttons from argCombo
 * that cycle through a list of labels. Each row reads its current value from a getter. On click it
 * calls the setter and then q.ApplyAndSaveQuality, so every change takes effect and is saved at
 * once. While the dialog is open it takes over the shared group focus setter/clearer and
 * activeModalPadHandler, and its Closed handlers put back the values held before. Escape, Enter,
 * pad BACK/OK and the close glyph all simply close it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Builds and shows the modal core-settings dialog. Every control writes the core* settings
        /// and applies and saves them (core_settings.cfg) as it changes, so there is no apply or
        /// cancel step; closing only restores the previous handlers.
        /// </summary>
        private void OpenCoreSettingsDialog()
        {
            // The comma-separated list lets WPF fall back to Segoe UI when the Variable Display
            // face is not installed; this font is used for the title and is also kept in q.
            var head = new FontFamily("Segoe UI Variable Display, Segoe UI");
            // With WindowStyle.None there is no system title bar, so dragging is done by the
            // header handler and closing by the dlgClose glyph below.
            var dlg = new Window
            {
                Title = StoreL("Nüvə Video & Keyfiyyət Ayarları", "Core Video & Quality Settings", "Çekirdek Video & Kalite Ayarları", "Настройки видео и качества ядер", "Ajustes de Video y Calidad de Núcleos"),
                Width = 660, Height = 540,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, ResizeMode = ResizeMode.NoResize,
                Background = Brushes.Black, Foreground = Brushes.White, FontFamily = FontBody,
            };
            var rootBorder = new Border
            {
                Background = Brushes.Black, BorderBrush = new SolidColorBrush(Color.FromArgb(255,24,28,36)), BorderThickness = new Thickness(1), Padding = new Thickness(22, 18, 22, 18)
            };
            var sp = new StackPanel();
            // q carries the dialog, the panel and the head font to the helpers that apply, save
            // and map the NDS layout; its ndsVals is filled in later, just before the NDS combo is
            // built.
            var q = new CoreSettingsDialogState { owner = this, dlg = dlg, sp = sp, coreHeadFont = head };
            var dlgHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // DragMove only works while the left button is down, which is why it is called from
            // MouseLeftButtonDown on the header.
            dlgHeader.MouseLeftButtonDown += (ss, ee) => dlg.DragMove();
            var dlgTitleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            dlgTitleRow.Children.Add(new Border { Width = 3, Height = 18, CornerRadius = new CornerRadius(1.5), Background = new SolidColorBrush(NintendoRed), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            dlgTitleRow.Children.Add(new TextBlock
            {
                FontFamily = head, Text = StoreL("Nüvə Video & Keyfiyyət Ayarları", "Core Video & Quality Settings", "Çekirdek Video & Kalite Ayarları", "Настройки видео и качества ядер", "Ajustes de Video y Calidad de Núcleos"),
                FontSize = 16.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            });
            var dlgClose = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromArgb(255,16,19,26)), BorderBrush = new SolidColorBrush(Color.FromArgb(255,34,40,52)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text="\uE8BB", FontSize=10.5, Foreground=Brushes.White, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center }
            };
            dlgClose.MouseLeftButtonDown += (ss, ee) => dlg.Close();
            // The close box is docked right and added first; with the DockPanel's default
            // last-child fill, the title row added after it takes the remaining width.
            DockPanel.SetDock(dlgClose, Dock.Right);
            dlgHeader.Children.Add(dlgClose);
            dlgHeader.Children.Add(dlgTitleRow);
            sp.Children.Add(dlgHeader);
            sp.Children.Add(new TextBlock
            {
                Text       = StoreL("PS1, PSP, N64, Dreamcast, NDS və GBA daxili nüvələrinin qrafika və vibrasiya parametrləri. Dəyişikliklər dərhal tətbiq olunur.",
                                "Internal graphics & rumble settings for PS1, PSP, N64, Dreamcast, NDS & GBA cores. Changes apply immediately.",
                                "PS1, PSP, N64, Dreamcast, NDS ve GBA dahili çekirdek grafik ve titreşim ayarları. Anında uygulanır.",
                                "Внутренние настройки графики и вибрации для PS1, PSP, N64, Dreamcast, NDS и GBA. Применяются сразу.",
                                "Ajustes internos de gráficos y vibración para PS1, PSP, N64, Dreamcast, NDS y GBA. Se aplican al instante."),
                Foreground = new SolidColorBrush(Color.FromArgb(255,114,124,142)), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // Builds one toggle card. isOn supplies the starting state. onClick receives each new
            // state; when it is null the card is display-only, with no hand cursor, no click
            // handler and the "Running" caption.
            Func<Func<bool>, Action<bool>, Action, Border> makeCoreToggle = null!;
            makeCoreToggle = (isOn, onClick, onActivate) =>
            {
                // Each card keeps its own copy of the state: isOn is read only once, so a change
                // made elsewhere while the dialog is open is not shown.
                bool on = false;
                var msg      = new TextBlock { FontFamily = FontBody, FontSize = 12.5, FontWeight = FontWeights.SemiBold };
                var thumb    = new Border { Width = 13, Height = 13, CornerRadius = new CornerRadius(6.5), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(1.5, 0, 0, 0) };
                var shell    = new Border { Width = 28, Height = 16, CornerRadius = new CornerRadius(8), Child = thumb };
                var stateLbl = new TextBlock { FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize = 10.5, FontWeight = FontWeights.Bold, Width = 22, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Color.FromArgb(255,150,160,178)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

                // The first Refresh runs before the card is created, so the null check skips the
                // card colours on that pass and the card keeps the colours it was constructed
                // with.
                Border? card = null;

                void Refresh()
                {
                    // The caption depends only on whether the card is clickable, not on the
                    // current on/off state.
                    msg!.Text = onClick != null ? StoreL("Aktiv", "Active", "Aktif", "Вкл", "Activa") : StoreL("İşləyir", "Running", "Çalışıyor", "Работает", "Funcionando");
                    if (card != null)
                    {
                        card.Background = on ? new SolidColorBrush(Color.FromArgb(255,13,18,27)) : new SolidColorBrush(Color.FromArgb(255,17,21,30));
                        card.BorderBrush = on ? new SolidColorBrush(Color.FromArgb(255,52,80,118)) : new SolidColorBrush(Color.FromArgb(255,29,33,42));
                    }
                    msg!.Foreground = on ? new SolidColorBrush(Color.FromArgb(255,180,196,220)) : new SolidColorBrush(Color.FromArgb(255,114,124,142));
                    shell!.Background = on ? new SolidColorBrush(Color.FromArgb(255,14,31,51)) : new SolidColorBrush(Color.FromArgb(255,21,26,36));
                    shell.BorderBrush = on ? new SolidColorBrush(Color.FromArgb(255,51,80,118)) : new SolidColorBrush(Color.FromArgb(255,34,40,52));
                    shell.BorderThickness = new Thickness(1);
                    thumb!.Background = on ? new SolidColorBrush(Color.FromArgb(255,204,224,255)) : new SolidColorBrush(Color.FromArgb(255,117,127,144));
                    // The thumb moves by alignment rather than by offset; the 1.5 margin is kept
                    // on whichever side the thumb sits, so it never touches the track edge.
                    thumb.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                    thumb.Margin = new Thickness(on ? 0 : 1.5, 0, on ? 1.5 : 0, 0);
                    stateLbl!.Text = on ? StoreL("Aç", "On", "Aç", "Вкл", "Sí") : StoreL("Ka", "Off", "Ka", "Викл", "No");
                    stateLbl.Foreground = on ? new SolidColorBrush(Color.FromArgb(255,160,196,255)) : new SolidColorBrush(Color.FromArgb(255,150,160,178));
                }
                
                on = isOn!();
                Refresh();
                
                // Column 0 is an empty star column, so the auto-sized column 1 holding caption,
                // label and switch is pushed to the right edge of the card.
                var topRow = new Grid();
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var msgP = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
                // The switch docks right, the On/Off label takes the default left dock, and the
                // caption, added last, fills the space between them.
                DockPanel.SetDock(shell, Dock.Right);
                msgP.Children.Add(shell); msgP.Children.Add(stateLbl); msgP.Children.Add(msg);
                Grid.SetColumn(msgP, 1);
                topRow.Children.Add(msgP);

                card = new Border { Background = new SolidColorBrush(Color.FromArgb(255,17,21,30)), BorderBrush = new SolidColorBrush(Color.FromArgb(255,29,33,42)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 0, 12), Child = topRow };

                if (onClick != null)
                {
                    card.Cursor = Cursors.Hand;
                    // The order is flip, then notify, then redraw, so onClick always receives the
                    // new value and the visuals match what was stored.
                    card.MouseLeftButtonDown += (dd, ee) => { on = !on; onClick!(on); Refresh(); };
                }
                return card;
            };

            // Adds a bold heading and a toggle below it. The toggle stores the value through onSet
            // and then applies and saves all quality settings.
            Action<string, string, Func<bool>, Action<bool>> argCheck = (t, note, isOn, onSet) =>
            {
                sp.Children.Add(new TextBlock { FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize=11.5, FontWeight=FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(255,184,192,205)), Text=t, Margin=new Thickness(0,0,0,6) });
                sp.Children.Add(makeCoreToggle(isOn, v => { onSet(v); q.ApplyAndSaveQuality(); }, null!));
            };

            // The values are captured once here, before any combo replaces them, so every combo's
            // Closed handler restores the same pre-dialog pair.
            Action? grpSetterBefore = _grpFocusSetter; Action? grpClearerBefore = _grpFocusClearer;
            Action<string, string, string[], Func<int>, Action<int>> argCombo = (t, note, vals, getIdx, setIdx) =>
            {
                // Tracks hover highlight only; the option value itself lives behind getIdx and
                // setIdx.
                bool focused = false;
                var lbl  = new TextBlock { FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize=11.5, FontWeight=FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(255,184,192,205)), Text=t, Margin=new Thickness(0,0,0,6) };
                var row  = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,14) };
                var btn = new Border
                {
                    Height=34, CornerRadius=new CornerRadius(7), Width=160, Cursor=Cursors.Hand,
                    Background = new SolidColorBrush(Color.FromArgb(255,17,21,30)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255,29,33,42)),
                    BorderThickness = new Thickness(1),
                };
                var btnText = new TextBlock { VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(12,0,12,0), FontFamily=FontBody, FontSize=11.5, Foreground = new SolidColorBrush(Color.FromArgb(255,184,192,205)) };
                var arrow = new TextBlock { Text = "⌄", FontFamily=new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize=13, Foreground=Brushes.White, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(8,0,6,0) };
                var inner = new Grid();
                inner.Children.Add(btnText);
                DockPanel.SetDock(arrow, Dock.Right);
                inner.Children.Add(arrow);
                btn.Child = inner;
                void Refresh()
                {
                    // Precondition: getIdx must return 0..vals.Length-1, or the indexer throws;
                    // the labels are shown strictly by position.
                    btnText.Text = vals![getIdx()];
                    btn.Background = focused ? new SolidColorBrush(Color.FromArgb(255,36,63,104)) : new SolidColorBrush(Color.FromArgb(255,17,21,30));
                    btn.BorderBrush = focused ? new SolidColorBrush(Color.FromArgb(255,92,132,204)) : new SolidColorBrush(Color.FromArgb(255,29,33,42));
                    btn.BorderThickness = new Thickness(focused ? 2 : 1);
                }
                Refresh();
                btn.MouseLeftButtonDown += (_, _2) =>
                {
                    // Clicking moves to the next label and wraps around. With the four resolution
                    // labels, index 3 becomes (3+1)%4 = 0, back to "1x Native"; with the two
                    // widescreen labels it alternates 0, 1, 0.
                    int next = (getIdx() + 1) % vals!.Length;
                    setIdx(next);
                    // Applying happens before Refresh, so the button text is read back through
                    // getIdx after the setter has run.
                    q.ApplyAndSaveQuality();
                    Refresh();
                };
                row.Children.Add(btn);
                sp.Children.Add(lbl);
                sp.Children.Add(row);
                // These two actions are both the hover highlight and the shared group focus hooks,
                // so pad focus and mouse hover look the same.
                Action setC = () => { focused = true;  Refresh(); };
                Action clrC = () => { focused = false; Refresh(); };
                MouseEventHandler onHov = (s, e) => setC();
                MouseEventHandler onVac = (s, e) => clrC();
                btn.MouseEnter += onHov;
                btn.MouseLeave += onVac;
                // Each combo replaces the shared group focus setter and clearer, so after
                // building, the last combo created holds them. Each puts back on close the
                // values captured once before any combo was built, so whatever order the Closed
                // handlers run in, the value that was set before the dialog opened remains.
                _grpFocusSetter  = setC; _grpFocusClearer  = clrC;
                // Besides restoring the focus hooks, the handler detaches the hover handlers so
                // the button no longer calls into this combo's Refresh after the dialog is gone.
                dlg.Closed += (ss, ee) => { _grpFocusSetter = grpSetterBefore; _grpFocusClearer = grpClearerBefore; btn.MouseEnter -= onHov; btn.MouseLeave -= onVac; };
            };

            // The label position is the value exchanged with
            // GetResolutionScaleIndex/SetResolutionScaleIndex, so the array order must match the
            // order those methods use.
            argCombo(StoreL("3D Daxili Çözünürlük", "3D Internal Resolution", "3D İç Çözünürlük", "Внутреннее 3D разрешение", "Resolución Interna 3D"), "PSP • Dreamcast • N64", new[] { "1x Native", "2x HD", "3x 1080p", "4x 4K" }, GetResolutionScaleIndex, SetResolutionScaleIndex);

            // These are assigned before argCombo because the combo's first Refresh calls
            // q.GetNdsLayoutIndex right away.
            q.ndsVals = new[] { "top-bottom", "left-right", "hybrid-top", "top" };
            // Layouts are stored as strings and shown by position: ndsVals and the label array
            // must stay in the same order. An unknown or null setting shows as index 0.
            argCombo(StoreL("Nintendo DS Ekran Düzülüşü", "Nintendo DS Screen Layout", "Nintendo DS Ekran Düzeni", "Расположение экранов NDS", "Diseño de Pantallas NDS"), "melonDS Dual-Screen", new[] { StoreL("Alt-Üst", "Vertical", "Dikey", "Вертикал.", "Vertical"), StoreL("Yan-Yana", "Side", "Yan Yana", "Рядом", "Lado"), "Hybrid", StoreL("Tək", "Single", "Tek", "Один", "Única") }, q.GetNdsLayoutIndex, q.SetNdsLayout);

            // This is a toggle rather than a combo, so its value is a bool passed straight to
            // SetPs1Enhanced before the apply-and-save.
            argCheck(StoreL("PS1 HD 3D & Təmiz Tekstura", "PS1 HD 3D & Clean Textures", "PS1 HD 3D & Temiz Doku", "PS1 HD 3D и чёткие текстуры", "PS1 HD 3D y Texturas Limpias"), "PCSX-ReARMed Enhanced + No Dither", GetPs1Enhanced, SetPs1Enhanced);
            argCombo(StoreL("Geniş Ekran (16:9 Widescreen Hack)", "Widescreen Hack (16:9)", "Geniş Ekran (16:9)", "Широкий экран (16:9)", "Pantalla Ancha (16:9)"), "Dreamcast • Nintendo 64", new[] { "4:3 Native", "16:9 Wide" }, GetWidescreenIndex, SetWidescreenIndex);

            argCombo(StoreL("GBA Orijinal LCD Rəng Korreksiyası", "GBA Authentic LCD Color", "GBA Orijinal LCD Renk", "Цветокоррекция LCD GBA", "Color LCD Auténtico GBA"), "mGBA Color Correction", new[] { StoreL("Canlı", "Vibrant", "Canlı", "Яркие", "Vivo"), "LCD" }, GetGbaColorCorrectionIndex, SetGbaColorCorrectionIndex);
            argCheck(StoreL("Kontroller Vibrasiyası (XInput Rumble)", "Controller Vibration (Rumble)", "Kontrolcü Titreşimi (Rumble)", "Вибрация геймпада (Rumble)", "Vibración de Mando (Rumble)"), "PS1 DualShock • N64 Rumble Pak • GBA", GetRumbleEnabled, SetRumbleEnabled);

            // Enter and Escape both just close the dialog, since every change has already been
            // applied and saved.
            dlg.KeyDown += (ss, ee) => { if (ee.Key == Key.Escape || ee.Key == Key.Enter) dlg.Close(); };

            // The pad handler that was active before opening is kept so it can be handed back when
            // the dialog closes.
            var prevH = activeModalPadHandler;
            Action<string> handleCoreNav = t =>
            {
                if (t == "BACK" || t == "OK") dlg.Close();
            };
            activeModalPadHandler = handleCoreNav;
            // The handler is restored only if this dialog's handler is still the active one, so a
            // handler installed by someone else in the meantime is not overwritten.
            dlg.Closed += (ss, ee) => { if (object.ReferenceEquals(activeModalPadHandler, handleCoreNav)) activeModalPadHandler = prevH; };

            rootBorder.Child = sp;
            dlg.Content = rootBorder;
            // ShowDialog blocks until the window closes; the Closed handlers registered above run
            // at that point and undo the handler changes.
            dlg.ShowDialog();
        }
    }
}
