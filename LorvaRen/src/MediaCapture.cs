/*
 * Captures emulator output in three ways: PNG screenshots, AVI recordings with MJPEG video and PCM
 * audio, and an in-memory instant-replay buffer that can be exported as a video-only AVI.
 * Recording is producer/consumer. The game and audio threads copy data into packets under
 * queueLock, and a dedicated writer thread dequeues them, JPEG-encodes the video, and appends RIFF
 * chunks to the file. Replay frames are encoded on the thread pool into a size-capped queue under
 * replayLock. Both AVI writers reserve header size and count fields first and patch them once all
 * chunks and the idx1 index are written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LorvaRen
{
    /// <summary>
    /// KairoBox Grand Unified Media Module:
    /// - PNG screenshots with nearest-neighbor upscaling.
    /// - AVI 1.0 / MJPEG recorder with a 48 kHz 16-bit stereo PCM audio stream.
    /// - Instant Replay ring buffer (no audio, video-only AVI export).
    /// </summary>
    public class MediaCaptureEngine : IDisposable
    {
        /// <summary>
        /// Frame rate declared for replay exports. It also converts buffered frame counts to
        /// seconds and sizes the ring in seconds.
        /// </summary>
        private const int REPLAY_FPS = 15;

        /// <summary>
        /// Both directories are created by the constructor, so the save paths can assume they
        /// exist.
        /// </summary>
        private readonly string screenshotsDir;
        private readonly string recordingsDir;

        /// <summary>
        /// Guards packetQueue, which the game and audio threads fill and the writer thread drains.
        /// </summary>
        private readonly object queueLock = new object();
        private Queue<CapturePacket> packetQueue = new Queue<CapturePacket>();
        private Thread writerThread;
        /// <summary>
        /// Set after each enqueue and on stop, so the writer wakes before its 15 ms poll timeout.
        /// </summary>
        private AutoResetEvent wakeEvent = new AutoResetEvent(false);
        /// <summary>
        /// Cleared by StopRecording and by the writer on failure; every Submit method checks it
        /// first and returns when it is false.
        /// </summary>
        private volatile bool isRecording;
        private volatile bool stopRequested;

        private Stopwatch recDurationWatch = new Stopwatch();
        /// <summary>
        /// Only even counts pass SubmitVideoFrame's filter, so every second submitted frame is
        /// recorded.
        /// </summary>
        private long frameThrottleCounter;

        public bool IsRecording { get { return isRecording; } }
        public TimeSpan RecordingElapsed { get { return recDurationWatch.Elapsed; } }

        /// <summary>KairoBox\captures — screenshots and recordings use subfolders inside this path.</summary>
        public string CapturesRootDir
        {
            // screenshotsDir is captures\screenshots, so its parent is the captures folder itself.
            get { return Path.GetDirectoryName(screenshotsDir); }
        }

        /// <summary>
        /// Checked only when a frame is submitted; turning it off stops new frames but leaves the
        /// ring's contents in place.
        /// </summary>
        public volatile bool InstantReplayEnabled = true;
        private readonly object replayLock = new object();
        /// <summary>
        /// Holds encoded JPEG frames, oldest first; its real cap is computed per enqueue in
        /// SubmitReplayFrame, not by this initial capacity.
        /// </summary>
        private readonly Queue<byte[]> replayJpegRing = new Queue<byte[]>(240);
        /// <summary>
        /// Size of the frames currently in the ring; zero means empty. A change in size discards
        /// the older frames.
        /// </summary>
        private int replayW;
        private int replayH;
        private long replayThrottle;
        /// <summary>
        /// Integer division, so 224 buffered frames report as 14 seconds.
        /// </summary>
        public int ReplaySecondsBuffered { get { lock (replayLock) return replayJpegRing.Count / REPLAY_FPS; } }
        public volatile int ReplayDurationSeconds = 15;
        /// <summary>
        /// Written by screenshots, StartRecording, the replay saver and the writer thread's failure
        /// path, so it reflects whichever finished last.
        /// </summary>
        public string LastSavedPath = "";

        public MediaCaptureEngine(string appBaseDir)
        {
            // Resulting layout is appBaseDir\captures\screenshots and
            // appBaseDir\captures\recordings.
            string captureRoot = Path.Combine(appBaseDir, "captures");
            screenshotsDir = Path.Combine(captureRoot, "screenshots");
            recordingsDir = Path.Combine(captureRoot, "recordings");

            Directory.CreateDirectory(screenshotsDir);
            Directory.CreateDirectory(recordingsDir);
        }

        // =====================================================================
        //  INSTANT REPLAY
        // =====================================================================
        public void ClearReplayBuffer()
        {
            lock (replayLock)
            {
                // Zeroing the size makes SaveInstantReplayAsync refuse to export until new frames
                // arrive.
                replayJpegRing.Clear();
                replayW = 0;
                replayH = 0;
            }
        }

        /// <summary>Call once per frame; every fourth frame is JPEG-encoded on the thread pool — no disk I/O, does not stop the game loop.</summary>
        public void SubmitReplayFrame(int[] frontPixels, int w, int h)
        {
            if (!InstantReplayEnabled || w <= 0 || h <= 0 || frontPixels == null)
                return;

            // Keeps one call in four. The export declares REPLAY_FPS, so replay speed matches real
            // time only when calls arrive at four times that rate, for example 60 per second.
            replayThrottle++;
            // Only one encode runs at a time; a kept frame that arrives while the previous one is
            // still encoding is dropped instead of queued.
            if ((replayThrottle & 3L) != 0 || replayEncodeBusy)
                return;

            int need = w * h;
            if (frontPixels.Length < need)
                return;

            // The snapshot is taken on the caller's thread, because the caller may overwrite
            // frontPixels before the pool thread runs.
            int[] snap = new int[need];
            Array.Copy(frontPixels, 0, snap, 0, need);
            replayEncodeBusy = true;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Small frames are doubled and the size is forced even. For example, a 256x224
                    // frame becomes 512x448 and 321x241 becomes 642x482.
                    int ss = w <= 320 ? 2 : 1;
                    int outW = (w * ss) & ~1;
                    int outH = (h * ss) & ~1;
                    if (outW <= 0 || outH <= 0)
                        return;

                    byte[] jpg = EncodeFrameToJpegQuick(snap, w, h, outW, outH, 78);
                    lock (replayLock)
                    {
                        // Mixed sizes cannot share one AVI stream, so a resolution change starts
                        // the buffer over.
                        if (replayW != outW || replayH != outH)
                        {
                            replayJpegRing.Clear();
                            replayW = outW;
                            replayH = outH;
                        }

                        // The duration is clamped to between REPLAY_FPS and 60 seconds. The
                        // default of 15 gives 225 frames, 5 also gives 225, 30 gives 450, and 100
                        // gives 900.
                        int maxFrames = REPLAY_FPS * Math.Max(REPLAY_FPS, Math.Min(60, ReplayDurationSeconds));
                        // A loop rather than a single Dequeue, so a lowered ReplayDurationSeconds
                        // trims the ring down to the new cap.
                        while (replayJpegRing.Count >= maxFrames)
                            replayJpegRing.Dequeue();
                        replayJpegRing.Enqueue(jpg);
                    }
                }
                catch { }
                finally { replayEncodeBusy = false; }
            });
        }

        private volatile bool replayEncodeBusy;

        /// <summary>
        /// The frames are copied out under the lock, so the game thread can keep filling the ring
        /// while the file is written. onDone runs on a pool thread after a write, or synchronously
        /// on the caller's thread when fewer than 10 frames are buffered.
        /// </summary>
        public void SaveInstantReplayAsync(string gameTitle, Action<bool, string> onDone)
        {
            byte[][] frames;
            int w, h;
            lock (replayLock)
            {
                if (replayJpegRing.Count < 10 || replayW <= 0 || replayH <= 0)
                {
                    if (onDone != null) onDone(false, "");
                    return;
                }

                frames = replayJpegRing.ToArray();
                w = replayW;
                h = replayH;
            }

            string cleanName = SanitizeFileName(gameTitle);
            // The timestamp has one-second resolution, so two exports within the same second
            // target the same name and FileMode.Create overwrites the first.
            string fileName = "KairoBox_Replay15s_" + cleanName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".avi";
            string fullPath = Path.Combine(recordingsDir, fileName);

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    WriteVideoOnlyAvi(fullPath, w, h, REPLAY_FPS, frames);
                    LastSavedPath = fullPath;
                    if (onDone != null) onDone(true, fullPath);
                }
                catch
                {
                    if (onDone != null) onDone(false, "");
                }
            });
        }

        /// <summary>
        /// Writes a RIFF AVI with a single MJPEG stream. The size fields are written as zero
        /// placeholders and patched once the data that follows them is known.
        /// </summary>
        private static void WriteVideoOnlyAvi(string filePath, int videoW, int videoH, int fps, byte[][] jpegFrames)
        {
            List<AviIndexItem> idxTable = new List<AviIndexItem>(jpegFrames.Length);

            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                WriteFourCC(bw, "RIFF");
                long riffSizePos = fs.Position;
                bw.Write(0);
                WriteFourCC(bw, "AVI ");

                WriteFourCC(bw, "LIST");
                long hdrlSizePos = fs.Position;
                bw.Write(0);
                long hdrlDataStart = fs.Position;
                WriteFourCC(bw, "hdrl");

                WriteFourCC(bw, "avih");
                // This is the 56-byte main AVI header. The fields are: microseconds per frame
                // (66666 at 15 fps), maximum bytes per second, padding granularity, flags (0x10
                // marks that an idx1 index follows), total frames, initial frames, stream count 1,
                // suggested buffer size, width, height, and four reserved words.
                bw.Write((uint)56);
                bw.Write((uint)(1000000 / fps));
                bw.Write((uint)1800000);
                bw.Write((uint)0);
                bw.Write((uint)0x00000010);
                bw.Write((uint)jpegFrames.Length);
                bw.Write((uint)0);
                bw.Write((uint)1);
                bw.Write((uint)(videoW * videoH * 3));
                bw.Write((uint)videoW);
                bw.Write((uint)videoH);
                bw.Write((uint)0); bw.Write((uint)0); bw.Write((uint)0); bw.Write((uint)0);

                WriteFourCC(bw, "LIST");
                long strlSizePos = fs.Position;
                bw.Write(0);
                long strlDataStart = fs.Position;
                WriteFourCC(bw, "strl");

                WriteFourCC(bw, "strh");
                // This is the 56-byte stream header. The fields are: type vids, handler MJPG,
                // flags, priority, language, initial frames, scale 1 and rate fps (so rate/scale
                // is fps), start 0, length in frames, suggested buffer, quality, sample size 0,
                // and the frame rectangle.
                bw.Write((uint)56);
                WriteFourCC(bw, "vids");
                WriteFourCC(bw, "MJPG");
                bw.Write((uint)0);
                bw.Write((ushort)0);
                bw.Write((ushort)0);
                bw.Write((uint)0);
                bw.Write((uint)1);
                bw.Write((uint)fps);
                bw.Write((uint)0);
                bw.Write((uint)jpegFrames.Length);
                bw.Write((uint)(videoW * videoH * 3));
                bw.Write((uint)8000);
                bw.Write((uint)0);
                bw.Write((short)0); bw.Write((short)0); bw.Write((short)videoW); bw.Write((short)videoH);

                WriteFourCC(bw, "strf");
                // This is a 40-byte BITMAPINFOHEADER naming MJPG as the compression, with a
                // nominal 24-bit depth and an uncompressed image size of width*height*3.
                bw.Write((uint)40);
                bw.Write(40);
                bw.Write(videoW);
                bw.Write(videoH);
                bw.Write((ushort)1);
                bw.Write((ushort)24);
                WriteFourCC(bw, "MJPG");
                bw.Write((uint)(videoW * videoH * 3));
                bw.Write(0); bw.Write(0); bw.Write((uint)0); bw.Write((uint)0);

                // Both LIST sizes are measured from just after their size field, so they include
                // the list-type FourCC, as RIFF requires.
                PatchChunkSize(fs, bw, strlSizePos, strlDataStart);
                PatchChunkSize(fs, bw, hdrlSizePos, hdrlDataStart);

                WriteFourCC(bw, "LIST");
                long moviSizePos = fs.Position;
                bw.Write(0);
                long moviDataStart = fs.Position;
                WriteFourCC(bw, "movi");

                uint video00dc = FourCCToUInt("00dc");

                for (int i = 0; i < jpegFrames.Length; i++)
                {
                    byte[] jpg = jpegFrames[i];
                    // Index offsets are relative to the movi FourCC position, since moviDataStart
                    // is taken just before it is written.
                    uint relativeOffset = (uint)(fs.Position - moviDataStart);
                    uint chunkSize = (uint)jpg.Length;

                    bw.Write(video00dc);
                    bw.Write(chunkSize);
                    bw.Write(jpg);
                    // RIFF chunks must start on even offsets. The pad byte is written but not
                    // counted in the chunk size or the index length.
                    if ((chunkSize & 1) != 0) bw.Write((byte)0);

                    idxTable.Add(new AviIndexItem { Ckid = video00dc, Flags = 0x10, Offset = relativeOffset, Length = chunkSize });
                }

                PatchChunkSize(fs, bw, moviSizePos, moviDataStart);

                WriteFourCC(bw, "idx1");
                // Each index entry is four uints, which is 16 bytes.
                bw.Write((uint)(idxTable.Count * 16));
                for (int i = 0; i < idxTable.Count; i++)
                {
                    AviIndexItem item = idxTable[i];
                    bw.Write(item.Ckid);
                    bw.Write(item.Flags);
                    bw.Write(item.Offset);
                    bw.Write(item.Length);
                }

                long finalFileEnd = fs.Position;
                fs.Position = riffSizePos;
                // The RIFF size excludes the 8 bytes of the RIFF tag and the size field itself.
                bw.Write((uint)(finalFileEnd - 8));
                fs.Position = finalFileEnd;
                bw.Flush();
            }
        }

        // =====================================================================
        //  SCREENSHOT ENGINE
        // =====================================================================
        public string SaveScreenshot(int[] srcPixels, int srcW, int srcH, string gameTitle)
        {
            if (srcPixels == null || srcW <= 0 || srcH <= 0)
                return null;

            // Scale is 3 up to 320 wide and 2 up to 512 wide. For example, 256x224 is saved as
            // 768x672 and 640x480 is saved unscaled.
            int scale = srcW <= 320 ? 3 : (srcW <= 512 ? 2 : 1);
            int upW = srcW * scale;
            int upH = srcH * scale;

            int[] upscaledPixels = UpscaleNearestNeighbor(srcPixels, srcW, srcH, scale);

            string cleanName = SanitizeFileName(gameTitle);
            // Millisecond precision in the name keeps rapid consecutive screenshots from
            // overwriting each other.
            string fileName = "KairoBox_" + cleanName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png";

            string fullPath = Path.Combine(screenshotsDir, fileName);

            // Bgra32 uses each int's top byte as alpha, so the source pixels' alpha values carry
            // into the PNG.
            WriteableBitmap bmp = new WriteableBitmap(upW, upH, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            bmp.WritePixels(new Int32Rect(0, 0, upW, upH), upscaledPixels, upW * 4, 0);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                encoder.Save(fs);

            LastSavedPath = fullPath;
            return fullPath;
        }

        // =====================================================================
        //  RECORDING ENGINE
        // =====================================================================
        public string StartRecording(int srcW, int srcH, string gameTitle)
        {
            if (isRecording || srcW <= 0 || srcH <= 0)
                return null;

            // Uses the same scale rule as screenshots, so a 256x224 source records at 768x672.
            int scale = srcW <= 320 ? 3 : (srcW <= 512 ? 2 : 1);

            // The recording size is rounded down to even values. The recorder crops the odd
            // scaled frame by one pixel so every frame matches the declared size.
            int recW = (srcW * scale) & ~1;
            int recH = (srcH * scale) & ~1;

            string cleanName = SanitizeFileName(gameTitle);
            string fileName = "KairoBox_Rec_" + cleanName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".avi";
            string fullPath = Path.Combine(recordingsDir, fileName);

            // Drops leftover packets from a previous session so they cannot be written into the
            // new file.
            lock (queueLock) packetQueue.Clear();

            stopRequested = false;
            frameThrottleCounter = 0;
            // Set before the writer starts, so frames submitted from now on are queued; the writer
            // drains them once it opens the file.
            isRecording = true;
            LastSavedPath = fullPath;

            recDurationWatch.Restart();

            // Each recording gets its own thread, which owns the file stream and closes it after
            // the stop signal.
            writerThread = new Thread(delegate() { BackgroundAviWriterLoop(fullPath, recW, recH); });
            writerThread.IsBackground = true;
            writerThread.Priority = ThreadPriority.BelowNormal;
            writerThread.Name = "KairoBoxAviRecorder";
            writerThread.Start();

            return fullPath;
        }

        /// <summary>
        /// Clearing isRecording first stops new packets. The writer then empties the queue before
        /// it sees stopRequested, so packets already queued are still written.
        /// </summary>
        public string StopRecording()
        {
            if (!isRecording) return LastSavedPath;

            isRecording = false;
            recDurationWatch.Stop();
            stopRequested = true;
            wakeEvent.Set();

            var wt = writerThread;
            // The join is bounded at 2.5 seconds; if the writer is still finishing, the method
            // returns while the file is being completed.
            if (wt != null && wt.IsAlive)
                wt.Join(2500);

            // This is empty if the writer failed, because its catch block clears the path.
            return LastSavedPath;
        }

        public void SubmitVideoFrame(int[] frontPixels, int w, int h)
        {
            if (!isRecording || w <= 0 || h <= 0) return;

            frameThrottleCounter++;
            // The header declares 30 fps, so playback is real time only when frames are submitted
            // at 60 per second.
            if ((frameThrottleCounter & 1) != 0) return;

            // Video is dropped, not queued, once more than 90 packets are waiting, which bounds
            // memory when encoding falls behind.
            lock (queueLock)
                if (packetQueue.Count > 90)
                    return;

            int need = w * h;
            int[] pixCopy = new int[need];
            // Copies exactly w*h pixels; the writer later scales or crops them to the recording
            // size.
            Array.Copy(frontPixels, 0, pixCopy, 0, need);

            CapturePacket pkt = new CapturePacket
            {
                IsVideo = true,
                Pixels = pixCopy,
                Width = w,
                Height = h
            };

            lock (queueLock) packetQueue.Enqueue(pkt);
            wakeEvent.Set();
        }

        /// <summary>Queues interleaved 16-bit stereo PCM for the recording's audio stream.</summary>
        public void SubmitAudioPcm(short[] stereoShorts, int shortCount)
        {
            if (!isRecording || stereoShorts == null || shortCount <= 0) return;

            // shortCount counts individual samples, not stereo pairs, so 1600 shorts become 3200
            // bytes and 800 sample frames.
            byte[] pcm = new byte[shortCount * 2];
            Buffer.BlockCopy(stereoShorts, 0, pcm, 0, pcm.Length);

            CapturePacket pkt = new CapturePacket
            {
                IsVideo = false,
                PcmBytes = pcm
            };

            // Audio has a higher cap of 180 than video's 90, so sound is still queued while video
            // frames are being dropped.
            lock (queueLock)
                if (packetQueue.Count < 180)
                    packetQueue.Enqueue(pkt);
            wakeEvent.Set();
        }

        // =====================================================================
        //  FFMPEG-FREE RIFF/AVI BINARY MUXER
        // =====================================================================
        private void BackgroundAviWriterLoop(string filePath, int videoW, int videoH)
        {
            List<AviIndexItem> idxTable = new List<AviIndexItem>(4096);
            int totalVideoFrames = 0;
            long totalAudioBytes = 0;

            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    WriteFourCC(bw, "RIFF");
                    long riffSizePos = fs.Position;
                    bw.Write(0);
                    WriteFourCC(bw, "AVI ");

                    WriteFourCC(bw, "LIST");
                    long hdrlSizePos = fs.Position;
                    bw.Write(0);
                    long hdrlDataStart = fs.Position;
                    WriteFourCC(bw, "hdrl");

                    WriteFourCC(bw, "avih");
                    bw.Write(56);
                    // 33333 microseconds per frame is about 30 fps. Flags 0x110 combine the
                    // has-index bit with the interleaved bit, and the stream count is 2.
                    bw.Write(33333);
                    bw.Write(2500000);
                    bw.Write((uint)0);
                    bw.Write((uint)0x00000110);
                    // Total frames is unknown until the loop ends, so its position is saved for
                    // patching.
                    long totalVideoFramesPos = fs.Position;
                    bw.Write(0);
                    bw.Write(0);
                    bw.Write(2);
                    bw.Write(videoW * videoH * 3);
                    bw.Write(videoW);
                    bw.Write(videoH);
                    bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);

                    WriteFourCC(bw, "LIST");
                    long strlVidSizePos = fs.Position;
                    bw.Write(0);
                    long strlVidDataStart = fs.Position;
                    WriteFourCC(bw, "strl");

                    WriteFourCC(bw, "strh");
                    bw.Write(56);
                    WriteFourCC(bw, "vids");
                    WriteFourCC(bw, "MJPG");
                    bw.Write(0);
                    bw.Write((ushort)0);
                    bw.Write((ushort)0);
                    bw.Write(0);
                    bw.Write(1);
                    // Rate 30 over scale 1 gives 30 frames per second.
                    bw.Write(30);
                    bw.Write(0);
                    long vidLengthPos = fs.Position;
                    bw.Write(0);
                    bw.Write(videoW * videoH * 3);
                    bw.Write(9200);
                    bw.Write(0);
                    bw.Write((short)0); bw.Write((short)0); bw.Write((short)videoW); bw.Write((short)videoH);

                    WriteFourCC(bw, "strf");
                    bw.Write(40);
                    bw.Write(40);
                    bw.Write(videoW);
                    bw.Write(videoH);
                    bw.Write((ushort)1);
                    bw.Write((ushort)24);
                    WriteFourCC(bw, "MJPG");
                    bw.Write(videoW * videoH * 3);
                    bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);

                    PatchChunkSize(fs, bw, strlVidSizePos, strlVidDataStart);

                    WriteFourCC(bw, "LIST");
                    long strlAudSizePos = fs.Position;
                    bw.Write(0);
                    long strlAudDataStart = fs.Position;
                    WriteFourCC(bw, "strl");

                    // In the audio stream header, scale 4 and rate 192000 give 48000 blocks per
                    // second, one 4-byte stereo sample each. Length is patched in sample frames
                    // and the sample size is 4.
                    WriteFourCC(bw, "strh");
                    bw.Write(56);
                    WriteFourCC(bw, "auds");
                    bw.Write(1);
                    bw.Write(0);
                    bw.Write((ushort)0);
                    bw.Write((ushort)0);
                    bw.Write(0);
                    bw.Write(4);
                    bw.Write(192000);
                    bw.Write(0);
                    long audLengthPos = fs.Position;
                    bw.Write(0);
                    bw.Write(16384);
                    bw.Write(uint.MaxValue);
                    bw.Write(4);
                    bw.Write((short)0); bw.Write((short)0); bw.Write((short)0); bw.Write((short)0);

                    WriteFourCC(bw, "strf");
                    // This is an 18-byte WAVEFORMATEX: PCM tag 1, 2 channels, 48000 Hz, 192000
                    // bytes per second, block align 4, 16 bits, and no extra bytes.
                    bw.Write(18);
                    bw.Write((ushort)1);
                    bw.Write((ushort)2);
                    bw.Write(48000);
                    bw.Write(192000);
                    bw.Write((ushort)4);
                    bw.Write((ushort)16);
                    bw.Write((ushort)0);

                    PatchChunkSize(fs, bw, strlAudSizePos, strlAudDataStart);

                    PatchChunkSize(fs, bw, hdrlSizePos, hdrlDataStart);

                    WriteFourCC(bw, "LIST");
                    long moviSizePos = fs.Position;
                    bw.Write(0);
                    long moviDataStart = fs.Position;
                    WriteFourCC(bw, "movi");

                    uint video00dc = FourCCToUInt("00dc");
                    uint audio01wb = FourCCToUInt("01wb");

                    while (true)
                    {
                        CapturePacket pkt = null;
                        // Only the dequeue is locked. JPEG encoding and file writes happen outside
                        // the lock, so producers are not blocked by them.
                        lock (queueLock)
                            if (packetQueue.Count > 0)
                                pkt = packetQueue.Dequeue();

                        if (pkt == null)
                        {
                            // The stop flag is checked only when the queue is empty, which makes
                            // the writer drain everything queued before it.
                            if (stopRequested) break;
                            wakeEvent.WaitOne(15);
                            continue;
                        }

                        if (pkt.IsVideo)
                        {
                            // Each packet is encoded at the recording size; a 256x224 frame is
                            // tripled to fit 768x672.
                            byte[] jpgBytes = EncodeFrameToJpeg(pkt.Pixels, pkt.Width, pkt.Height, videoW, videoH);

                            uint relativeOffset = (uint)(fs.Position - moviDataStart);
                            uint chunkSize = (uint)jpgBytes.Length;

                            bw.Write(video00dc);
                            bw.Write(chunkSize);
                            bw.Write(jpgBytes);
                            if ((chunkSize & 1) != 0) bw.Write((byte)0);

                            idxTable.Add(new AviIndexItem { Ckid = video00dc, Flags = 0x10, Offset = relativeOffset, Length = chunkSize });
                            totalVideoFrames++;
                        }
                        else if (pkt.PcmBytes != null && pkt.PcmBytes.Length > 0)
                        {
                            uint relativeOffset = (uint)(fs.Position - moviDataStart);
                            uint chunkSize = (uint)pkt.PcmBytes.Length;

                            bw.Write(audio01wb);
                            bw.Write(chunkSize);
                            bw.Write(pkt.PcmBytes);
                            if ((chunkSize & 1) != 0) bw.Write((byte)0);

                            idxTable.Add(new AviIndexItem { Ckid = audio01wb, Flags = 0x10, Offset = relativeOffset, Length = chunkSize });
                            // Accumulated in bytes and divided by 4 at the end to give the audio
                            // stream length in sample frames.
                            totalAudioBytes += chunkSize;
                        }
                    }

                    PatchChunkSize(fs, bw, moviSizePos, moviDataStart);

                    WriteFourCC(bw, "idx1");
                    bw.Write((uint)(idxTable.Count * 16));
                    for (int i = 0; i < idxTable.Count; i++)
                    {
                        AviIndexItem item = idxTable[i];
                        bw.Write(item.Ckid);
                        bw.Write(item.Flags);
                        bw.Write(item.Offset);
                        bw.Write(item.Length);
                    }

                    {
                        // The frame count appears in both the main header and the video stream
                        // header, so both are patched.
                        long finalFileEnd = fs.Position;
                        fs.Position = totalVideoFramesPos;
                        bw.Write(totalVideoFrames);
                        fs.Position = vidLengthPos;
                        bw.Write(totalVideoFrames);
                        fs.Position = audLengthPos;
                        bw.Write((uint)(totalAudioBytes / 4));
                        fs.Position = riffSizePos;
                        bw.Write((uint)(finalFileEnd - 8));

                        fs.Position = finalFileEnd;
                        bw.Flush();
                    }
                }
            }
            catch
            {
                isRecording = false;
                LastSavedPath = "";
            }
        }

        // =====================================================================
        //  HIGH PERFORMANCE MJPEG ENCODER
        // =====================================================================
        private static byte[] EncodeFrameToJpegQuick(int[] srcPixels, int srcW, int srcH, int targetW, int targetH, int quality)
        {
            // The integer scale is derived from the target width. Upscaling happens only when the
            // scaled source matches the target or exceeds it by the one pixel lost to rounding down
            // to even; that extra pixel is cropped, so the frame has the size declared in the AVI
            // header. Any other source is encoded at its own size.
            int localScale = Math.Max(1, (targetW + 1) / Math.Max(1, srcW));
            // Traced: 256x224 targeting 768x672 gives scale 769/256=3 and pads 0, so the frame is
            // upscaled with no crop. A source of 255x239 targeting 764x716 gives scale 3 and pads
            // 1 and 1, so it is upscaled to 765x717 and cropped.
            int padW = srcW * localScale - targetW;
            int padH = srcH * localScale - targetH;
            bool fits = padW >= 0 && padW <= 1 && padH >= 0 && padH <= 1;
            int[] upscaled = (localScale > 1 && fits)
                                ? UpscaleNearestNeighbor(srcPixels, srcW, srcH, localScale)
                                : srcPixels;
            int upW = (upscaled == srcPixels) ? srcW : srcW * localScale;
            int upH = (upscaled == srcPixels) ? srcH : srcH * localScale;
            int encW = fits ? targetW : upW;
            int encH = fits ? targetH : upH;

            // Bgr32 ignores each int's top byte, so alpha has no effect on the JPEG.
            BitmapSource src = BitmapSource.Create(upW, upH, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, upscaled, upW * 4);
            if (encW != upW || encH != upH)
                src = new CroppedBitmap(src, new Int32Rect(0, 0, encW, encH));
            JpegBitmapEncoder enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(src));

            using (MemoryStream ms = new MemoryStream(20480))
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Recordings use quality 92, while replay frames use 78.
        /// </summary>
        private static byte[] EncodeFrameToJpeg(int[] srcPixels, int srcW, int srcH, int targetW, int targetH)
        {
            return EncodeFrameToJpegQuick(srcPixels, srcW, srcH, targetW, targetH, 92);
        }

        /// <summary>
        /// Pixel (x, y) becomes a scale-by-scale block starting at (x*scale, y*scale). Each source
        /// row is expanded horizontally once, and that row is copied to the block's other rows. It
        /// needs unsafe compilation for the pinned pointers.
        /// </summary>
        private static unsafe int[] UpscaleNearestNeighbor(int[] src, int srcW, int srcH, int scale)
        {
            // At scale 1 a copy of the first srcW*srcH pixels is still returned, so the caller
            // always gets a new array.
            if (scale <= 1)
            {
                int[] copy = new int[srcW * srcH];
                Array.Copy(src, 0, copy, 0, copy.Length);
                return copy;
            }

            int dstW = srcW * scale;
            int dstH = srcH * scale;
            int[] dst = new int[dstW * dstH];
            fixed (int* psrc = src, pdst = dst)
            {
                for (int y = 0; y < srcH; y++)
                {
                    int* row = psrc + y * srcW;
                    int* drow = pdst + (y * scale) * dstW;
                    int k = 0;
                    for (int x = 0; x < srcW; x++)
                    {
                        int val = row[x];
                        for (int sx = 0; sx < scale; sx++) drow[k++] = val;
                    }

                    for (int sy = 1; sy < scale; sy++)
                    {
                        int* cloneDst = drow + sy * dstW;
                        for (int col = 0; col < dstW; col++) cloneDst[col] = drow[col];
                    }
                }
            }
            return dst;
        }

        // =====================================================================
        //  RIFF BINARY WRITER HELPERS
        // =====================================================================
        private static void WriteFourCC(BinaryWriter bw, string fourcc)
        {
            bw.Write(Encoding.ASCII.GetBytes(fourcc));
        }

        private static uint FourCCToUInt(string fourcc)
        {
            byte[] b = Encoding.ASCII.GetBytes(fourcc);
            // Packs the bytes little-endian, so writing the uint puts the characters on disk in
            // string order; "00dc" is stored as '0','0','d','c'.
            return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        }

        private static void PatchChunkSize(FileStream fs, BinaryWriter bw, long sizeFieldPos, long chunkDataStart)
        {
            long currentEnd = fs.Position;
            // The size counts the bytes from chunkDataStart to the current end; the stream
            // position is then restored so writing continues where it left off.
            uint actualChunkSize = (uint)(currentEnd - chunkDataStart);
            fs.Position = sizeFieldPos;
            bw.Write(actualChunkSize);
            fs.Position = currentEnd;
        }

        private static string SanitizeFileName(string name)
        {
            // Keeps letters, digits, underscores and hyphens, so "Super Game: 2!" becomes
            // "SuperGame2". It falls back to "Game" when nothing is left.
            if (string.IsNullOrEmpty(name)) return "Game";
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
                if (Char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : "Game";
        }

        public void Dispose()
        {
            // Stops and joins any active writer before the event it waits on is closed.
            StopRecording();
            if (wakeEvent != null)
            {
                wakeEvent.Close();
                wakeEvent = null;
            }
        }

        /// <summary>
        /// Holds one queued item. When IsVideo is true it carries Pixels, Width and Height;
        /// otherwise it carries PcmBytes.
        /// </summary>
        private class CapturePacket
        {
            public bool IsVideo;
            public int[] Pixels;
            public int Width;
            public int Height;
            public byte[] PcmBytes;
        }

        /// <summary>
        /// Mirrors one 16-byte idx1 entry, written field by field in this order.
        /// </summary>
        private struct AviIndexItem
        {
            public uint Ckid;
            public uint Flags;
            public uint Offset;
            public uint Length;
        }
    }

    /// <summary>Minimal per-game metadata record.</summary>
    public sealed class GameMetadataRecord
    {
        public string GameKey = "";
        public string Genre = "";
        public string ReleaseYear = "";
        public string Summary = "";
    }
}
