/*
 * Builds the window's code-made buttons and routes keyboard input. CreateActionBtn assembles a
 * templated button whose content is a horizontal StackPanel of two TextBlocks, glyph first and
 * label second. CreateDarkToolBtn and UpdateToolBtnLabel depend on that two-child layout. The
 * caption builders make fixed-width title-bar buttons with hover colouring. OnPreviewKeyDown
 * checks window states in a fixed order (boot splash, app lock, overlay, search box, docked
 * hardware engine), then global hotkeys, then launcher or gameplay keys, and finally passes
 * leftover keys to MapJoypadKey, which writes pressed state into the host's button arrays.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.IO.Compression;

namespace LorvaRen {
    public partial class NexusWindow : Window {
        Button CreateActionBtn(string fluentGlyph, string text, Color bg, Color fg, Color borderCol, double px = 12, double py = 10) {
            var btn = new Button { Cursor = Cursors.Hand, Focusable = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            // An empty or null label makes an icon-only button, which gets its own padding and
            // drops the glyph's right margin.
            bool chromeOnly = string.IsNullOrEmpty(text);
            // Any vertical padding of 7 or less switches to a fixed 32-pixel bar height with zero
            // vertical padding. For example, CreateDarkToolBtn passes py = 6.
            bool compactBar = py <= 7;
            if (compactBar) {
                btn.Height = 32;
                if (chromeOnly)
                    btn.MinWidth = 32;
            }
            // A near-white background (all three channels above 235) means "use the theme".
            // Background, border and hover then come from resource references, so they follow
            // later theme changes instead of freezing a colour.
            bool useThemeChrome = bg.R > 235 && bg.G > 235 && bg.B > 235;
            bool useThemeDanger = useThemeChrome && fg == NintendoRed;
            bool useThemeBorder = useThemeChrome && borderCol == LineSubtle;
            Brush glyphBrush;
            // The order of these checks matters. On themed chrome the danger colour still gives
            // the label the primary ink brush, and only the glyph is tinted red through textBrush.
            if (useThemeDanger)
                glyphBrush = BrushInkPrimary;
            else if (fg == InkPrimary)
                glyphBrush = BrushInkPrimary;
            else if (fg == SonyCobalt)
                glyphBrush = BrushAccent;
            else
                glyphBrush = new SolidColorBrush(fg);
            // Note the assignment: the glyph TextBlock below uses textBrush and the label uses
            // glyphBrush. They differ only in the danger case.
            Brush textBrush = useThemeDanger ? new SolidColorBrush(Color.FromArgb(255, 235, 87, 87)) : glyphBrush;
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            // The name "bd" is the TargetName of every trigger setter below, so it must match
            // them.
            borderFactory.Name = "bd";
            if (useThemeChrome)
                borderFactory.SetResourceReference(Border.BackgroundProperty, "ThemeSurfaceAlt");
            else
                borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(bg));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            if (useThemeBorder)
                borderFactory.SetResourceReference(Border.BorderBrushProperty, "ThemeLine");
            else if ((borderCol.A) > 0)
                borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(borderCol));
            else
                borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // Worked values: defaults px = 12, py = 10 with text give (12, 9, 12, 9), since
            // vertical is max(8, py - 1). A compact text button with px = 10 gives (10, 0, 10, 0).
            // Icon-only uses max(7, px) and py unchanged.
            var tpl = chromeOnly
                ? new Thickness(Math.Max(7, px), compactBar ? 0 : py, Math.Max(7, px), compactBar ? 0 : py)
                : new Thickness(Math.Max(10, px), compactBar ? 0 : Math.Max(8, py - 1), Math.Max(10, px), compactBar ? 0 : Math.Max(8, py - 1));
            borderFactory.SetValue(Border.PaddingProperty, tpl);
            var contentPres = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPres.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPres.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPres);
            template.VisualTree = borderFactory;
            var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            object hoverBg;
            // Hover values are plain objects so that a fixed brush or a DynamicResourceExtension
            // can go into the same Setter.
            if (useThemeDanger)
                hoverBg = new SolidColorBrush(Color.FromArgb(42, 255, 0, 0));
            else if (useThemeChrome)
                hoverBg = new DynamicResourceExtension("ThemeTrack");
            else
                hoverBg = new SolidColorBrush(Color.FromArgb(255, (byte)Math.Min(255, bg.R + 14), (byte)Math.Min(255, bg.G + 14), (byte)Math.Min(255, bg.B + 14)));
            object hoverBorder;
            if (useThemeDanger)
                hoverBorder = new SolidColorBrush(Color.FromArgb(210, 255, 0, 0));
            else if (useThemeChrome)
                hoverBorder = new DynamicResourceExtension("ThemeHoverBorder");
            else
                hoverBorder = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "bd"));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, hoverBorder, "bd"));
            template.Triggers.Add(trigger);
            var pressTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            // The pressed state dims only the border element named "bd" to 86% opacity. It does
            // not recolour it.
            pressTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.86, "bd"));
            template.Triggers.Add(pressTrigger);
            btn.Template = template;
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The glyph is collapsed when empty. Its right margin (6 when compact, 8 otherwise)
            // only appears when both a glyph and a label are present, so icon-only or text-only
            // buttons stay centred.
            var icon = new TextBlock { FontFamily = FontFluent, Text = fluentGlyph ?? "", Foreground = textBrush, FontSize = useThemeDanger ? (compactBar ? 11.5 : 12) : (compactBar ? 12.5 : 13.5), VerticalAlignment = VerticalAlignment.Center, Visibility = string.IsNullOrEmpty(fluentGlyph) ? Visibility.Collapsed : Visibility.Visible, Margin = (!chromeOnly && !string.IsNullOrEmpty(fluentGlyph)) ? new Thickness(0, 0, compactBar ? 6 : 8, 0) : new Thickness(0) };
            var txt = new TextBlock { FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"), Text = text ?? "", Foreground = glyphBrush, FontWeight = FontWeights.SemiBold, FontSize = compactBar ? 12 : 12.8, VerticalAlignment = VerticalAlignment.Center, Visibility = chromeOnly ? Visibility.Collapsed : Visibility.Visible };
            stack.Children.Add(icon);
            stack.Children.Add(txt);
            // The content must stay a StackPanel with exactly the glyph at index 0 and the label
            // at index 1. CreateDarkToolBtn and UpdateToolBtnLabel find the TextBlocks by those
            // positions.
            btn.Content = stack;
            return btn;
        }

        Button CreateDarkToolBtn(string fluentGlyph, string text, Color bg, Color fg)
        {
            // The tool style always passes py = 6, so every dark tool button takes the compact
            // 32-pixel height, with a fixed dark grey border.
            var b = CreateActionBtn(fluentGlyph, text, bg, fg, Color.FromArgb(255, 48, 52, 62), 10, 6);
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Margin = new Thickness(0, 0, 6, 0);
            var sp = b.Content as StackPanel;
            // This only changes the label when the content still has the expected two children.
            // Any other content is returned untouched.
            if (sp != null && sp.Children.Count == 2 && sp.Children[1] is TextBlock txt) {
                txt.FontSize = 12;
            }
            return b;
        }

        /// <summary>
        /// Relabels a button in place instead of rebuilding it. Null buttons and content that is
        /// not a two-child StackPanel are ignored.
        /// </summary>
        void UpdateToolBtnLabel(Button btn, string glyph, string label)
        {
            if (btn == null) return;
            var sp = btn.Content as StackPanel;
            if (sp != null && sp.Children.Count == 2)
            {
                // The first branch handles content where the glyph sits inside a Border. The
                // second branch matches the two plain TextBlocks that CreateActionBtn produces.
                if (sp.Children[0] is Border iconBorder)
                {
                    // This is a hard cast, so in the Border layout the second child must be a
                    // TextBlock or the call throws.
                    var iconLabel = (TextBlock)sp.Children[1];
                    if (iconBorder.Child is TextBlock iconText)
                        iconText.Text = glyph;
                    bool chromeOnly = string.IsNullOrEmpty(label);
                    iconLabel.Text = label ?? "";
                    iconLabel.Visibility = chromeOnly ? Visibility.Collapsed : Visibility.Visible;
                    // This layout uses an 8-pixel gap between icon and label. The plain-TextBlock
                    // layout below uses 6.
                    iconBorder.Margin = chromeOnly ? new Thickness(0) : new Thickness(0, 0, 8, 0);
                }
                else if (sp.Children[0] is TextBlock tbIcon && sp.Children[1] is TextBlock tbText)
                {
                    tbIcon.Text = glyph ?? "";
                    tbIcon.Visibility = string.IsNullOrEmpty(glyph) ? Visibility.Collapsed : Visibility.Visible;
                    tbText.Text = label ?? "";
                    tbText.Visibility = string.IsNullOrEmpty(label) ? Visibility.Collapsed : Visibility.Visible;
                    // The gap is kept only when both glyph and label are non-empty. With either
                    // one missing, the remaining element sits flush.
                    tbIcon.Margin = (!string.IsNullOrEmpty(glyph) && !string.IsNullOrEmpty(label))
                        ? new Thickness(0, 0, 6, 0)
                        : new Thickness(0);
                }
            }
        }

        /// <summary>Flat caption control matching Windows-style min/max.</summary>
        Button CreateCaptionBtn(string fluentGlyph, bool isClose)
        {
            var iconColor = BrushInkPrimary;
            // Only the width is fixed at 46. No height is set, so the button takes the height its
            // container gives it.
            var btn = new Button
            {
                Width = 46,
                Focusable = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            var template = new ControlTemplate(typeof(Button));
            var closeHoverBg = new SolidColorBrush(NintendoRed);
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "bd";
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var contentPres = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPres.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPres.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPres);
            template.VisualTree = borderFactory;
            var icon = new TextBlock { FontFamily = FontFluent, Text = fluentGlyph, Foreground = iconColor, FontSize = 10.5 };
            var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            // The close button turns NintendoRed on hover. The other caption buttons use the
            // theme's track resource, so they follow theme switches.
            trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                isClose ? (object)closeHoverBg : new DynamicResourceExtension("ThemeTrack"), "bd"));
            template.Triggers.Add(trigger);
            // The template trigger only reaches the border, not the glyph content. So the close
            // button swaps the glyph to white on enter and back to the ink brush on leave through
            // handlers that capture the icon TextBlock.
            if (isClose)
            {
                btn.MouseEnter += (s, e) => { icon.Foreground = Brushes.White; };
                btn.MouseLeave += (s, e) => { icon.Foreground = iconColor; };
            }
            btn.Template = template;
            btn.Content = icon;
            return btn;
        }

        /// <summary>
        /// A dark-only variant of the close button. Its white glyph and red hover are fixed values
        /// with no theme resources, so it keeps the same look under any theme.
        /// </summary>
        Button CreateDarkCaptionCloseBtn()
        {
            var btn = new Button
            {
                Width = 46,
                Focusable = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "bd";
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var contentPres = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPres.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPres.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPres);
            template.VisualTree = borderFactory;
            var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(NintendoRed), "bd"));
            template.Triggers.Add(trigger);
            btn.Template = template;
            btn.Content = new TextBlock { FontFamily = FontFluent, Text = "\uE8BB", Foreground = Brushes.White, FontSize = 10.5 };
            return btn;
        }

        // --- INPUT MAPPING METHODS ---
        void MapJoypadKey(Key k, bool down)
        {
            // With no host, keys are dropped silently, both presses and releases.
            if (host == null) return;
            bool mapped = false;
            // Each of the 12 player-one bindings is checked and every match is written. A key
            // bound to several slots sets all of them. The slot takes the value of down, so a call
            // with false clears it.
            for (int i = 0; i < 12; i++)
                if (keyBindingsP1[i] == k) { host.KeyButtons[i] = down; mapped = true; }
            // Any user binding wins outright. The hard-coded defaults below are only consulted for
            // keys that no binding claims.
            if (mapped) return;
            switch (k)
            {
                case Key.K: host.KeyButtons[0] = down; break;
                case Key.A: host.KeyButtons[6] = down; break;
                case Key.D: host.KeyButtons[7] = down; break;
                // J and Space share one slot, so releasing either clears it even if the other is
                // still held.
                case Key.J: case Key.Space: host.KeyButtons[8] = down; break;
                case Key.W: host.KeyButtons[4] = down; break;
                case Key.S: host.KeyButtons[5] = down; break;
                // These four keys only act when wasdKeyProfile is set. Otherwise they fall through
                // with no effect.
                case Key.I: if (wasdKeyProfile) host.KeyButtons[9] = down; break;
                case Key.Q: if (wasdKeyProfile) host.KeyButtons[10] = down; break;
                case Key.E: if (wasdKeyProfile) host.KeyButtons[11] = down; break;
                case Key.U: if (wasdKeyProfile) host.KeyButtons[1] = down; break;
                // Numpad keys drive the second player's array, so one keyboard can feed both
                // players when no binding claims those keys.
                case Key.NumPad8: host.KeyButtonsP2[4] = down; break;
                case Key.NumPad2: host.KeyButtonsP2[5] = down; break;
                case Key.NumPad4: host.KeyButtonsP2[6] = down; break;
                case Key.NumPad6: host.KeyButtonsP2[7] = down; break;
                case Key.NumPad1: host.KeyButtonsP2[8] = down; break;
                case Key.NumPad3: host.KeyButtonsP2[0] = down; break;
            }
        }

        // --- KEYBOARD INPUT PIPELINE ---
        void OnPreviewKeyDown(object sender, KeyEventArgs e) {
            if (bootSplashOverlay != null) {
                // The delegate is read once into a local before the null check. While the splash
                // is up, every key is consumed whether or not a dismiss action exists.
                var dismiss = dismissBootSplashAction;
                if (dismiss != null)
                    dismiss();
                e.Handled = true;
                return;
            }

            // While the app is locked the event is left unhandled, so the key goes on to normal
            // WPF routing instead of any shortcut here.
            if (appLockActive)
                return;

            if (overlayOpen) {
                // An open overlay takes every key, so no hotkey or joypad mapping below runs while
                // it is shown.
                HandleOverlayKey(e.Key);
                e.Handled = true;
                return;
            }

            // While the library search box has keyboard focus, only Escape is handled: it clears
            // the text and focus. Every other key, including M, + and -, is left unhandled so it
            // reaches the text box as typing.
            if (!inGameplayView &&
                txtLibrarySearch != null &&
                txtLibrarySearch.IsKeyboardFocused)
            {
                if (e.Key == Key.Escape)
                {
                    txtLibrarySearch.Text = "";
                    Keyboard.ClearFocus();
                    e.Handled = true;
                }
                return;
            }

            // With the hardware engine docked in gameplay, only F11, F4 and Alt+Backspace are
            // handled here. Any other key just refocuses the engine and stays unhandled, so it
            // reaches the engine rather than MapJoypadKey.
            if (inGameplayView && IsHardwareEngineActive())
            {
                if (e.Key == Key.F11)
                {
                    ToggleBorderlessFullscreen();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.F4)
                {
                    TogglePerfHud();
                    e.Handled = true;
                    return;
                }
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
                // Alt+Backspace has to be matched this way.
                if (e.Key == Key.System && e.SystemKey == Key.Back)
                {
                    ExitGameplayToLauncher();
                    e.Handled = true;
                    return;
                }
                FocusDockedEngine();
                return;
            }

            // From here down to F11, the hotkeys apply both in the launcher and in gameplay. They
            // run before the launcher navigation keys and before joypad mapping, so these keys can
            // never reach an emulated button.
            if (e.Key == Key.M) {
                ToggleQuickMute();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.OemPlus || e.Key == Key.Add) {
                // Volume moves in steps of 10 in either direction. Key.Add and Key.Subtract cover
                // the numpad keys alongside the main-row plus and minus.
                AdjustVolumeByKey(10);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract) {
                AdjustVolumeByKey(-10);
                e.Handled = true;
                return;
            }
            // Plain F9 is caught here as recording; Shift+F9 goes on to the F2/F9 translation
            // check further down. Alt+F12 arrives as Key.System (F12 in SystemKey), so F12 here
            // leaves it to the Alt+F12 check below.
            if (e.Key == Key.F3 && !inGameplayView) {
                OpenPlayBoxStoreDialog(null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F4) {
                TogglePerfHud();
                e.Handled = true;
                return;
            }
            // Plain F10 arrives in WPF as Key.System with F10 in SystemKey, so both fields are
            // checked.
            if ((e.Key == Key.F10 || e.SystemKey == Key.F10) && inGameplayView) {
                OpenSaveSlotsGallery();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F6) {
                ToggleFsrSuperRes();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F7) {
                ToggleFrameGen2x();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F12) {
                TakeInstantScreenshot();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F9 && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) {
                StartOrToggleRecordingFromAnywhere();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F5) {
                SaveFromAnywhere();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F8) {
                LoadFromAnywhere();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F11) {
                ToggleBorderlessFullscreen();
                e.Handled = true;
                return;
            }

            // In the launcher every remaining key stops here. Keys not listed return unhandled and
            // are never mapped to the joypad.
            if (!inGameplayView) {
                if (e.Key == Key.Q) {
                    CycleFilterTab(-1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.E) {
                    CycleFilterTab(1);
                    e.Handled = true;
                    return;
                }
                // Tab is taken as an activate key here, so WPF's own Tab focus movement does not
                // happen in the launcher.
                if (e.Key == Key.Return || e.Key == Key.Z || e.Key == Key.Tab) {
                    ActivatePadFocusedItem();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.X || e.Key == Key.Escape) {
                    HandlePadMenuBack();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up || e.Key == Key.Down) {
                    MovePadFocusZone(e.Key == Key.Down ? 1 : -1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Left || e.Key == Key.Right) {
                    MovePadFocusHorizontal(e.Key == Key.Right ? 1 : -1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Delete) {
                    RemoveSelectedGameFromLibrary();
                    e.Handled = true;
                }
                return;
            }

            // The remaining checks only run in gameplay, before the joypad mapping at the end. So
            // P, Backspace, Escape and Tab never reach an emulated button.
            if (e.Key == Key.P) {
                TogglePause();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F1 && inGameplayView) {
                ToggleOverlayMenu();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.System && e.SystemKey == Key.F12) {
                SaveInstantReplayClip();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F1) {
                ConsoleSfx.PlayConfirm(host);
                OpenUserGuideDialog();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2 || e.Key == Key.F9) {
                if (!IsHardwareEngineActive()) {
                    // Shift chooses between toggling the automatic translation watch and a single
                    // on-demand translation.
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        ToggleAutoTranslateWatch();
                    else
                        TriggerLiveScreenTranslation();
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.Back) {
                // Only the press starts the rewind. This handler contains nothing that stops it.
                StartHoldRewind();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape) {
                // Escape in fullscreen only leaves fullscreen. A second Escape then exits to the
                // launcher.
                if (isBorderlessFullscreen) {
                    ToggleBorderlessFullscreen();
                    e.Handled = true;
                    return;
                }
                ExitGameplayToLauncher();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab) {
                ExitGameplayToLauncher();
                e.Handled = true;
                return;
            }

            // Leftover gameplay keys are sent to the joypad as pressed. Arrows and Space are also
            // marked handled, so WPF does not move focus, scroll or click a focused control with
            // them. Other mapped keys stay unhandled.
            MapJoypadKey(e.Key, true);
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Space) e.Handled = true;
        }
    }
}
