/*
 * Builds and shows a modal dialog for remapping player one's keyboard bindings, and for switching
 * the key preset and the A↔B face-button swap. OpenControlsRemapperDialog builds the whole window
 * in code: a title bar, a card with pad status chips and preset chips, two columns of rebindable
 * keycap rows, and an action bar. Row clicks set two local listening indices, and the window's
 * PreviewKeyDown writes the next key into keyBindingsP1 and saves it. Presets and Reset replace or
 * edit keyBindingsP1 and then repaint every keycap. Every way of closing the dialog ends in the
 * Closed handler, which re-syncs the PS4 input configs.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LorvaRen
{
    public partial class NexusWindow
    {
        /// <summary>
        /// Builds the dialog from scratch on each call and blocks in ShowDialog until it closes.
        /// Its handlers share state through captured locals (listening indices, keycap lists) and
        /// through the fields keyBindingsP1, wasdKeyProfile and swapNintendoFaceButtons.
        /// </summary>
        private void OpenControlsRemapperDialog()
        {
            // The accent colours are read once here, so every brush built below uses the accent
            // that was active when the dialog opened.
            Color accPrim = GetAccentPrimaryColor();
            Color accGlow = GetAccentGlowColor();

            // The window is borderless and transparent, so the rounded dlgBorder with its drop
            // shadow forms the visible frame. Owner plus CenterOwner centres the dialog over this
            // window and keeps it in front of it.
            Window dlg = new Window {
                Title = Loc.T("_controls_title"),
                Width = 740, Height = 650,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                FontFamily = FontBody
            };
            ApplyModernScrollBarStyle(dlg, false);

            // The outer frame is a near-opaque dark vertical gradient with a faint white edge that
            // fades from top to bottom.
            var dlgBorder = new Border {
                CornerRadius = new CornerRadius(14),
                Background = new LinearGradientBrush(
                    Color.FromArgb(252, 13, 17, 26),
                    Color.FromArgb(252, 8, 10, 16),
                    new Point(0, 0), new Point(0, 1)),
                BorderBrush = new LinearGradientBrush(
                    Color.FromArgb(95, 255, 255, 255),
                    Color.FromArgb(24, 255, 255, 255),
                    new Point(0, 0), new Point(0, 1)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect {
                    Color = Colors.Black, BlurRadius = 32, ShadowDepth = 8, Opacity = 0.72
                }
            };

            // Children of this DockPanel dock in the order they are added: title bar on top,
            // hardware card on top, action bar at the bottom, notice on top, and last the scroll
            // viewer, which fills the remaining space.
            var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };

            var titleBar = new DockPanel {
                Margin = new Thickness(0, 0, 0, 14),
                Background = Brushes.Transparent
            };
            // The transparent title bar doubles as the drag handle, because the window has no
            // system chrome.
            titleBar.MouseLeftButtonDown += (s, e) => {
                // DragMove throws if the left button is no longer down when it runs, so the call
                // is guarded by the state check and the exception is swallowed.
                if (e.ButtonState == MouseButtonState.Pressed) { try { dlg.DragMove(); } catch { } }
            };

            var btnCloseX = new Border {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock {
                    FontFamily = FontFluent, Text = "\uE8BB", FontSize = 10.5,
                    Foreground = new SolidColorBrush(Color.FromArgb(220, 220, 230, 245)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            // On hover the close button turns red and drops its border; MouseLeave restores the
            // exact idle brushes it was built with.
            btnCloseX.MouseEnter += (s, e) => { 
                btnCloseX.Background = new SolidColorBrush(Color.FromArgb(220, 210, 42, 62)); 
                btnCloseX.BorderBrush = Brushes.Transparent; 
            };
            btnCloseX.MouseLeave += (s, e) => { 
                btnCloseX.Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)); 
                btnCloseX.BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)); 
            };
            btnCloseX.MouseLeftButtonDown += (s, e) => { 
                // Marking the event handled stops it from bubbling up to the title bar's drag
                // handler, so pressing the close button never starts a window drag.
                e.Handled = true; 
                ConsoleSfx.PlayBack(host); 
                dlg.Close(); 
            };
            // Docking the close button to the right before adding the title stack lets the title
            // stack fill the rest of the bar.
            DockPanel.SetDock(btnCloseX, Dock.Right);
            titleBar.Children.Add(btnCloseX);

            var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The icon tile uses a diagonal gradient from translucent accent glow to accent
            // primary, matching the current theme.
            var keysIconBox = new Border {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 12, 0),
                Background = new LinearGradientBrush(
                    Color.FromArgb(80, accGlow.R, accGlow.G, accGlow.B),
                    Color.FromArgb(40, accPrim.R, accPrim.G, accPrim.B),
                    new Point(0, 0), new Point(1, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, accGlow.R, accGlow.G, accGlow.B)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock {
                    FontFamily = FontFluent, Text = "\uE7FC", FontSize = 16, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            titleStack.Children.Add(keysIconBox);
            var titleWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleWrap.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = Loc.T("_controls_title"), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            titleWrap.Children.Add(new TextBlock {
                Text = Loc.L("Klaviatura düymələrini dəyişin və ya pult profilini seçin", "Customize keyboard bindings or switch gamepad layout", "Klavye tuşlarını özelleştirin veya kontrolcü profilini seçin", "Настройте клавиши или профиль геймпада", "Personaliza las teclas o cambia el perfil del mando"),
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 138, 154, 182)),
                Margin = new Thickness(0, 1, 0, 0)
            });
            titleStack.Children.Add(titleWrap);
            titleBar.Children.Add(titleStack);
            DockPanel.SetDock(titleBar, Dock.Top);
            root.Children.Add(titleBar);

            // Card row: the left side shows one status chip per player port, and the right side
            // holds the preset chips.
            var hwCard = new Border {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(255, 16, 21, 32)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var hwRow = new DockPanel();
            // Both flags are false when host is null, so the chips below show their fallback
            // labels and are never dereferenced through host.
            bool dlg1Pad = host != null && host.HardwareGamepadConnected;
            bool dlg2Pad = host != null && host.HardwareGamepad2Connected;
            // Player one falls back to a localized "Keyboard" label and player two to a fixed
            // "Auto USB/BT" label when no hardware pad is reported for that port.
            string dlgP1Label = dlg1Pad ? host.ConnectedPadLabel : Loc.L("Klaviatura", "Keyboard", "Klavye", "Клавиатура", "Teclado");
            string dlgP2Label = dlg2Pad ? host.ConnectedPad2Label : "Auto USB/BT";
            var hwPadsRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Builds one status chip. A live pad gets a green dot and a green-tinted border;
            // otherwise the dot uses the accent glow and the border is faint white. Long pad
            // labels are cut with an ellipsis at 140 pixels.
            Func<string, string, bool, Border> buildHwChip = (portTag, label, live) => {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new Border {
                    Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush(live ? Color.FromArgb(255, 42, 224, 138) : accGlow)
                });
                sp.Children.Add(new TextBlock {
                    FontFamily = FontDisplay, Text = portTag + " ", FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 152, 168, 196)),
                    VerticalAlignment = VerticalAlignment.Center
                });
                sp.Children.Add(new TextBlock {
                    Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    MaxWidth = 140, TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                });
                return new Border {
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.FromArgb(255, 11, 15, 24)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(live ? (byte)95 : (byte)38, live ? (byte)42 : (byte)255, live ? (byte)224 : (byte)255, live ? (byte)138 : (byte)255)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = sp
                };
            };
            hwPadsRow.Children.Add(buildHwChip("1P", dlgP1Label, dlg1Pad));
            hwPadsRow.Children.Add(buildHwChip("2P", dlgP2Label, dlg2Pad));
            DockPanel.SetDock(hwPadsRow, Dock.Left);
            hwRow.Children.Add(hwPadsRow);

            // Normalizes the bindings before any keycap reads them. A null array, or one shorter
            // than 24 entries, is replaced by the defaults, with every non-None key from the old
            // array copied over by index. For example, an old 20-entry array keeps its 20 custom
            // keys and takes the rest from the defaults. An array with 24 or more entries is used
            // as is.
            if (keyBindingsP1 == null || keyBindingsP1.Length < 24) {
                Key[] defK = LibraryHelper.CreateDefaultP1Keys();
                if (keyBindingsP1 != null) for (int mi = 0; mi < Math.Min(keyBindingsP1.Length, defK.Length); mi++) if (keyBindingsP1[mi] != Key.None) defK[mi] = keyBindingsP1[mi];
                keyBindingsP1 = defK;
            }
            var presetsGroup = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Five parallel row tables of 20 entries each, indexed by row number. btnIds gives the
            // keyBindingsP1 slot for each row, so row 0 ("Move / D-Pad Up") edits slot 4 and row 5
            // ("Circle") edits slot 0. The names, glyphs and colours describe each row.
            int[] btnIds = new int[] { 4, 5, 6, 7, 8, 0, 9, 1, 10, 11, 12, 13, 14, 15, 2, 16, 17, 18, 19, 3 };
            string[] btnNames = new string[] {
                "Move / D-Pad Up", "Move / D-Pad Down", "Move / D-Pad Left", "Move / D-Pad Right",
                "Cross (✕) — Jump", "Circle (○) — Dash/Dodge", "Square (□) — Melee/Use", "Triangle (△) — Special",
                "L1 / LB", "R1 / RB", "L2 Aim (Alt / RMB)", "R2 Shoot (Alt / LMB)", "L3 — Stick Click", "R3 — Lock-On",
                "Touchpad / Select", "Touchpad Left", "Touchpad Right", "Motion Tilt (Sideways)", "Motion Rattle (Shake)", "Options / Start"
            };
            string[] btnGlyphs = new string[] { "↑", "↓", "←", "→", "×", "○", "□", "△", "L1", "R1", "L2", "R2", "L3", "R3", "TP", "TL", "TR", "⟳", "⚡", "▶" };
            Color[] btnColors = new Color[] {
                Color.FromArgb(255, 90, 108, 138), Color.FromArgb(255, 90, 108, 138), Color.FromArgb(255, 90, 108, 138), Color.FromArgb(255, 90, 108, 138),
                Color.FromArgb(255, 72, 154, 245), Color.FromArgb(255, 232, 76, 98), Color.FromArgb(255, 208, 104, 214), Color.FromArgb(255, 42, 202, 148),
                Color.FromArgb(255, 118, 134, 164), Color.FromArgb(255, 118, 134, 164), Color.FromArgb(255, 96, 165, 250), Color.FromArgb(255, 248, 113, 113),
                Color.FromArgb(255, 118, 134, 164), Color.FromArgb(255, 118, 134, 164), Color.FromArgb(255, 56, 189, 248), Color.FromArgb(255, 56, 189, 248),
                Color.FromArgb(255, 56, 189, 248), Color.FromArgb(255, 250, 204, 21), Color.FromArgb(255, 251, 146, 60), Color.FromArgb(255, 148, 163, 184)
            };

            // When a keycap is listening, listeningSlot holds its binding slot and
            // listeningVisualIdx holds its row index. Both are -1 when nothing is listening, and
            // every handler sets or clears them together.
            int listeningSlot = -1;
            int listeningVisualIdx = -1;
            // Keycap borders and texts are added in row order, so a row index from btnIds can be
            // used directly as an index into these lists.
            var keycapBorders = new List<Border>();
            var keycapTexts = new List<TextBlock>();

            // Repaints a single row and ignores indices outside the built rows. In the listening
            // look, the gradient runs from the accent primary to the same colour scaled to 72%, so
            // a red channel of 200 ends at 144. The idle look always re-reads keyBindingsP1
            // through btnIds, so it shows the current key even after the array was replaced.
            Action<int, bool> paintKeycap = (idx, isListening) => {
                if (idx < 0 || idx >= keycapBorders.Count) return;
                var b = keycapBorders[idx];
                var txt = keycapTexts[idx];
                if (isListening) {
                    b.Background = new LinearGradientBrush(Color.FromArgb(255, accPrim.R, accPrim.G, accPrim.B), Color.FromArgb(255, (byte)(accPrim.R * 0.72), (byte)(accPrim.G * 0.72), (byte)(accPrim.B * 0.72)), new Point(0, 0), new Point(0, 1));
                    b.BorderBrush = new SolidColorBrush(accGlow);
                    b.BorderThickness = new Thickness(1.5, 1.5, 1.5, 2.5);
                    b.Effect = new DropShadowEffect { Color = accGlow, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6 };
                    txt.Text = Loc.L("Basın...", "Press key...", "Basın...", "Нажмите...", "Pulsa...");
                    txt.Foreground = Brushes.White;
                } else {
                    b.Background = new LinearGradientBrush(Color.FromArgb(255, 30, 38, 54), Color.FromArgb(255, 20, 26, 38), new Point(0, 0), new Point(0, 1));
                    b.BorderBrush = new SolidColorBrush(Color.FromArgb(62, 255, 255, 255));
                    b.BorderThickness = new Thickness(1, 1, 1, 2.5);
                    b.Effect = null;
                    txt.Text = FormatKeyCapLabel(keyBindingsP1[btnIds[idx]]);
                    txt.Foreground = new SolidColorBrush(Color.FromArgb(255, 236, 242, 252));
                }
            };

            // Repaints every row in the idle look. Callers first clear both listening indices so
            // the state and the visuals agree.
            Action refreshAllCaps = () => {
                for (int ri = 0; ri < btnIds.Length; ri++) paintKeycap(ri, false);
            };

            // Builds a clickable chip whose highlighted or plain look is fixed from the active
            // flag when it is built. The chip plays the confirm sound and then runs onClick when
            // the mouse button is released over it.
            Func<string, bool, Action, Border> presetButton = (txt, active, onClick) => {
                var b = new Border {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 4, 9, 4),
                    Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand,
                    Background = active ?
                        new SolidColorBrush(Color.FromArgb(60, accGlow.R, accGlow.G, accGlow.B)) :
                        new SolidColorBrush(Color.FromArgb(255, 22, 28, 42)),
                    BorderBrush = active ?
                        new SolidColorBrush(accGlow) :
                        new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock {
                        Text = txt, FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 186, 198, 220))
                    }
                };
                b.MouseLeftButtonUp += (s, e) => {
                    ConsoleSfx.PlayConfirm(host);
                    onClick();
                };
                return b;
            };

            // Replaces the bindings with the PC gamer preset and persists them. It also forces
            // both the PS4 input configs and the standalone controller profiles to be rewritten
            // right away, then cancels any pending listen and repaints.
            presetsGroup.Children.Add(presetButton("PC Gamer", true, () => {
                keyBindingsP1 = LibraryHelper.CreatePcGamerP1Keys();
                wasdKeyProfile = true;
                LibraryHelper.SaveKeyBindings(baseDir, keyBindingsP1);
                SavePersonalizationSettings();
                SyncAllPs4InputConfigs(forceOverwrite: true);
                
                string act;
                // The controller profile sync receives the connected pad's label, or an empty
                // label when host is missing, no pad is connected, or the label is null.
                if (host == null || !host.HardwareGamepadConnected) act = "";
                else act = host.ConnectedPadLabel ?? "";
                ControllerBridge.SyncStandaloneControllerProfiles(baseDir, controllerProfiles, act, forceOverwrite: true);
                listeningSlot = -1;
                listeningVisualIdx = -1;
                refreshAllCaps();
            }));
            // Restores the default arrow-key bindings and persists them. The PS4 configs are not
            // synced here; that happens when the dialog closes.
            presetsGroup.Children.Add(presetButton("Arrows", false, () => {
                keyBindingsP1 = LibraryHelper.CreateDefaultP1Keys();
                wasdKeyProfile = false;
                LibraryHelper.SaveKeyBindings(baseDir, keyBindingsP1);
                SavePersonalizationSettings();
                listeningSlot = -1;
                listeningVisualIdx = -1;
                refreshAllCaps();
            }));
            // Edits the current array in place and overwrites only twelve slots. Slots 4 to 7 are
            // the Up/Down/Left/Right rows, and every slot not listed keeps its current key.
            presetsGroup.Children.Add(presetButton("WASD", false, () => {
                keyBindingsP1[4] = Key.W;
                keyBindingsP1[5] = Key.S;
                keyBindingsP1[6] = Key.A;
                keyBindingsP1[7] = Key.D;
                keyBindingsP1[8] = Key.J;
                keyBindingsP1[0] = Key.K;
                keyBindingsP1[9] = Key.I;
                keyBindingsP1[1] = Key.U;
                keyBindingsP1[10] = Key.Q;
                keyBindingsP1[11] = Key.E;
                keyBindingsP1[3] = Key.Return;
                keyBindingsP1[2] = Key.RightShift;
                wasdKeyProfile = true;
                LibraryHelper.SaveKeyBindings(baseDir, keyBindingsP1);
                SavePersonalizationSettings();
                listeningSlot = -1;
                listeningVisualIdx = -1;
                refreshAllCaps();
            }));

            // Declared before it is assigned so that paintSwapChip and the chip's own click
            // handler can both capture it. paintSwapChip returns early until the chip exists.
            Border swapChip = null;
            Action paintSwapChip = () => {
                if (swapChip == null) return;
                // Repaints the swap chip from the swapNintendoFaceButtons field. This is the only
                // chip whose highlight follows its state after it is built.
                swapChip.Background = swapNintendoFaceButtons
                    ? new SolidColorBrush(Color.FromArgb(70, accGlow.R, accGlow.G, accGlow.B))
                    : new SolidColorBrush(Color.FromArgb(255, 22, 28, 42));
                swapChip.BorderBrush = swapNintendoFaceButtons
                    ? new SolidColorBrush(accGlow)
                    : new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
                var label = swapChip.Child as TextBlock;
                if (label != null) {
                    label.Text = "A↔B " + (swapNintendoFaceButtons ? "ON" : "OFF");
                    label.Foreground = swapNintendoFaceButtons
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromArgb(255, 164, 178, 202));
                }
            };
            // Toggles the face-button swap, mirrors the new value to host when there is one,
            // persists it, and repaints the chip to match.
            swapChip = presetButton("A↔B", swapNintendoFaceButtons, () => {
                swapNintendoFaceButtons = !swapNintendoFaceButtons;
                if (host != null) host.SwapNintendoFaceButtons = swapNintendoFaceButtons;
                SavePersonalizationSettings();
                paintSwapChip();
            });
            swapChip.ToolTip = Loc.L("Nintendo oyunları üçün A↔B / X↔Y dəyişimi", "Swap A↔B & X↔Y for Nintendo games on PS/Xbox controllers", "Nintendo oyunları için A↔B / X↔Y değişimi", "Обмен A↔B / X↔Y для игр Nintendo", "Intercambiar A↔B / X↔Y para Nintendo");
            // The first paint replaces the plain "A↔B" text given to presetButton with the ON/OFF
            // label.
            paintSwapChip();
            presetsGroup.Children.Add(swapChip);

            DockPanel.SetDock(presetsGroup, Dock.Right);
            hwRow.Children.Add(presetsGroup);
            hwCard.Child = hwRow;
            DockPanel.SetDock(hwCard, Dock.Top);
            root.Children.Add(hwCard);

            var actionBar = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            var actionBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnReset = new Border {
                Height = 34, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new LinearGradientBrush(Color.FromArgb(255, 28, 35, 50), Color.FromArgb(255, 19, 24, 36), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock {
                    Text = Loc.L("Standarta Qaytar", "Reset Default", "Varsayılana Sıfırla", "Сбросить", "Restablecer"),
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 214, 224, 240)),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            btnReset.MouseEnter += (s, e) => { btnReset.BorderBrush = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)); };
            btnReset.MouseLeave += (s, e) => { btnReset.BorderBrush = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)); };
            // Does the same reset as the Arrows preset, but plays the tick sound instead of the
            // confirm sound.
            btnReset.MouseLeftButtonUp += (s, e) => {
                ConsoleSfx.PlayTick(host);
                keyBindingsP1 = LibraryHelper.CreateDefaultP1Keys();
                wasdKeyProfile = false;
                LibraryHelper.SaveKeyBindings(baseDir, keyBindingsP1);
                SavePersonalizationSettings();
                listeningSlot = -1;
                listeningVisualIdx = -1;
                refreshAllCaps();
            };

            var btnDone = new Border {
                Height = 34, CornerRadius = new CornerRadius(8), Padding = new Thickness(24, 0, 24, 0),
                Background = new LinearGradientBrush(accGlow, accPrim, new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Effect = new DropShadowEffect { Color = accPrim, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.45 },
                Child = new TextBlock {
                    FontFamily = FontDisplay, Text = Loc.L("Tamam", "Done", "Tamam", "Готово", "Listo"), FontSize = 12.5, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
                }
            };
            // Done syncs and then closes. Closing also raises Closed, which syncs again, so this
            // path writes the PS4 configs twice.
            btnDone.MouseLeftButtonUp += (s, e) => { ConsoleSfx.PlayConfirm(host); SyncAllPs4InputConfigs(forceOverwrite: true); dlg.Close(); };
            // Closing by Done, by the X button or by Esc all raise Closed, so the PS4 input
            // configs are force-synced on every exit, including after individual key captures.
            dlg.Closed += (s, e) => { SyncAllPs4InputConfigs(forceOverwrite: true); };
            actionBtns.Children.Add(btnReset);
            actionBtns.Children.Add(btnDone);
            DockPanel.SetDock(actionBtns, Dock.Right);
            actionBar.Children.Add(actionBtns);

            // This hint fills the left part of the action bar, because the buttons were docked
            // right before it was added.
            actionBar.Children.Add(new TextBlock {
                Text = Loc.L("Dəyişmək üçün düyməyə klikləyin • Esc ləğv edir", "Click any keycap to rebind • Esc cancels", "Değiştirmek için tuşa tıklayın • Esc iptal eder", "Нажмите на клавишу для смены • Esc — отмена", "Clic en cualquier tecla para cambiar • Esc cancela"),
                FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 118, 134, 162)),
                VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(actionBar, Dock.Bottom);
            root.Children.Add(actionBar);

            // Two equal star columns separated by a fixed 14-pixel gutter column; the panels go in
            // columns 0 and 2.
            var colsGrid = new Grid();
            colsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            colsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            colsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Builds a column's StackPanel with an upper-cased accent-coloured header as its first
            // child. Keycap rows are appended below the header.
            Func<string, StackPanel> panelBuilder = (cardTitle) => {
                return new StackPanel {
                    Children = {
                        new TextBlock {
                            FontFamily = FontDisplay, Text = cardTitle.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(accGlow), Margin = new Thickness(2, 0, 0, 10)
                        }
                    }
                };
            };

            var leftCategoryPanel = panelBuilder(Loc.L("İstiqamət & Əsas Düymələr", "Direction & Primary", "Yön & Ana Tuşlar", "Направление и основные", "Dirección y Principales"));
            var rightCategoryPanel = panelBuilder(Loc.L("Əməliyyat & Sistem", "Action & System", "Aksiyon & Sistem", "Действия и система", "Acción y Sistema"));

            var leftColPanel = new Border {
                CornerRadius = new CornerRadius(11),
                Background = new LinearGradientBrush(Color.FromArgb(255, 18, 24, 36), Color.FromArgb(255, 13, 17, 27), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 8),
                Child = leftCategoryPanel
            };
            var rightColPanel = new Border {
                CornerRadius = new CornerRadius(11),
                Background = new LinearGradientBrush(Color.FromArgb(255, 18, 24, 36), Color.FromArgb(255, 13, 17, 27), new Point(0, 0), new Point(0, 1)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 8),
                Child = rightCategoryPanel
            };

            Grid.SetColumn(leftColPanel, 0);
            Grid.SetColumn(rightColPanel, 2);
            colsGrid.Children.Add(leftColPanel);
            colsGrid.Children.Add(rightColPanel);

            // Builds one row per btnIds entry. retroId and capIdx are copied into locals so each
            // row's lambdas capture that row's values; capturing the shared loop variable i would
            // give every handler the final value.
            for (int i = 0; i < btnIds.Length; i++) {
                int retroId = btnIds[i];
                int capIdx = i;

                var inputRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

                var capText = new TextBlock {
                    FontFamily = FontDisplay,
                    Text = FormatKeyCapLabel(keyBindingsP1[retroId]),
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };

                var capBorder = new Border {
                    MinWidth = 104, Height = 32,
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(10, 0, 10, 0),
                    Cursor = Cursors.Hand,
                    Child = capText
                };

                // The hover border is skipped on the listening row so it does not overwrite the
                // listening look. MouseLeave repaints idle only for rows that are not listening.
                capBorder.MouseEnter += (s, e) => {
                    if (listeningVisualIdx != capIdx) {
                        capBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(145, accGlow.R, accGlow.G, accGlow.B));
                    }
                };
                capBorder.MouseLeave += (s, e) => {
                    if (listeningVisualIdx != capIdx) paintKeycap(capIdx, false);
                };
                // Starts listening on this row. A different row that was already listening is
                // first repainted idle, so at most one keycap shows "Press key..." at a time.
                // Clicking the listening row again just repaints it.
                capBorder.MouseLeftButtonUp += (s, e) => {
                    if (listeningVisualIdx >= 0 && listeningVisualIdx != capIdx) paintKeycap(listeningVisualIdx, false);
                    ConsoleSfx.PlayTick(host);
                    listeningSlot = retroId;
                    listeningVisualIdx = capIdx;
                    paintKeycap(capIdx, true);
                };

                keycapBorders.Add(capBorder);
                keycapTexts.Add(capText);
                // The first paint comes after both lists are filled for this index, because
                // paintKeycap reads the border and the text from the lists by index.
                paintKeycap(capIdx, false);

                DockPanel.SetDock(capBorder, Dock.Right);
                inputRow.Children.Add(capBorder);

                var leftIconWrap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The glyph tile uses the row colour at low alpha for its fill and border. Its
                // text is the row colour lightened by 40 per channel and clamped, so a red channel
                // of 232 becomes 255 rather than overflowing the byte.
                Color triggerColor = btnColors[i];
                var glyphCircle = new Border {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(0, 0, 10, 0),
                    Background = new SolidColorBrush(Color.FromArgb(38, triggerColor.R, triggerColor.G, triggerColor.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(95, triggerColor.R, triggerColor.G, triggerColor.B)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock {
                        FontFamily = FontDisplay, Text = btnGlyphs[i], FontSize = btnGlyphs[i].Length > 1 ? 10 : 12.5, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromArgb(255, (byte)Math.Min(255, triggerColor.R + 40), (byte)Math.Min(255, triggerColor.G + 40), (byte)Math.Min(255, triggerColor.B + 40))),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                };
                leftIconWrap.Children.Add(glyphCircle);
                leftIconWrap.Children.Add(new TextBlock {
                    Text = btnNames[i],
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 224, 232, 246)), FontSize = 13, FontWeight = FontWeights.Medium,
                    VerticalAlignment = VerticalAlignment.Center
                });
                inputRow.Children.Add(leftIconWrap);

                // Rows 0 to 9 (directions, face buttons, L1 and R1) go in the left column, and
                // rows 10 to 19 go in the right.
                if (i < 10) leftCategoryPanel.Children.Add(inputRow);
                else rightCategoryPanel.Children.Add(inputRow);
            }

            // PreviewKeyDown tunnels from the window, so it sees keys before any focused child can
            // consume them. While a row is listening, Esc cancels the capture. When nothing is
            // listening, Esc closes the dialog.
            dlg.PreviewKeyDown += (s, e) => {
                if (listeningSlot >= 0 && listeningVisualIdx >= 0) {
                    // With Alt held, or for F10, WPF reports Key.System and puts the real key in
                    // SystemKey. Reading SystemKey there lets such keys be bound as themselves.
                    Key k = (e.Key == Key.System) ? e.SystemKey : e.Key;
                    if (k != Key.Escape) {
                        // Any key except Escape is accepted and written to the listening slot. No
                        // other slot is checked for the same key, so two actions can share one
                        // key. The bindings file is saved on every capture.
                        keyBindingsP1[listeningSlot] = k;
                        LibraryHelper.SaveKeyBindings(baseDir, keyBindingsP1);
                        ConsoleSfx.PlayConfirm(host);
                    } else {
                        ConsoleSfx.PlayBack(host);
                    }
                    // The row index is kept before the listening state is cleared, so that row can
                    // still be repainted idle with its new key.
                    int prevVisualIdx = listeningVisualIdx;
                    listeningSlot = -1;
                    listeningVisualIdx = -1;
                    paintKeycap(prevVisualIdx, false);
                    e.Handled = true;
                } else if (e.Key == Key.Escape) {
                    ConsoleSfx.PlayBack(host);
                    dlg.Close();
                    e.Handled = true;
                }
            };

            // Docked at the top after the hardware card, so it sits directly above the keycap
            // columns. Its text wraps to the window width.
            Border subNotice = new Border {
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(255, 14, 20, 32)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock {
                    Text = Loc.L("PS4 PC: E = Qapı Aç (tək klik) / Güc Çək (basılı) • Esc = Oyun Menyusu • Orta Klik / V = R1 • Sol/Sağ Klik = R2/L2 • X/Z = Sprey", "PS4 PC: E = Open Door (tap) / Drain Power (hold) • Esc = Pause Menu • Middle Click / V = R1 • LMB/RMB = R2/L2 • X/Z = Spray", "PS4 PC: E = Kapı Aç / Etkileşim • Esc = Oyun Menüsü • Orta Tık / V = R1 • Sol/Sağ Tık = R2/L2 • X/Z = Sprey", "PS4 ПК: E = Открыть дверь / Взаимодействие • Esc = Меню • СКМ / V = R1 • ЛКМ/ПКМ = R2/L2 • X/Z = Баллончик", "PS4 PC: E = Abrir Puerta / Interactuar • Esc = Menú • Clic Medio / V = R1 • Clic Izq/Der = R2/L2 • X/Z = Spray"),
                    FontSize = 11.2,
                    Foreground = new SolidColorBrush(Color.FromArgb(230, 152, 198, 255)),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            DockPanel.SetDock(subNotice, Dock.Top);
            root.Children.Add(subNotice);

            // Added last, so it fills what is left of the DockPanel. Turning off horizontal
            // scrolling makes the star columns share the available width instead of growing.
            var scroll = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = colsGrid
            };
            root.Children.Add(scroll);

            dlgBorder.Child = root;
            dlg.Content = dlgBorder;
            // ShowDialog is modal and returns only after the dialog closes; by then, Closed has
            // already re-synced the configs.
            dlg.ShowDialog();
        }
    }
}
