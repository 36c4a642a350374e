/*
 * Builds and drives the rows of two settings dialogs: a compact core-quality dialog and a larger
 * settings dialog with search and sections. Each row builder makes a card with a label and hint on
 * the left and a control docked on the right. The control reads its current value through a getter
 * delegate. On click it writes through a setter, applies and saves quality settings on the owner
 * window, repaints itself and calls ConsoleSfx.PlayTick. In the larger dialog, each added card is
 * filed into the current section's group through lastCount and activeSecRef, and the search
 * handler hides cards whose text lacks the query and headers whose section has no hits. Many
 * members are delegates or fields that must be assigned before the builders or handlers run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        private sealed partial class CoreSettingsDialogState
        {
            /// <summary>
            /// Adds one single-choice row to sp: a card with the label and hint on the left and a
            /// strip of option buttons on the right. getIdx supplies the selected index and onPick
            /// stores a new one. Unlike the larger dialog's version, this row is not registered for
            /// external repaint and takes no extra button.
            /// </summary>
            public void AddSegmentRow(string label, string hint, string[] opts, Func<int> getIdx, Action<int> onPick)
            {
                var card = new Border { CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.FromArgb(255,8,9,12)), BorderBrush = new SolidColorBrush(Color.FromArgb(255,22,25,34)), BorderThickness = new Thickness(1), Padding = new Thickness(14,10,14,10), Margin = new Thickness(0,0,0,7) };
                var row = new DockPanel();
                var segshell = new Border { CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromArgb(255,4,5,7)), BorderBrush = new SolidColorBrush(Color.FromArgb(255,24,28,38)), BorderThickness = new Thickness(1), Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Center };
                var segRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var btnRefs = new List<Border>();
                // Restyles every button from getIdx, so a click, or any later call, redraws the
                // strip from the stored value. If the index is outside 0..opts.Length-1, no button
                // is shown as selected.
                Action paint = delegate
                {
                    int a = getIdx();
                    for (int k = 0; k < btnRefs.Count; k++)
                    {
                        bool isA = k == a;
                        btnRefs[k].Background = isA ? new SolidColorBrush(Color.FromArgb(255,22,25,34)) : Brushes.Transparent;
                        btnRefs[k].BorderBrush = new SolidColorBrush(isA ? owner.NintendoRed : System.Windows.Media.Colors.Transparent);
                        TextBlock tbz = (TextBlock)btnRefs[k].Child;
                        tbz.Foreground = isA ? Brushes.White : new SolidColorBrush(Color.FromArgb(255,124,134,152));
                        tbz.FontWeight = isA ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
                    }
                };
                for (int k = 0; k < opts.Length; k++)
                {
                    // C# shares one for-loop variable across iterations, so this copy gives each
                    // handler its own index. Without it, every button would pick opts.Length.
                    int capIdx = k;
                    Border b = new Border { Height = 25, Padding = new Thickness(10,0,10,0), CornerRadius = new CornerRadius(4), Margin = new Thickness(k==0?0:2,0,0,0), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, Child = new TextBlock { Text = opts[k], FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center } };
                    // Hover tinting skips the selected button so its selected background is not
                    // overwritten; MouseLeave restores transparency only for the same unselected
                    // buttons.
                    b.MouseEnter += delegate { if (getIdx() != capIdx) b.Background = new SolidColorBrush(Color.FromArgb(255,16,19,26)); };
                    b.MouseLeave += delegate { if (getIdx() != capIdx) b.Background = Brushes.Transparent; };
                    // onPick runs first, so the apply, save and repaint that follow all see the
                    // new index.
                    b.MouseLeftButtonUp += delegate { onPick(capIdx); owner.ApplyCoreQualitySettings(); owner.SaveCoreQualitySettings(); paint(); ConsoleSfx.PlayTick(owner.host); };
                    btnRefs.Add(b); segRow.Children.Add(b);
                }
                paint();
                segshell.Child = segRow;
                // DockPanel docks children in the order they are added, so the right-docked strip
                // must go in before the label panel, which then fills the remaining width as the
                // last child.
                DockPanel.SetDock(segshell, Dock.Right);
                row.Children.Add(segshell);
                StackPanel lbl = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,12,0) };
                lbl.Children.Add(new TextBlock { FontFamily = coreHeadFont, Text = label, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brushes.White });
                lbl.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255,114,124,142)), Margin = new Thickness(0,2,0,0) });
                row.Children.Add(lbl);
                card.Child = row;
                sp.Children.Add(card);
            }

            /// <summary>
            /// Array.IndexOf returns -1 when the owner's current layout value is not in ndsVals;
            /// Math.Max clamps that to 0, so an unknown value shows the first option as selected.
            /// </summary>
            public int GetNdsLayoutIndex()
            {
                return Math.Max(0, Array.IndexOf(ndsVals, owner.coreNdsLayout));
            }

            /// <summary>
            /// idx must lie within ndsVals; the segment row only passes indexes of its own buttons,
            /// which match ndsVals when the option labels and ndsVals have equal length.
            /// </summary>
            public void SetNdsLayout(int idx)
            {
                owner.coreNdsLayout = ndsVals[idx];
            }

            public void OnDialogKeyDown(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape) dlg.Close();
            }

            public void OnPadCommand(string cmd)
            {
                if (cmd == "BACK") dlg.Close();
            }

            /// <summary>
            /// Restores the previous pad handler only while this dialog's handler is still the
            /// active one, so a handler installed after it is left in place.
            /// </summary>
            public void OnDialogClosed(object s, EventArgs e)
            {
                if (owner.activeModalPadHandler == handleCoreNav) owner.activeModalPadHandler = prevH;
            }

            /// <summary>
            /// Applies first, then saves, the same order the row click handlers use.
            /// </summary>
            public void ApplyAndSaveQuality()
            {
                owner.ApplyCoreQualitySettings();
                owner.SaveCoreQualitySettings();
            }
        }

        private sealed partial class SettingsDialogState
        {
            /// <summary>
            /// The window that the handlers below close or drag; it must be assigned before any of
            /// them runs.
            /// </summary>
            public Window dlg;
            public System.Windows.Controls.TextBox tbSetSearch;
            public System.Windows.Controls.TextBlock setSearchHint;
            public System.Windows.Controls.TextBlock btnClearSetSearch;
            public System.Windows.Controls.Border setSearchWrap;
            public StackPanel sp;
            public System.Windows.Controls.TextBlock txtNoSetMatch;
            public System.Windows.Controls.ScrollViewer sv;
            /// <summary>
            /// DragMove throws InvalidOperationException when the left mouse button is not pressed;
            /// the empty catch ignores that case.
            /// </summary>
            public void OnTitleDrag(object s, MouseButtonEventArgs e)
            {
                try { dlg.DragMove(); } catch { }
            }

            public void OnCloseClick(object s, MouseButtonEventArgs e)
            {
                // Marks the click handled so elements further along the route do not also act on
                // it once the dialog is closing.
                e.Handled = true;
                ConsoleSfx.PlayBack(owner.host);
                dlg.Close();
            }

            public void OnClearSearchClick(object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                // Clearing the text raises TextChanged, which resets the filter when
                // OnSearchTextChanged is attached to that event.
                tbSetSearch.Text = "";
                tbSetSearch.Focus();
            }

            public void OnSearchWrapClick(object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                tbSetSearch.Focus();
            }

            public void OnSearchGotFocus(object s, System.Windows.RoutedEventArgs e)
            {
                setSearchWrap.BorderBrush = new SolidColorBrush(owner.GetAccentGlowColor());
            }

            public void OnSearchLostFocus(object s, System.Windows.RoutedEventArgs e)
            {
                // The unfocused border is white at alpha 52 of 255, a faint outline that replaces
                // the accent glow set on focus.
                setSearchWrap.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(52, 255, 255, 255));
            }

            /// <summary>
            /// Delegate through which CollectText recurses. It must be assigned before CollectText
            /// or OnSearchTextChanged runs, and the walk goes through whatever method it points at.
            /// </summary>
            public Action<DependencyObject, System.Text.StringBuilder> collectTxt;

            /// <summary>
            /// Appends a space and the text of each non-empty TextBlock under node. It stops at
            /// such a TextBlock instead of descending into it. Logical children that are not
            /// DependencyObjects, such as plain strings, are skipped. For example, a card holding
            /// the title "Volume" and the hint "Master level" yields " Volume Master level".
            /// </summary>
            public void CollectText(DependencyObject node, System.Text.StringBuilder sb)
            {
                if (node == null) return;
                if (node is System.Windows.Controls.TextBlock tb && !string.IsNullOrEmpty(tb.Text))
                {
                    sb.Append(' ').Append(tb.Text);
                    return;
                }
                foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(node))
                {
                    if (child is DependencyObject d) collectTxt(d, sb);
                }
            }

            /// <summary>
            /// Filters the cards in sp by a trimmed, lower-cased query. Any TextBlock that is a
            /// direct child of sp is treated as a section header. A header's visibility is only
            /// decided when the next header or the end of the list is reached, once its section's
            /// hit count is known. Example with query "vol": header A, card "Volume" (hit), card
            /// "Theme" (miss), header B, card "Lock" (miss) gives A visible, B collapsed and
            /// totalVis 1.
            /// </summary>
            public void OnSearchTextChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
            {
                string q = (tbSetSearch.Text ?? "").Trim().ToLowerInvariant();
                setSearchHint.Visibility = string.IsNullOrEmpty(q) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                btnClearSetSearch.Visibility = string.IsNullOrEmpty(q) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                System.Windows.Controls.TextBlock curHdr = null;
                int visInSec = 0;
                int totalVis = 0;
                foreach (System.Windows.UIElement u in sp.Children)
                {
                    // The no-match label lives in sp too, but it must not be counted as a card or
                    // taken for a header.
                    if (u == txtNoSetMatch) continue;
                    if (u is System.Windows.Controls.TextBlock t)
                    {
                        if (curHdr != null)
                            curHdr.Visibility = string.IsNullOrEmpty(q) || visInSec > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        curHdr = t;
                        visInSec = 0;
                        continue;
                    }
                    // An empty query shows every card and counts it, so every header stays
                    // visible.
                    if (string.IsNullOrEmpty(q))
                    {
                        u.Visibility = System.Windows.Visibility.Visible;
                        visInSec++;
                        totalVis++;
                        continue;
                    }
                    System.Text.StringBuilder buf = new System.Text.StringBuilder();
                    collectTxt(u, buf);
                    // Both sides are lower-cased invariantly and compared ordinally, so the match
                    // ignores case and does not depend on culture.
                    bool hit = buf.ToString().ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
                    u.Visibility = hit ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (hit) { visInSec++; totalVis++; }
                }
                if (curHdr != null)
                    curHdr.Visibility = string.IsNullOrEmpty(q) || visInSec > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Adds the no-match label as the last child on first use; later calls find it
                // already present.
                if (!sp.Children.Contains(txtNoSetMatch)) sp.Children.Add(txtNoSetMatch);
                txtNoSetMatch.Visibility = !string.IsNullOrEmpty(q) && totalVis == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Jumps back to the top so the first match is in view after the list shrinks or
                // grows.
                sv.ScrollToTop();
            }

            public void OnDialogKeyDown(object s, KeyEventArgs e)
            {
                // Ctrl+F moves focus into the search box and selects its text so typing replaces
                // the old query.
                if (e.Key == Key.F && (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    tbSetSearch.Focus();
                    tbSetSearch.SelectAll();
                    e.Handled = true;
                    return;
                }
                // Escape is consumed only when there is a query to clear; with an empty box the
                // key is left unhandled for other handlers.
                if (e.Key == Key.Escape && !string.IsNullOrEmpty(tbSetSearch.Text))
                {
                    tbSetSearch.Text = "";
                    e.Handled = true;
                }
            }

            /// <summary>
            /// One list per section, indexed by section number; AddSectionHeader puts the header
            /// first in each list, followed by the cards added before the next header.
            /// </summary>
            public List<List<UIElement>> sectionGroups;
            /// <summary>
            /// Only element 0 is used. It holds the current section index, -1 before the first
            /// header, and being an array lets every holder of the reference see updates.
            /// </summary>
            public int[] activeSecRef;
            public int[] activeCatIdx;
            public Action applyCatFilter;

            /// <summary>
            /// Count of sp children already filed into a section; children at this position and
            /// beyond are still unassigned.
            /// </summary>
            public int lastCount;
            public Action syncNewToSection;
            public List<Action> refreshAllSettingPills;
            /// <summary>
            /// Files each child added since lastCount into the current section's group, skipping
            /// the no-match label and children already in the group. With no section yet it returns
            /// without moving lastCount.
            /// </summary>
            public void SyncNewToSection()
            {
                if (activeSecRef[0] < 0) return;
                while (lastCount < sp.Children.Count)
                {
                    UIElement child = sp.Children[lastCount++];
                    if (child != txtNoSetMatch && !sectionGroups[activeSecRef[0]].Contains(child))
                        sectionGroups[activeSecRef[0]].Add(child);
                }
            }

            /// <summary>
            /// Calls syncNewToSection before advancing the index, so cards added since the last
            /// header land in the previous section and not the new one.
            /// </summary>
            public void AddSectionHeader(string secTitle)
            {
                syncNewToSection();
                activeSecRef[0]++;
                while (sectionGroups.Count <= activeSecRef[0]) sectionGroups.Add(new List<UIElement>());
                TextBlock hdr = new TextBlock { FontFamily = owner.FontDisplay, Text = secTitle.ToUpperInvariant(), FontSize = 10.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(255,0,169,224)), Margin = new Thickness(2,6,0,8) };
                sp.Children.Add(hdr);
                sectionGroups[activeSecRef[0]].Add(hdr);
                // Moves lastCount past the header, so the next sync starts with the first card
                // after it. Children added before the first header are skipped this way and join
                // no group.
                lastCount = sp.Children.Count;
            }

            public Func<string, string, Action, Border> makeGlassChip;
            /// <summary>
            /// Adds an on/off switch row with an optional extra element after the switch. getVal
            /// reads the state and onSet stores it.
            /// </summary>
            public void AddToggleRow(string label, string hint, Func<bool> getVal, Action<bool> onSet, UIElement extraBtn)
            {
                var card = new Border { CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.FromArgb(255,13,17,25)), BorderBrush = new SolidColorBrush(Color.FromArgb(255,26,33,46)), BorderThickness = new Thickness(1), Padding = new Thickness(14,10,14,10), Margin = new Thickness(0,0,4,7) };
                var row = new DockPanel();
                var rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Border track = new Border { Width = 46, Height = 24, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
                // The knob's offset is 22 when on. The track's inner width is 46 minus two 1-pixel
                // borders, or 44. The 18-wide knob starts at margin 2, so at offset 22 it spans 24
                // to 42, leaving 2 on the right to match the left gap.
                var tx = new System.Windows.Media.TranslateTransform(getVal() ? 22 : 0, 0);
                Border knob = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2,0,0,0), RenderTransform = tx, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 5, ShadowDepth = 1, Opacity = 0.45 } };
                track.Child = knob;
                // Redraws the track colors and knob position from getVal. With anim true the knob
                // slides over 170 ms with a cubic ease-out; with false it jumps.
                Action<bool> paintTog = delegate(bool anim)
                {
                    bool on = getVal();
                    track.Background = new SolidColorBrush(on ? Color.FromArgb(255,0,169,224) : Color.FromArgb(255,22,25,34));
                    track.BorderBrush = new SolidColorBrush(on ? Color.FromArgb(255,0,169,224) : Color.FromArgb(255,36,40,48));
                    if (anim) { DoubleAnimation a2 = new DoubleAnimation { To = on ? 22 : 0, Duration = TimeSpan.FromMilliseconds(170), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } }; tx.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, a2); }
                    else tx.X = on ? 22 : 0;
                };
                paintTog(false);
                // Registers an unanimated repaint so a caller can resync every row from stored
                // values through refreshAllSettingPills.
                refreshAllSettingPills.Add(delegate { paintTog(false); });
                // Toggles the stored value from what getVal reports at click time, applies and
                // saves it, then animates to the resulting state.
                track.MouseLeftButtonUp += delegate { onSet(!getVal()); owner.ApplyCoreQualitySettings(); owner.SaveCoreQualitySettings(); paintTog(true); ConsoleSfx.PlayTick(owner.host); };
                rightPanel.Children.Add(track);
                // A null extraBtn is allowed and simply leaves the switch alone in the right-hand
                // panel.
                if (extraBtn != null) rightPanel.Children.Add(extraBtn);
                DockPanel.SetDock(rightPanel, Dock.Right);
                row.Children.Add(rightPanel);
                StackPanel lbl = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,12,0) };
                lbl.Children.Add(new TextBlock { FontFamily = owner.FontDisplay, Text = label, FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White });
                lbl.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255,134,150,178)), Margin = new Thickness(0,2,0,0) });
                row.Children.Add(lbl);
                card.Child = row;
                sp.Children.Add(card);
            }

            /// <summary>
            /// Same single-choice row as the core dialog's builder, with larger styling, an
            /// optional extra element after the option strip, and registration of its repaint in
            /// refreshAllSettingPills.
            /// </summary>
            public void AddSegmentRow(string label, string hint, string[] opts, Func<int> getIdx, Action<int> onPick, UIElement extraBtn)
            {
                var card = new Border { CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.FromArgb(255,13,17,25)), BorderBrush = new SolidColorBrush(Color.FromArgb(255,26,33,46)), BorderThickness = new Thickness(1), Padding = new Thickness(14,10,14,10), Margin = new Thickness(0,0,4,7) };
                DockPanel row = new DockPanel();
                var rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var segshell = new Border { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(255,9,13,22)), BorderBrush = new SolidColorBrush(Color.FromArgb(36,255,255,255)), BorderThickness = new Thickness(1), Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Center };
                var segRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var btnRefs = new List<Border>();
                Action paint = delegate
                {
                    int a = getIdx();
                    for (int k = 0; k < btnRefs.Count; k++)
                    {
                        bool isA = k == a;
                        btnRefs[k].Background = isA ? new SolidColorBrush(Color.FromArgb(255,22,25,34)) : Brushes.Transparent;
                        btnRefs[k].BorderBrush = new SolidColorBrush(isA ? owner.NintendoRed : System.Windows.Media.Colors.Transparent);
                        TextBlock tbz = (TextBlock)btnRefs[k].Child;
                        tbz.Foreground = isA ? Brushes.White : new SolidColorBrush(Color.FromArgb(255,124,134,152));
                        tbz.FontWeight = isA ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
                    }
                };
                for (int k = 0; k < opts.Length; k++)
                {
                    // Copy of the shared loop variable so each click handler keeps its own option
                    // index.
                    int capIdx = k;
                    Border b = new Border { Height = 26, Padding = new Thickness(11,0,11,0), CornerRadius = new CornerRadius(6), Margin = new Thickness(k==0?0:2,0,0,0), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, Child = new TextBlock { Text = opts[k], FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center } };
                    b.MouseEnter += delegate { if (getIdx() != capIdx) b.Background = new SolidColorBrush(Color.FromArgb(255,16,19,26)); };
                    b.MouseLeave += delegate { if (getIdx() != capIdx) b.Background = Brushes.Transparent; };
                    // onPick runs before the apply and save so both see the new choice, and paint
                    // then moves the highlight.
                    b.MouseLeftButtonUp += delegate { onPick(capIdx); owner.ApplyCoreQualitySettings(); owner.SaveCoreQualitySettings(); paint(); ConsoleSfx.PlayTick(owner.host); };
                    btnRefs.Add(b); segRow.Children.Add(b);
                }
                paint();
                // The same paint delegate is registered, so an external refresh redraws the strip
                // from getIdx.
                refreshAllSettingPills.Add(paint);
                segshell.Child = segRow;
                rightPanel.Children.Add(segshell);
                if (extraBtn != null) rightPanel.Children.Add(extraBtn);
                DockPanel.SetDock(rightPanel, Dock.Right);
                row.Children.Add(rightPanel);
                StackPanel lbl = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,12,0) };
                lbl.Children.Add(new TextBlock { FontFamily = owner.FontDisplay, Text = label, FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White });
                lbl.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255,134,150,178)), Margin = new Thickness(0,2,0,0) });
                row.Children.Add(lbl);
                card.Child = row;
                sp.Children.Add(card);
            }
            public Func<string> getBootSfxSubText;
            public System.Windows.Controls.TextBlock bootSfxSub;
            public System.Windows.Controls.WrapPanel bootSfxSavedWrap;
            public int[] bootLimitPresets;
            public System.Windows.Controls.TextBlock bootVidSub;
            public System.Windows.Controls.WrapPanel bootVidSavedWrap;
            public Func<string> getBootImgSubText;
            public System.Windows.Controls.TextBlock bootImgSub;
            public System.Windows.Controls.WrapPanel bootImgSavedWrap;
            public Action<string, WrapPanel, Func<string>, Action<string>> refreshMediaChips;
            public Func<string, string, string> copyToMediaLibrary;

            public int[] volSteps;
            public Tuple<string, string, System.Windows.Media.Color, System.Windows.Media.Color>[] presets;
            public List<Border> swRings;
            public Action paintSwatches;
            public TextBox tbHex;
            public Border hexWrap;
            public TextBox tbUser;
            public Action syncVoiceGreetGate;
            public Border tbWrap;
            public Border voiceGreetCard;
            public TextBlock voiceGreetSub;

            public TextBlock vgGenderTxt;
            public Action paintVgGender;

            public Border vgTogglePill;
            public TextBlock vgToggleTxt;
            public Action paintVgToggle;

            public TextBlock lockSub;
            public Border btnRemoveLock;
            public Border btnLockNow;
            public Action refreshLockCard;
            public Action<bool> openPwModal;

            public List<Tuple<int, Border>> avBtns;
            public Action paintAvs;
            /// <summary>
            /// Closes this dialog before asking the owner to show the boot splash overlay.
            /// </summary>
            public void ShowBootSplash()
            {
                dlg.Close();
                owner.ShowBootSplashOverlay(true);
            }

            public TextBlock wpSub;
            public int[] wpOpSteps;
            public string[] startCodes;

            public StackPanel sideMenu;
            public List<Border> catBorders;
            public System.Action<int> selectCategory;

            /// <summary>
            /// The pad handler that was active before this dialog opened, kept so it can be
            /// restored.
            /// </summary>
            public System.Action<string> prevH;
            public System.Action<string> handleSetNav;

            public NexusWindow owner;
        }
    }
}
