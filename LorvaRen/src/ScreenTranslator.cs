/*
 * Translates text found in a frame of pixels. TranslateFrameAsync copies the buffer. Then, on a
 * pool thread, it writes an upscaled PNG, runs Windows' built-in OCR through a PowerShell child
 * process and normalizes the text. It translates that text with an offline pack from
 * TranslatorStudioEngine, falling back to the Google translate endpoint and then to the original
 * text, and records the pair. A static lock keeps one run at a time, since every run uses the same
 * temporary PNG path. ComputeDialogueZoneHash separately gives a cheap fingerprint of the frame's
 * lower half.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LorvaRen
{
    /// <summary>
    /// Either Success with both texts set, or Success false with Error holding a message.
    /// </summary>
    public class TranslationResult
    {
        public bool Success;
        public string OriginalText = "";
        public string TranslatedText = "";
        public string Error = "";
    }

    public static class ScreenTranslator
    {
        private static readonly object ocrLock = new object();

        /// <summary>
        /// Languages other than the four listed fall back to English.
        /// </summary>
        public static string GetTargetLangCode()
        {
            switch (Loc.Current)
            {
                case AppLang.AZ: return "az";
                case AppLang.TR: return "tr";
                case AppLang.RU: return "ru";
                case AppLang.ES: return "es";
                default: return "en";
            }
        }

        /// <summary>
        /// Samples the lower half of the frame and reduces each pixel to a brightness bucket, R+G+B
        /// divided by 48, giving 0..15. It folds the buckets into a 64-bit xor-then-multiply hash
        /// with wrapping arithmetic, so colour changes within a bucket leave the hash unchanged.
        /// Invalid input returns 0.
        /// </summary>
        public static long ComputeDialogueZoneHash(int[] pixels, int w, int h)
        {
            if (pixels == null || w <= 0 || h <= 0 || pixels.Length < w * h) return 0L;
            long hash = unchecked(1469598103934665603L);
            int y0 = h / 2;
            // For a 256x240 frame, y0 is 120 and stepY is 5, giving 24 rows (120..235), and stepX
            // is 8, giving 32 columns per row.
            int stepY = Math.Max(1, (h - y0) / 24);
            int stepX = Math.Max(1, w / 32);
            for (int y = y0; y < h; y += stepY)
            {
                int row = y * w;
                for (int x = 0; x < w; x += stepX)
                {
                    int p = pixels[row + x];
                    int luma = (((p >> 16) & 0xFF) + ((p >> 8) & 0xFF) + (p & 0xFF)) / 48;
                    unchecked
                    {
                        hash ^= luma;
                        hash *= 1099511628211L;
                    }
                }
            }
            return hash;
        }

        public static void TranslateFrameAsync(int[] pixels, int w, int h, string baseDir, Action<TranslationResult> onDone)
        {
            if (pixels == null || w <= 0 || h <= 0 || pixels.Length < w * h)
            {
                if (onDone != null) onDone(new TranslationResult { Success = false, Error = "No frame" });
                return;
            }
            // The snapshot lets the caller reuse the buffer while the background work runs.
            var snap = new int[w * h];
            Array.Copy(pixels, snap, w * h);
            // Read on the calling thread, so a later language switch does not affect this request.
            string targetLang = GetTargetLangCode();

            ThreadPool.QueueUserWorkItem(delegate
            {
                // Every run writes and deletes the same frame.png, so queued requests wait here on
                // their pool threads.
                lock (ocrLock)
                {
                    string tempDir = Path.Combine(baseDir, "saves", "_ocr");
                    string pngPath = Path.Combine(tempDir, "frame.png");
                    try
                    {
                        Directory.CreateDirectory(tempDir);
                        SaveUpscaledPngForOcr(snap, w, h, pngPath);

                        string ocr = RunWindowsNativeOcr(pngPath);
                        ocr = CleanOcrText(ocr);
                        if (string.IsNullOrWhiteSpace(ocr))
                        {
                            if (onDone != null) onDone(new TranslationResult { Success = false, Error = "Ekranda mətn tapılmadı" });
                            return;
                        }

                        string translated = "";
                        var offline = TranslatorStudioEngine.LoadLocalPack(baseDir, targetLang);
                        // The offline pack is keyed by the exact cleaned OCR string. A missing or
                        // blank entry goes to TranslateOnline, and a blank result from that leaves
                        // the original text as its own translation, which is still recorded.
                        if (!offline.TryGetValue(ocr, out translated) || string.IsNullOrWhiteSpace(translated))
                        {
                            translated = TranslateOnline(ocr, targetLang);
                        }
                        if (string.IsNullOrWhiteSpace(translated)) translated = ocr;

                        TranslatorStudioEngine.RecordTranslation(baseDir, targetLang, ocr, translated);
                        if (onDone != null) onDone(new TranslationResult { Success = true, OriginalText = ocr, TranslatedText = translated });
                    }
                    catch (Exception ex)
                    {
                        // Exceptions, including network errors from TranslateOnline, become a
                        // failed result instead of escaping the pool thread.
                        if (onDone != null) onDone(new TranslationResult { Success = false, Error = ex.Message });
                    }
                    finally
                    {
                        // The PNG is removed on every path; delete errors are ignored.
                        try { if (File.Exists(pngPath)) File.Delete(pngPath); } catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Nearest-neighbour upscale that triples widths up to 360, doubles widths up to 640 and
        /// leaves larger widths as is, so 256x240 becomes 768x720. Each source pixel is copied
        /// scale times across, and each row scale times down.
        /// </summary>
        private static void SaveUpscaledPngForOcr(int[] px, int w, int h, string pngPath)
        {
            int scale = w <= 360 ? 3 : (w <= 640 ? 2 : 1);
            int outW = w * scale;
            int outH = h * scale;
            int[] dst;
            if (scale == 1) dst = px;
            else
            {
                dst = new int[outW * outH];
                for (int y = 0; y < h; y++)
                {
                    int src = y * w;
                    for (int sy = 0; sy < scale; sy++)
                    {
                        int dstRow = (y * scale + sy) * outW;
                        for (int x = 0; x < w; x++)
                        {
                            int p = px[src + x];
                            int ox = dstRow + x * scale;
                            for (int sx = 0; sx < scale; sx++) dst[ox + sx] = p;
                        }
                    }
                }
            }
            // Each int is written as one Bgra32 pixel at 96 DPI, with a stride of outW*4 bytes.
            var bmp = new WriteableBitmap(outW, outH, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            bmp.WritePixels(new Int32Rect(0, 0, outW, outH), dst, outW * 4, 0);
            using (var fs = new FileStream(pngPath, FileMode.Create, FileAccess.Write))
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                enc.Save(fs);
            }
        }

        /// <summary>
        /// A PowerShell child loads the Windows Runtime OCR types, awaits each async call through a
        /// reflected AsTask helper and prints the recognized text. The image path comes in through
        /// the PB_OCR_IMG environment variable, not the command line. It tries an engine for the
        /// user's profile languages, then en-US, and prints nothing if neither exists.
        /// </summary>
        public static string RunWindowsNativeOcr(string pngPath)
        {
            string script =
                "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " +
                "Add-Type -AssemblyName System.Runtime.WindowsRuntime; " +
                "$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]; " +
                "Function Await($op, $t) { $m = $asTask.MakeGenericMethod($t); $task = $m.Invoke($null, @($op)); $task.Wait(); return $task.Result }; " +
                "[void][Windows.Storage.StorageFile,Windows.Storage,ContentType=WindowsRuntime]; " +
                "[void][Windows.Graphics.Imaging.BitmapDecoder,Windows.Graphics.Imaging,ContentType=WindowsRuntime]; " +
                "[void][Windows.Media.Ocr.OcrEngine,Windows.Media.Ocr,ContentType=WindowsRuntime]; " +
                "$f = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($env:PB_OCR_IMG)) ([Windows.Storage.StorageFile]); " +
                "$s = Await ($f.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream]); " +
                "$d = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($s)) ([Windows.Graphics.Imaging.BitmapDecoder]); " +
                "$b = Await ($d.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap]); " +
                "$e = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages(); " +
                "if (-not $e) { $e = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage([Windows.Globalization.Language]::new('en-US')) }; " +
                "if ($e) { $r = Await ($e.RecognizeAsync($b)) ([Windows.Media.Ocr.OcrResult]); Write-Output $r.Text }";

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"",
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["PB_OCR_IMG"] = pngPath;
            using (var proc = Process.Start(psi))
            {
                var outSb = new StringBuilder();
                // Output is read asynchronously so the child cannot stall on a full pipe; empty
                // lines are dropped.
                proc.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
                {
                    if (!string.IsNullOrEmpty(e.Data)) lock (outSb) outSb.AppendLine(e.Data);
                };
                proc.BeginOutputReadLine();
                // After 8 seconds the child is killed and an empty string returned, which
                // TranslateFrameAsync reports as no text found.
                if (!proc.WaitForExit(8000))
                {
                    try { proc.Kill(); } catch { }
                    return "";
                }
                // The parameterless wait lets the asynchronous output reading finish before the
                // buffer is read.
                proc.WaitForExit();
                lock (outSb) return outSb.ToString().Trim();
            }
        }

        private static string CleanOcrText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Collapses every whitespace run, including OCR line breaks, to one space and cuts the
            // result to 260 characters; the result is also the offline pack key.
            string t = Regex.Replace(raw, @"\s+", " ").Trim();
            if (t.Length > 260) t = t.Substring(0, 260);
            return t;
        }

        public static string TranslateOnline(string text, string targetLang)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            // Uses automatic source-language detection; the text travels URL-escaped in the query
            // string.
            string url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl="
                + Uri.EscapeDataString(targetLang) + "&dt=t&q=" + Uri.EscapeDataString(text);
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add("User-Agent", "Mozilla/5.0");
                string json = wc.DownloadString(url);
                var sb = new StringBuilder();
                // Takes the first string of each ["translated","source",null, ...] array, then
                // unescapes the pieces and joins them in order. A reply with no matches returns an
                // empty string.
                var rx = new Regex(@"\[\s*""((?:[^""\\]|\\.)*)""\s*,\s*""(?:[^""\\]|\\.)*""\s*,\s*null\s*,");
                foreach (Match m in rx.Matches(json))
                {
                    string seg = Regex.Unescape(m.Groups[1].Value);
                    sb.Append(seg);
                }
                return sb.ToString().Trim();
            }
        }
    }
}
