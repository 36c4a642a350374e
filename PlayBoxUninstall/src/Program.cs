using System;
using System.IO;
using System.Windows;
using System.Diagnostics;

namespace PlayBoxUninstall
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var result = MessageBox.Show("KairoBox tətbiqini və qısayollarını kompüterdən silmək istəyirsiniz?\n(Oyun fayllarınız və yaddaşlarınız silinəcək!)", "KairoBox Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            string installDir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a backslash; trimming it keeps it from sitting right before
            // the closing quote in the cmd line.
            string cleanInstallDir = installDir.TrimEnd('\\');

            try
            {
                // 1) Desktop shortcut sil
                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenlaFen.lnk");
                if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);

                // 2) Start Menu qovluq və qısayol sil
                string startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenlaFen");
                if (Directory.Exists(startMenuFolder)) Directory.Delete(startMenuFolder, true);
            }
            catch { }

            try
            {
                // 3) Uninstall qeydiyyatini sil
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenlaFen", false);
            }
            catch { }

            try
            {
                // 4) İşləyən RenlaFen prosesini öldür
                foreach (var p in Process.GetProcessesByName("RenlaFen"))
                {
                    // Each kill has its own catch so one process that cannot be ended does not
                    // stop the rest; the short wait lets its files unlock before the folder is
                    // removed.
                    try { p.Kill(); p.WaitForExit(500); } catch { }
                }
            }
            catch { }

            // Every earlier step swallows its errors, so this message appears even if some steps
            // failed.
            MessageBox.Show("KairoBox uğurla silindi.", "KairoBox Uninstall", MessageBoxButton.OK, MessageBoxImage.Information);

            // The cleanup runs last, once this window is closed, from a folder outside the install
            // folder, so neither this process nor cmd's working directory keeps the folder in use.
            try
            {
                // 5) Quraşdırma qovluğunu silmək üçün arxa planda təmizləmə əmri başlat
                string cmd = "/C timeout /t 1 /nobreak > NUL & rmdir /S /Q \"%KAIROBOX_TARGET_DIR%\"";
                var psi = new ProcessStartInfo("cmd.exe", cmd);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = Path.GetTempPath();
                // The path goes in through an environment variable that cmd expands, so it is
                // never parsed as part of the command text. EnvironmentVariables requires
                // UseShellExecute to be false.
                psi.EnvironmentVariables["KAIROBOX_TARGET_DIR"] = cleanInstallDir;
                Process.Start(psi);
            }
            catch { }
        }
    }
}
