using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // The settings dialog's accent brushes follow the accent setting (preset or CUSTOM hex),
        // so pills repainted after an accent change pick up the new colour.
        private Brush accent => new SolidColorBrush(GetAccentPrimaryColor());
        private Brush accentSoft { get { Color c = GetAccentPrimaryColor(); return new SolidColorBrush(Color.FromArgb(32, c.R, c.G, c.B)); } }
        private Color accentColor => GetAccentPrimaryColor();
        // Toast texts of the settings dialog's on/off toggles, the same words as their pills.
        private string accQualOn => StoreL("Aktif", "On", "Aktif", "Вкл", "Activo");
        private string accQualOff => StoreL("Sönülü", "Off", "Kapalı", "Выкл", "No");

        // Hover focus hooks of the core-settings dialog's combos; each combo installs its own
        // while the dialog is open and puts the previous ones back on close.
        private Action _grpFocusSetter;
        private Action _grpFocusClearer;

        /// <summary>
        /// Closure state of OpenCoreSettingsDialog (NexusWindow.PS3Core.cs).
        /// </summary>
        private sealed partial class CoreSettingsDialogState
        {
            public NexusWindow owner;
            public Window dlg;
            public StackPanel sp;
            public string[] ndsVals;
            public Action<string> prevH;
            public Action<string> handleCoreNav;
            public FontFamily coreHeadFont;
        }

        /// <summary>
        /// Closure state of OpenSettingsDialog (NexusWindow.SettingsDialog.cs), which creates it and calls its
        /// media pickers, chips, accent, name, voice and password handlers.
        /// </summary>
        private sealed partial class SettingsDialogState
        {
            private const double MaxCustomBootVideoSeconds = 60;

            // Selection setters of the saved-media chips: boot sound, video and image. An empty
            // path (the active chip was deleted) falls back to the built-in media.
            private void SelectBootSound(string path)
            {
                owner.customBootSoundPath = path;
                owner.SavePersonalizationSettings();
                bootSfxSub.Text = getBootSfxSubText();
            }

            private void SelectBootVideo(string path)
            {
                if (string.IsNullOrEmpty(path)) { handleVideoReset(); return; }
                owner.customBootVideoPath = path;
                owner.SavePersonalizationSettings();
                bootVidSub.Text = Path.GetFileName(path) + "  •  " + StoreL("Maks. 1 dəq (60s)", "Max 1 min (60s)", "Maks. 1 dk (60sn)", "Макс. 1 мин (60с)", "Máx. 1 min (60s)");
            }

            private void SelectBootImage(string path)
            {
                owner.customBootImagePath = path;
                owner.SavePersonalizationSettings();
                bootImgSub.Text = getBootImgSubText();
            }
        }

        /// <summary>
        /// State of one short UI sound card (click or tab sound): ChooseSound picks a file, ResetSound goes back
        /// to the built-in sound.
        /// </summary>
        private sealed class SoundCardState
        {
            public SettingsDialogState settings;
            public string cardTitle;
            public string defaultSub;
            public string saveBaseName;
            public Action<string> setPath;
            public Action previewAct;
            public TextBlock cSub;

            public void ChooseSound()
            {
                OpenFileDialog dlg = new OpenFileDialog { Title = cardTitle, Filter = "Audio Files (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma" };
                if (!dlg.ShowDialog().GetValueOrDefault() || !File.Exists(dlg.FileName)) { return; }
                // The card promises at most 1.5 s; a file that cannot be probed is refused too.
                double dur;
                if (!ConsoleSfx.ProbeAudioDurationSeconds(dlg.FileName, out dur) || dur <= 0.05 || dur > 1.5)
                {
                    settings.owner.ShowPs5Toast(StoreL("Səs uyğun deyil (Maks. 1.5 san)", "Sound Not Accepted (Max 1.5s)", "Ses uygun değil (Maks. 1.5sn)", "Звук не подходит (Макс. 1.5 сек)", "Sonido no válido (Máx. 1.5s)"), string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}  •  {1:0.0}s", Path.GetFileName(dlg.FileName), dur), false);
                    return;
                }
                try
                {
                    setPath(settings.copyToMediaLibrary(dlg.FileName, saveBaseName));
                    settings.owner.SavePersonalizationSettings();
                    cSub.Text = Path.GetFileName(dlg.FileName) + "  •  " + StoreL("Maks. 1.5 san", "Max 1.5s", "Maks. 1.5sn", "Макс. 1.5 сек", "Máx. 1.5s");
                    previewAct();
                }
                catch (Exception ex)
                {
                    settings.owner.ShowPs5Toast(StoreL("Səs dəyişdirilmədi", "Audio Copy Failed", "Ses değiştirilemedi", "Ошибка сохранения", "Error al guardar"), ex.Message, false);
                }
            }

            public void ResetSound()
            {
                setPath("");
                settings.owner.SavePersonalizationSettings();
                cSub.Text = defaultSub;
                previewAct();
            }
        }

        /// <summary>
        /// The app-lock password modal: sets a first password, changes it after the current one is
        /// given, or removes it (isRemoveOnly), all through SetAppPassword and VerifyAppPassword.
        /// </summary>
        private sealed class PasswordModalState
        {
            public SettingsDialogState settings;
            public bool isRemoveOnly;
            public bool hasPw;
            public Window pwDlg;
            public StackPanel pSp;
            public PasswordBox pbCur;
            public PasswordBox pbNew;
            public PasswordBox pbConf;
            public TextBlock pErr;

            // Adds a captioned password box to the modal and returns it.
            public PasswordBox AddPasswordField(string caption)
            {
                pSp.Children.Add(new TextBlock { Text = caption, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(255, 134, 150, 178)), Margin = new Thickness(0, 0, 0, 4) });
                PasswordBox pb = new PasswordBox { Height = 30, Background = new SolidColorBrush(Color.FromArgb(255, 9, 13, 22)), Foreground = Brushes.White, CaretBrush = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 0, 10) };
                pSp.Children.Add(pb);
                return pb;
            }

            public void Cancel()
            {
                pwDlg.Close();
            }

            public void Confirm()
            {
                NexusWindow w = settings.owner;
                if (hasPw && !w.VerifyAppPassword(pbCur.Password)) { ShowError(StoreL("Cari şifrə yanlışdır", "Current password is wrong", "Mevcut şifre yanlış", "Неверный текущий пароль", "La contraseña actual es incorrecta")); return; }
                if (isRemoveOnly) { w.SetAppPassword(""); pwDlg.Close(); return; }
                if (string.IsNullOrEmpty(pbNew.Password)) { ShowError(StoreL("Yeni şifrəni yazın", "Enter a new password", "Yeni şifreyi yazın", "Введите новый пароль", "Escribe una nueva contraseña")); return; }
                if (pbNew.Password != pbConf.Password) { ShowError(StoreL("Şifrələr uyğun gəlmir", "Passwords do not match", "Şifreler eşleşmiyor", "Пароли не совпадают", "Las contraseñas no coinciden")); return; }
                w.SetAppPassword(pbNew.Password);
                pwDlg.Close();
            }

            private void ShowError(string msg)
            {
                pErr.Text = msg;
                pErr.Visibility = Visibility.Visible;
            }
        }
    }
}
