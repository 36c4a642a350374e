/*
 * Streams emulator audio to a Windows waveOut device as 48 kHz stereo 16-bit PCM. The core thread
 * calls PushCoreStereoFrames, which low-pass filters each frame and linearly resamples it into a
 * single-producer/single-consumer ring of separate left and right arrays. The resampling rate is
 * nudged so the ring stays near a target fill. A background pump thread wakes on the device event
 * or a short timeout, refills each hardware buffer the driver has marked done, applies volume and
 * soft clipping, and resubmits it. Device switching and Dispose take the same deviceLock as the
 * refill, so a refill never overlaps them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LorvaRen
{
    public class StudioAudioEngine : IDisposable
    {
        /// <summary>
        /// The WAVEFORMATEX in OpenDeviceInternal is built from this rate, with a block align of 4
        /// bytes (2 channels × 16 bits).
        /// </summary>
        public const int OUTPUT_RATE = 48000;

        /// <summary>
        /// Win32 waveOut values: CALLBACK_EVENT makes waveOutOpen treat its callback argument as an
        /// event handle to signal, and the driver sets WHDR_DONE on a header once it has played
        /// that buffer.
        /// </summary>
        private const int CALLBACK_EVENT = 0x00050000;
        private const int WHDR_DONE = 0x00000001;
        private const int WHDR_PREPARED = 0x00000002;

        // Six 1024-frame buffers = 128 ms at 48 kHz.
        private const int NUM_HW_BUFFERS = 6;
        private const int HW_FRAMES = 1024;
        /// <summary>
        /// Each buffer holds 1024 frames, which is 2048 interleaved shorts or 4096 bytes.
        /// </summary>
        private const int HW_SHORTS = HW_FRAMES * 2;
        private const int HW_BYTES = HW_SHORTS * 2;

        /// <summary>
        /// The ring size is a power of two, so masking with 16383 replaces modulo. One slot is
        /// always left empty so that full and empty can be told apart. TARGET_FILL_FRAMES of 3200
        /// is about 67 ms at 48 kHz.
        /// </summary>
        private const int RING_FRAMES = 16384;
        private const int RING_MASK = RING_FRAMES - 1;
        private const int TARGET_FILL_FRAMES = 3200;

        private readonly object deviceLock = new object();

        private readonly short[] ringLeft = new short[RING_FRAMES];
        private readonly short[] ringRight = new short[RING_FRAMES];

        private volatile int writePos; // producer = core thread
        private volatile int readPos;  // consumer = AudioPump
        private AutoResetEvent? audioWakeEvent;
        private volatile bool suspended = false;

        private IntPtr hWaveOut = IntPtr.Zero;
        public int ActiveDeviceId = -1;
        
        private IntPtr[] hdrPtrs = new IntPtr[NUM_HW_BUFFERS];
        private IntPtr[] pcmPtrs = new IntPtr[NUM_HW_BUFFERS];
        
        private Thread? audioThread;
        private volatile bool disposed;

        /// <summary>
        /// Fractional position between prevL/prevR and the current filtered sample; it carries
        /// across calls so resampling is continuous between pushes.
        /// </summary>
        private double phase;
        private short prevL, prevR;
        /// <summary>
        /// The last samples taken from the ring, kept so an underrun can fade out from them instead
        /// of jumping to zero.
        /// </summary>
        private short lastOutL, lastOutR;
        private short[] mixChunk = new short[HW_SHORTS];
        
        /// <summary>
        /// State of the one-pole low-pass filter, one value per channel.
        /// </summary>
        private float lpL = 0f, lpR = 0f;
        private double inputRate = 44100.0;

        /// <summary>
        /// Invoked on the pump thread with mixChunk and 2048 shorts. The same array is overwritten
        /// on the next fill, so a handler that keeps the data must copy it.
        /// </summary>
        public Action<short[], int>? OnPcmChunkMixed;

        /// <summary>
        /// Suspending empties the ring so stale audio is not played on resume. Setting the event
        /// makes a parked pump re-read the flag at once instead of after its 250 ms wait.
        /// </summary>
        public void SetSuspended(bool suspend)
        {
            suspended = suspend;
            if (suspend) ClearBuffer();
            if (audioWakeEvent != null)
            {
                try { audioWakeEvent.Set(); } catch { }
            }
        }

        /// <summary>
        /// Starts muted: buffers are still filled and submitted, but they carry zeros until a
        /// caller clears this flag.
        /// </summary>
        public volatile bool Muted = true;
        public volatile int VolumePercent = 100;

        /// <summary>
        /// The event must exist before OpenDeviceInternal, because its handle is passed to
        /// waveOutOpen. The device is opened before the pump starts, so the first pump pass already
        /// sees the primed buffers.
        /// </summary>
        public StudioAudioEngine(double coreSampleRate)
        {
            SetInputSampleRate(coreSampleRate);
            audioWakeEvent = new AutoResetEvent(false);

            OpenDeviceInternal(-1);

            audioThread = new Thread(AudioPumpLoop);
            audioThread.IsBackground = true;
            audioThread.Priority = ThreadPriority.Highest;
            audioThread.Name = "StudioWaveOutPump";
            audioThread.Start();
        }

        /// <summary>
        /// Device ids run from 0 up to waveOutGetNumDevs()-1. Any device whose caps query fails is
        /// skipped, and an exception ends the scan with whatever was collected so far.
        /// </summary>
        public static KeyValuePair<int, string>[] GetOutputDevices()
        {
            var list = new List<KeyValuePair<int, string>>();
            try
            {
                int num = Win32.waveOutGetNumDevs();
                int capsSize = Marshal.SizeOf(typeof(Win32.WAVEOUTCAPSW));
                for (int i = 0; i < num; i++)
                {
                    if (Win32.waveOutGetDevCapsW((IntPtr)i, out var caps, capsSize) == 0)
                    {
                        string name = string.IsNullOrEmpty(caps.szPname) ? $"Audio Device {i}" : caps.szPname.Trim();
                        list.Add(new KeyValuePair<int, string>(i, name));
                    }
                }
            }
            catch { }
            return list.ToArray();
        }

        /// <summary>
        /// Closing and reopening inside the lock keeps the pump from touching headers while they
        /// are freed. ClearBuffer then drops audio that was queued for the old device.
        /// </summary>
        public void SwitchOutputDevice(int deviceId)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(deviceLock, ref lockTaken);
                CloseDeviceInternal();
                OpenDeviceInternal(deviceId);
                ClearBuffer();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(deviceLock);
            }
            // Kick the pump so the newly opened device is filled immediately
            // instead of sitting silent until the next 12 ms wake.
            if (audioWakeEvent != null) audioWakeEvent.Set();
        }

        /// <summary>
        /// Id -1 is the wave mapper. If both the requested device and the mapper fail, hWaveOut
        /// stays zero and no buffers are allocated, so pushes return early and the pump skips its
        /// work. On success, six silent buffers are queued; as each finishes, the driver sets
        /// WHDR_DONE and signals the event, which drives the pump.
        /// </summary>
        private void OpenDeviceInternal(int deviceId)
        {
            ActiveDeviceId = deviceId;
            Win32.WAVEFORMATEX wfx = new Win32.WAVEFORMATEX
            {
                wFormatTag = 1,
                nChannels = 2,
                nSamplesPerSec = (uint)OUTPUT_RATE,
                wBitsPerSample = 16,
                nBlockAlign = 4,
                nAvgBytesPerSec = (uint)(OUTPUT_RATE * 4),
                cbSize = 0
            };

            // This raw handle remains usable only while audioWakeEvent is open; Dispose closes the
            // event after closing the device.
            IntPtr hEvent = audioWakeEvent!.SafeWaitHandle.DangerousGetHandle();
            int res = Win32.waveOutOpen(out hWaveOut, deviceId, ref wfx, hEvent, IntPtr.Zero, CALLBACK_EVENT);

            if (res != 0 && deviceId != -1)
            {
                // Fallback to default mapper (-1) if the selected device is missing or fails
                ActiveDeviceId = -1;
                res = Win32.waveOutOpen(out hWaveOut, -1, ref wfx, hEvent, IntPtr.Zero, CALLBACK_EVENT);
            }

            if (res != 0)
            {
                hWaveOut = IntPtr.Zero;
                return;
            }

            Array.Clear(mixChunk, 0, mixChunk.Length);
            int hdrSize = Marshal.SizeOf(typeof(Win32.WAVEHDR));
            for (int b = 0; b < NUM_HW_BUFFERS; b++)
            {
                pcmPtrs[b] = Marshal.AllocHGlobal(HW_BYTES);
                Marshal.Copy(mixChunk, 0, pcmPtrs[b], HW_SHORTS);

                hdrPtrs[b] = Marshal.AllocHGlobal(hdrSize);
                var hdr = new Win32.WAVEHDR
                {
                    lpData = pcmPtrs[b],
                    dwBufferLength = HW_BYTES,
                    dwFlags = 0u
                };
                Marshal.StructureToPtr(hdr, hdrPtrs[b], false);

                Win32.waveOutPrepareHeader(hWaveOut, hdrPtrs[b], hdrSize);
                Win32.waveOutWrite(hWaveOut, hdrPtrs[b], hdrSize);
            }
        }

        /// <summary>
        /// waveOutReset returns every pending buffer first, so each header can be unprepared before
        /// its memory is freed.
        /// </summary>
        private void CloseDeviceInternal()
        {
            if (hWaveOut != IntPtr.Zero)
            {
                int hdrSize = Marshal.SizeOf(typeof(Win32.WAVEHDR));
                try { Win32.waveOutReset(hWaveOut); } catch { }

                for (int b = 0; b < NUM_HW_BUFFERS; b++)
                {
                    if (hdrPtrs[b] != IntPtr.Zero)
                    {
                        try { Win32.waveOutUnprepareHeader(hWaveOut, hdrPtrs[b], hdrSize); } catch { }
                        Marshal.FreeHGlobal(hdrPtrs[b]);
                        hdrPtrs[b] = IntPtr.Zero;
                    }
                    if (pcmPtrs[b] != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pcmPtrs[b]);
                        pcmPtrs[b] = IntPtr.Zero;
                    }
                }

                try { Win32.waveOutClose(hWaveOut); } catch { }
                hWaveOut = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Rates outside the exclusive range 4000–192000 are ignored. A change restarts the
        /// interpolation phase.
        /// </summary>
        public void SetInputSampleRate(double rate)
        {
            if (rate > 4000 && rate < 192000)
            {
                inputRate = rate;
                phase = 0.0;
            }
        }

        /// <summary>
        /// Masking handles wraparound: with writePos 100 and readPos 16300, (100-16300) &amp; 16383
        /// = 184 frames.
        /// </summary>
        public int BufferedFrames => (writePos - readPos) & RING_MASK;

        // Called on the core thread right after each emulated frame's audio.
        public unsafe void PushCoreStereoFrames(short* interleavedSrc, int frameCount)
        {
            if (hWaveOut == IntPtr.Zero || frameCount <= 0) return;

            int currentFill = (writePos - readPos) & RING_MASK;
            // err is positive when the ring is under target. For a fill of 1600, err = 0.5, the
            // rate becomes 48000×1.003 = 48144, and step = 44100/48144 ≈ 0.916 instead of 0.91875.
            // Smaller steps emit more output frames per input frame, so the ring refills.
            double err = (double)(TARGET_FILL_FRAMES - currentFill) / TARGET_FILL_FRAMES;
            if (err > 1.0) err = 1.0; else if (err < -1.0) err = -1.0;
            
            double dynamicOutRate = OUTPUT_RATE * (1.0 + err * 0.006);
            double step = inputRate / dynamicOutRate;

            int wp = writePos;
            int rp = readPos;

            for (int i = 0; i < frameCount; i++)
            {
                short raw_l = interleavedSrc[i * 2];
                short raw_r = interleavedSrc[i * 2 + 1];
                
                // A one-pole low-pass filter: each output moves 94% of the way toward the new
                // input, which removes only the sharpest edges.
                lpL = lpL + 0.94f * (raw_l - lpL);
                lpR = lpR + 0.94f * (raw_r - lpR);
                
                short curr_l = (short)lpL;
                short curr_r = (short)lpR;

                // Emits output frames while the phase stays below 1, interpolating between the
                // previous and current filtered samples. At step 0.91875, this averages about 1.09
                // outputs per input.
                while (phase < 1.0)
                {
                    float f = (float)phase;
                    short l = (short)(prevL + (curr_l - prevL) * f);
                    short r = (short)(prevR + (curr_r - prevR) * f);

                    int nextWp = (wp + 1) & RING_MASK;
                    if (nextWp != rp) // ring full: drop the sample, never block
                    {
                        ringLeft[wp] = l;
                        ringRight[wp] = r;
                        wp = nextWp;
                    }
                    phase += step;
                }
                // Keeps the fractional remainder for the next input frame.
                phase -= 1.0;
                prevL = curr_l;
                prevR = curr_r;
            }
            // writePos is published once, after all samples are stored, so the pump only sees
            // completed data.
            writePos = wp;
        }

        private void AudioPumpLoop()
        {
            int hdrSize = Marshal.SizeOf(typeof(Win32.WAVEHDR));

            while (!disposed)
            {
                if (suspended)
                {
                    // Emulator not running — park the pump.
                    audioWakeEvent!.WaitOne(250);
                    continue;
                }

                // Wakes on the driver's completion signal or on an explicit Set, and otherwise
                // after 12 ms.
                audioWakeEvent!.WaitOne(12);
                if (disposed) return;

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(deviceLock, ref lockTaken);
                    // The continue still runs the finally, so the lock is released.
                    if (hWaveOut == IntPtr.Zero) continue;

                    for (int b = 0; b < NUM_HW_BUFFERS; b++)
                    {
                        if (hdrPtrs[b] == IntPtr.Zero) continue;
                        var hdr = (Win32.WAVEHDR)Marshal.PtrToStructure(hdrPtrs[b], typeof(Win32.WAVEHDR))!;

                        // Only buffers the driver has finished are refilled. Resetting the flags
                        // to PREPARED clears DONE before the buffer is resubmitted.
                        if ((hdr.dwFlags & WHDR_DONE) != 0)
                        {
                            hdr.dwFlags = WHDR_PREPARED;
                            Marshal.StructureToPtr(hdr, hdrPtrs[b], false);

                            FillHardwareBuffer();
                            Marshal.Copy(mixChunk, 0, pcmPtrs[b], HW_SHORTS);

                            Win32.waveOutWrite(hWaveOut, hdrPtrs[b], hdrSize);
                        }
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(deviceLock);
                }
            }
        }

        // Volume gain with soft clipping beyond +/-24000.
        private static short ApplyConsoleMasteringGain(int rawSample, int gainFixed256)
        {
            int boosted = (rawSample * gainFixed256) >> 8;
            if (boosted > 24000)
            {
                int overflow = boosted - 24000;
                boosted = 24000 + (8767 * overflow) / (8767 + overflow);
            }
            else if (boosted < -24000)
            {
                int overflow = -24000 - boosted;
                boosted = -24000 - (8767 * overflow) / (8767 + overflow);
            }
            return (short)boosted;
        }

        private void FillHardwareBuffer()
        {
            // Volatile settings are read once so the whole chunk uses consistent values.
            // VolumePercent 100 gives a gain of 256, and 50 gives 128.
            bool isMuted = Muted;
            int vol = VolumePercent;
            int gainFixed256 = (vol * 256) / 100;
            int rp = readPos;
            int wpL = writePos;

            for (int i = 0; i < HW_FRAMES; i++)
            {
                short l, r;
                if (rp != wpL)
                {
                    l = ringLeft[rp];
                    r = ringRight[rp];
                    rp = (rp + 1) & RING_MASK;
                    lastOutL = l; lastOutR = r;
                }
                else
                {
                    // On underrun the last sample decays by 31/32 per frame (1000, 968, 937, …),
                    // which avoids a click.
                    lastOutL = (short)(lastOutL * 31 / 32);
                    lastOutR = (short)(lastOutR * 31 / 32);
                    l = lastOutL; r = lastOutR;
                }

                // Muted output still consumes the ring, so the ring does not fill up while muted.
                if (isMuted || vol <= 0)
                {
                    mixChunk[i * 2] = 0;
                    mixChunk[i * 2 + 1] = 0;
                }
                else
                {
                    mixChunk[i * 2] = ApplyConsoleMasteringGain(l, gainFixed256);
                    mixChunk[i * 2 + 1] = ApplyConsoleMasteringGain(r, gainFixed256);
                }
            }

            // readPos is published after the loop, which frees all consumed slots for the producer
            // at once.
            readPos = rp;
            var handler = OnPcmChunkMixed;
            if (handler != null)
            {
                // Exceptions from the handler are swallowed so the pump thread keeps running.
                try { handler(mixChunk, HW_SHORTS); } catch { }
            }
        }

        /// <summary>
        /// Drops unread audio by moving readPos to writePos, and zeroes the resampler, filter and
        /// fade state so the next push starts from silence.
        /// </summary>
        public void ClearBuffer()
        {
            readPos = writePos;
            phase = 0.0;
            prevL = 0; prevR = 0;
            lpL = 0f; lpR = 0f;
            lastOutL = 0; lastOutR = 0;
        }

        /// <summary>
        /// The order matters: flag the pump, wake it, and wait up to 300 ms for it to exit. Then
        /// close the device under the lock, and close the event last because the driver was
        /// signaling its handle.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            if (audioWakeEvent != null) audioWakeEvent.Set();
            if (audioThread != null && audioThread.IsAlive) audioThread.Join(300);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(deviceLock, ref lockTaken);
                CloseDeviceInternal();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(deviceLock);
            }

            if (audioWakeEvent != null)
            {
                audioWakeEvent.Close();
                audioWakeEvent = null;
            }
        }
    }
}
