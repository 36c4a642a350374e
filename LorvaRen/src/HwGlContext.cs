/*
 * Gives a caller an offscreen OpenGL context on Windows and a way to copy what it draws into a
 * caller-owned BGRA32 buffer. Create builds a hidden window, sets a pixel format and makes a
 * legacy WGL context current. When a core profile is asked for, it swaps that context for one made
 * with wglCreateContextAttribsARB, then resolves the framebuffer and buffer entry points through
 * GetProc. EnsureFbo sizes a texture-backed framebuffer, and ReadFrame copies its lower-left w×h
 * region out, through two alternating pixel buffers when they load or through a direct
 * glReadPixels otherwise. Every GL call assumes this context is current on the calling thread,
 * which Create leaves it and MakeCurrent restores; Dispose deletes the GL objects, the context and
 * the window.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace LorvaRen
{
    /// <summary>
    /// Offscreen OpenGL capture layer: hidden window + WGL context, an FBO with a
    /// colour texture (and optional depth/stencil renderbuffer) and a two-PBO
    /// asynchronous BGRA readback.
    /// </summary>
    internal sealed class HwGlContext : IDisposable
    {
        // WGL
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWindowEx(uint exStyle, string cls, string name, uint style,
            int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hWnd);
        /// <summary>
        /// The device context taken with GetDC in Create is handed back with ReleaseDC in Dispose,
        /// before the window is destroyed.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        /// <summary>
        /// Field order and widths follow the Win32 PIXELFORMATDESCRIPTOR so it can be passed by ref
        /// to ChoosePixelFormat and SetPixelFormat; nSize is filled from Marshal.SizeOf at run
        /// time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PIXELFORMATDESCRIPTOR
        {
            public ushort nSize, nVersion; public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift,
                        cBlueBits, cBlueShift, cAlphaBits, cAlphaShift,
                        cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits,
                        cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }
        [DllImport("gdi32.dll")] static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR pfd);
        [DllImport("gdi32.dll")] static extern bool SetPixelFormat(IntPtr hdc, int fmt, ref PIXELFORMATDESCRIPTOR pfd);
        /// <summary>
        /// LoadLibrary and GetProcAddress back the fallback in GetProc for entry points that
        /// opengl32.dll exports itself.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr h, string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr LoadLibrary(string name);
        [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr hdc);
        [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr hdc, IntPtr ctx);
        [DllImport("opengl32.dll")] static extern bool wglDeleteContext(IntPtr ctx);
        [DllImport("opengl32.dll", CharSet = CharSet.Ansi)] static extern IntPtr wglGetProcAddress(string name);
        /// <summary>
        /// Only OpenGL 1.1 functions are bound statically, since opengl32.dll exports those; later
        /// ones go through the delegates below.
        /// </summary>
        [DllImport("opengl32.dll")] static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, IntPtr data);
        [DllImport("opengl32.dll")] static extern void glPixelStorei(uint pname, int param);
        [DllImport("opengl32.dll")] static extern void glGenTextures(int n, out uint tex);
        [DllImport("opengl32.dll")] static extern void glDeleteTextures(int n, ref uint tex);
        [DllImport("opengl32.dll")] static extern void glBindTexture(uint target, uint tex);
        [DllImport("opengl32.dll")] static extern void glTexParameteri(uint target, uint pname, int param);
        [DllImport("opengl32.dll")] static extern void glTexImage2D(uint target, int level, int internalFmt, int w, int h, int border, uint format, uint type, IntPtr data);
        [DllImport("opengl32.dll")] static extern uint glGetError();

        // GL enums
        const uint GL_TEXTURE_2D = 0x0DE1;
        const uint GL_TEXTURE_MIN_FILTER = 0x2801;
        const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        const uint GL_TEXTURE_WRAP_S = 0x2802;
        const uint GL_TEXTURE_WRAP_T = 0x2803;
        const int GL_NEAREST = 0x2600;
        const uint GL_CLAMP_TO_EDGE = 0x812F;
        const uint GL_RGBA8 = 0x8058;
        const uint GL_RGBA = 0x1908;
        /// <summary>
        /// GL_BGRA with GL_UNSIGNED_BYTE is the readback format, giving the B,G,R,A byte order
        /// written to the destination buffer.
        /// </summary>
        const uint GL_BGRA = 0x80E1;
        const uint GL_UNSIGNED_BYTE = 0x1401;
        const uint GL_PACK_ALIGNMENT = 0x0D05;
        /// <summary>
        /// Used by EnsureFbo; GL_FRAMEBUFFER_COMPLETE is also the status assumed when
        /// glCheckFramebufferStatus did not load.
        /// </summary>
        const uint GL_FRAMEBUFFER = 0x8D40;
        const uint GL_RENDERBUFFER = 0x8D41;
        const uint GL_COLOR_ATTACHMENT0 = 0x8CE0;
        const uint GL_DEPTH_STENCIL_ATTACHMENT = 0x821A;
        const uint GL_DEPTH24_STENCIL8 = 0x88F0;
        const uint GL_FRAMEBUFFER_COMPLETE = 0x8CD5;

        /// <summary>
        /// Win32 handles owned by this object; hOpenGl is loaded lazily by GetProc the first time a
        /// name misses wglGetProcAddress.
        /// </summary>
        IntPtr hwnd = IntPtr.Zero, hdc = IntPtr.Zero, ctx = IntPtr.Zero, hOpenGl = IntPtr.Zero;

        /// <summary>
        /// GL object names; 0 means not created, and DestroyFbo deletes only the non-zero ones.
        /// </summary>
        uint fbo, colorTex, depthRb;
        uint pbo0, pbo1;
        /// <summary>
        /// pboW/pboH is the size both PBOs were allocated for; pboIdx (0 or 1) picks which one
        /// receives the next glReadPixels, and pboPrimed stays false until the first readback.
        /// </summary>
        int pboW, pboH, pboIdx;
        bool pboPrimed;
        /// <summary>
        /// Allocated FBO size, which only grows; ReadFrame may read a smaller w×h from it.
        /// </summary>
        int fboW, fboH;
        /// <summary>
        /// Recorded by Create and used by every EnsureFbo; either flag alone gets the same packed
        /// depth/stencil renderbuffer.
        /// </summary>
        bool wantDepth, wantStencil;

        /// <summary>
        /// True only after ReadFrame has allocated both PBOs, since EnsurePbos is called nowhere
        /// else; DestroyFbo makes it false again.
        /// </summary>
        public bool PboActive { get { return pbo0 != 0 && pbo1 != 0; } }
        /// <summary>
        /// Name of the framebuffer ReadFrame reads from; 0 until EnsureFbo succeeds, and again
        /// after a failed EnsureFbo or Dispose.
        /// </summary>
        public uint Fbo { get { return fbo; } }
        public int FboWidth { get { return fboW; } }
        public int FboHeight { get { return fboH; } }

        // ---- GL 2.0+ typed delegates (opengl32.dll's GetProcAddress does NOT expose these; wglGetProcAddress is required) ----
        private delegate void DGenFb(int n, out uint id);
        private delegate void DBindFb(uint target, uint id);
        private delegate void DDelFb(int n, ref uint id);
        private delegate void DFbTex(uint target, uint attach, uint textarget, uint tex, int level);
        private delegate void DGenRb(int n, out uint id);
        private delegate void DBindRb(uint target, uint id);
        private delegate void DDelRb(int n, ref uint id);
        private delegate void DRbStorage(uint target, uint fmt, int w, int h);
        private delegate void DFbRb(uint target, uint attach, uint rbTarget, uint rb);
        private delegate uint DCheckFb(uint target);
        private delegate void DGenBuf(int n, out uint id);
        private delegate void DBindBuf(uint target, uint id);
        private delegate void DDelBuf(int n, ref uint id);
        private delegate void DBufData(uint target, IntPtr size, IntPtr data, uint usage);
        private delegate IntPtr DMapBuf(uint target, uint access);
        private delegate byte DUnmapBuf(uint target);
        /// <summary>
        /// Takes a pointer to a zero-terminated list of attribute/value pairs, which Create builds
        /// on the stack.
        /// </summary>
        private unsafe delegate IntPtr DCreateAttribs(IntPtr hdc, IntPtr share, int* attribs);

        /// <summary>
        /// Filled by Create after the final context is current; a name that does not resolve leaves
        /// its field null.
        /// </summary>
        DGenFb glGenFramebuffers;
        DBindFb glBindFramebuffer;
        DDelFb glDeleteFramebuffers;
        DFbTex glFramebufferTexture2D;
        DGenRb glGenRenderbuffers;
        DBindRb glBindRenderbuffer;
        DDelRb glDeleteRenderbuffers;
        DRbStorage glRenderbufferStorage;
        DFbRb glFramebufferRenderbuffer;
        DCheckFb glCheckFramebufferStatus;
        DGenBuf glGenBuffers;
        DBindBuf glBindBuffer;
        DDelBuf glDeleteBuffers;
        DBufData glBufferData;
        DMapBuf glMapBuffer;
        DUnmapBuf glUnmapBuffer;

        /// <summary>
        /// Message for the last failure in Create or EnsureFbo; a later success does not clear it.
        /// </summary>
        public string LastError = "";
        public string GlVersion = "";

        /// <summary>
        /// Wraps the address GetProc finds as delegate type T, or returns null when there is none,
        /// which the null checks in Create, EnsureFbo, DestroyFbo and EnsurePbos rely on.
        /// </summary>
        T Load<T>(string name) where T : class
        {
            IntPtr p = GetProc(name);
            if (p == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        // wglGetProcAddress returns null (or 1/2/3/-1) for functions exported directly by
        // opengl32.dll; in that case fall back to GetProcAddress on opengl32.dll.
        public IntPtr GetProc(string name)
        {
            IntPtr p = wglGetProcAddress(name);
            long pv = p.ToInt64();
            if (p == IntPtr.Zero || pv == 1 || pv == 2 || pv == 3 || pv == -1)
            {
                // The module handle is cached, so LoadLibrary runs at most once per instance.
                if (hOpenGl == IntPtr.Zero) hOpenGl = LoadLibrary("opengl32.dll");
                p = GetProcAddress(hOpenGl, name);
            }
            // Can still be IntPtr.Zero when neither lookup finds the name.
            return p;
        }

        /// <summary>
        /// Hidden window + pixel format + WGL context, current on the calling thread. ctxType 3
        /// (libretro OPENGL_CORE) asks wglCreateContextAttribsARB for a major.minor core profile;
        /// ctxType 1 keeps the legacy context. depth/stencil decide the FBO's renderbuffer.
        /// </summary>
        public unsafe bool Create(uint ctxType, uint major, uint minor, bool depth, bool stencil)
        {
            // Stored before anything can fail, so EnsureFbo later knows whether to attach a
            // depth/stencil renderbuffer.
            wantDepth = depth;
            wantStencil = stencil;
            try
            {
                // WS_POPUP, never shown: the context only renders into our FBO.
                hwnd = CreateWindowEx(0, "STATIC", "", 0x80000000, 0, 0, 16, 16, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                // Each early return leaves the handles already made in their fields, so Dispose
                // still releases them.
                if (hwnd == IntPtr.Zero) { LastError = "CreateWindowEx " + Marshal.GetLastWin32Error(); return false; }
                hdc = GetDC(hwnd);

                PIXELFORMATDESCRIPTOR pfd = new PIXELFORMATDESCRIPTOR();
                pfd.nSize = (ushort)Marshal.SizeOf(typeof(PIXELFORMATDESCRIPTOR));
                pfd.nVersion = 1;
                pfd.dwFlags = 0x04 | 0x20 | 0x01;   // PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER
                pfd.iPixelType = 0;                 // PFD_TYPE_RGBA
                pfd.cColorBits = 32;
                pfd.cAlphaBits = 8;
                pfd.cDepthBits = 24;
                pfd.cStencilBits = 8;
                // ChoosePixelFormat returns 0 when nothing matches; otherwise its closest format
                // is applied with SetPixelFormat, which Windows allows only once per window.
                int fmt = ChoosePixelFormat(hdc, ref pfd);
                if (fmt == 0 || !SetPixelFormat(hdc, fmt, ref pfd)) { LastError = "SetPixelFormat failed"; return false; }

                // This legacy context is kept as-is for any ctxType other than 3.
                ctx = wglCreateContext(hdc);
                if (ctx == IntPtr.Zero || !wglMakeCurrent(hdc, ctx)) { LastError = "wglCreateContext failed"; return false; }

                if (ctxType == 3)
                {
                    // wglCreateContextAttribsARB only resolves while a (legacy) context is current.
                    DCreateAttribs createAttribs = Load<DCreateAttribs>("wglCreateContextAttribsARB");
                    if (createAttribs == null) { LastError = "wglCreateContextAttribsARB missing"; return false; }
                    // Seven ints: three attribute/value pairs plus the 0 that ends the list.
                    int* attribs = stackalloc int[7];
                    attribs[0] = 0x2091; attribs[1] = (int)major;   // WGL_CONTEXT_MAJOR_VERSION_ARB
                    attribs[2] = 0x2092; attribs[3] = (int)minor;   // WGL_CONTEXT_MINOR_VERSION_ARB
                    attribs[4] = 0x9126; attribs[5] = 0x1;          // WGL_CONTEXT_PROFILE_MASK_ARB = CORE
                    attribs[6] = 0;
                    // IntPtr.Zero as the share context, so the core context shares no objects with
                    // another context.
                    IntPtr coreCtx = createAttribs(hdc, IntPtr.Zero, attribs);
                    if (coreCtx == IntPtr.Zero) { LastError = "GL " + major + "." + minor + " core context failed"; return false; }
                    // The legacy context is detached and deleted before the core one is made
                    // current, leaving ctx as the only live context.
                    wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                    wglDeleteContext(ctx);
                    ctx = coreCtx;
                    if (!wglMakeCurrent(hdc, ctx)) { LastError = "wglMakeCurrent failed"; return false; }
                }

                // Resolved only now, with the final context current, so the pointers belong to the
                // context that will use them.
                glGenFramebuffers = Load<DGenFb>("glGenFramebuffers");
                glBindFramebuffer = Load<DBindFb>("glBindFramebuffer");
                glDeleteFramebuffers = Load<DDelFb>("glDeleteFramebuffers");
                glFramebufferTexture2D = Load<DFbTex>("glFramebufferTexture2D");
                glGenRenderbuffers = Load<DGenRb>("glGenRenderbuffers");
                glBindRenderbuffer = Load<DBindRb>("glBindRenderbuffer");
                glDeleteRenderbuffers = Load<DDelRb>("glDeleteRenderbuffers");
                glRenderbufferStorage = Load<DRbStorage>("glRenderbufferStorage");
                glFramebufferRenderbuffer = Load<DFbRb>("glFramebufferRenderbuffer");
                glCheckFramebufferStatus = Load<DCheckFb>("glCheckFramebufferStatus");
                glGenBuffers = Load<DGenBuf>("glGenBuffers");
                glBindBuffer = Load<DBindBuf>("glBindBuffer");
                glDeleteBuffers = Load<DDelBuf>("glDeleteBuffers");
                glBufferData = Load<DBufData>("glBufferData");
                glMapBuffer = Load<DMapBuf>("glMapBuffer");
                glUnmapBuffer = Load<DUnmapBuf>("glUnmapBuffer");

                // EnsureFbo and ReadFrame call these without a null check.
                if (glGenFramebuffers == null || glBindFramebuffer == null || glFramebufferTexture2D == null
                    || ((depth || stencil) && (glGenRenderbuffers == null || glBindRenderbuffer == null || glRenderbufferStorage == null || glFramebufferRenderbuffer == null)))
                {
                    LastError = "no framebuffer object support";
                    return false;
                }
                // Success leaves the context current on the calling thread; no FBO exists until
                // EnsureFbo is called.
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a failed delegate marshal, also land in LastError, so
                // failure is reported only through the return value.
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fails when Create never produced a context or after Dispose; EnsureFbo and ReadFrame
        /// need this context current on their thread.
        /// </summary>
        public bool MakeCurrent() { return ctx != IntPtr.Zero && wglMakeCurrent(hdc, ctx); }
        /// <summary>
        /// Detaches whatever context is current on the calling thread, not only this one.
        /// </summary>
        public void Release() { wglMakeCurrent(IntPtr.Zero, IntPtr.Zero); }

        /// <summary>
        /// Needs the context current, and sizes below 1 are raised to 1. Example: with a 640×480
        /// FBO, a request for 320×240 reuses it, while 320×720 rebuilds it at 640×720 because width
        /// never drops.
        /// </summary>
        public bool EnsureFbo(int w, int h)
        {
            if (w < 1) w = 1; if (h < 1) h = 1;
            if (fbo != 0 && w <= fboW && h <= fboH) return true; // reuse (only grow, never shrink)
            // when growing, never go below the current size in either dimension
            if (w < fboW) w = fboW;
            if (h < fboH) h = fboH;
            // DestroyFbo also deletes the PBOs, so the next ReadFrame reallocates them at its
            // requested size.
            DestroyFbo();

            // The colour texture uses nearest filtering and edge clamping; glTexImage2D with a
            // null pointer allocates w×h RGBA8 storage without uploading data.
            glGenTextures(1, out colorTex);
            glBindTexture(GL_TEXTURE_2D, colorTex);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MIN_FILTER, GL_NEAREST);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_MAG_FILTER, GL_NEAREST);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_S, (int)GL_CLAMP_TO_EDGE);
            glTexParameteri(GL_TEXTURE_2D, GL_TEXTURE_WRAP_T, (int)GL_CLAMP_TO_EDGE);
            glTexImage2D(GL_TEXTURE_2D, 0, (int)GL_RGBA8, w, h, 0, GL_RGBA, GL_UNSIGNED_BYTE, IntPtr.Zero);

            // The FBO stays bound when EnsureFbo returns successfully, so drawing that follows
            // goes into the texture.
            glGenFramebuffers(1, out fbo);
            glBindFramebuffer(GL_FRAMEBUFFER, fbo);
            glFramebufferTexture2D(GL_FRAMEBUFFER, GL_COLOR_ATTACHMENT0, GL_TEXTURE_2D, colorTex, 0);
            if (wantDepth || wantStencil)
            {
                glGenRenderbuffers(1, out depthRb);
                glBindRenderbuffer(GL_RENDERBUFFER, depthRb);
                // One packed 24-bit depth / 8-bit stencil buffer of the texture's size serves
                // either flag.
                glRenderbufferStorage(GL_RENDERBUFFER, GL_DEPTH24_STENCIL8, w, h);
                glFramebufferRenderbuffer(GL_FRAMEBUFFER, GL_DEPTH_STENCIL_ATTACHMENT, GL_RENDERBUFFER, depthRb);
            }

            // When glCheckFramebufferStatus did not load, the framebuffer is taken as complete
            // without checking.
            uint st = glCheckFramebufferStatus != null ? glCheckFramebufferStatus(GL_FRAMEBUFFER) : GL_FRAMEBUFFER_COMPLETE;
            // An incomplete buffer is released on failure, so a retry with any size rebuilds it.
            fboW = w; fboH = h;
            // The status is reported in hexadecimal and every object just made is deleted again.
            if (st != GL_FRAMEBUFFER_COMPLETE)
            {
                LastError = "FBO incomplete 0x" + st.ToString("X");
                DestroyFbo();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the PBOs, framebuffer, renderbuffer and texture of the current context, skipping
        /// names that are 0 or whose delete function did not load.
        /// </summary>
        void DestroyFbo()
        {
            try
            {
                if (pbo0 != 0 && glDeleteBuffers != null) glDeleteBuffers(1, ref pbo0);
                if (pbo1 != 0 && glDeleteBuffers != null) glDeleteBuffers(1, ref pbo1);
                if (fbo != 0 && glDeleteFramebuffers != null) glDeleteFramebuffers(1, ref fbo);
                if (depthRb != 0 && glDeleteRenderbuffers != null) glDeleteRenderbuffers(1, ref depthRb);
                if (colorTex != 0) glDeleteTextures(1, ref colorTex);
            }
            catch { }
            // Fields are zeroed even if a delete threw, so the next EnsureFbo or EnsurePbos starts
            // from nothing.
            pbo0 = 0; pbo1 = 0; pboW = 0; pboH = 0; pboIdx = 0; pboPrimed = false;
            fbo = 0; depthRb = 0; colorTex = 0; fboW = 0; fboH = 0;
        }

        // ---- PBO ring (2 buffers, async readback) ----
        void EnsurePbos(int w, int h)
        {
            // Without the buffer-object entry points both names stay 0 and ReadFrame takes the
            // synchronous path.
            if (glGenBuffers == null || glBindBuffer == null || glBufferData == null || glMapBuffer == null || glUnmapBuffer == null) return;
            // A matching size keeps the existing pair, so frames of a steady size allocate
            // nothing.
            if (pbo0 != 0 && pbo1 != 0 && pboW == w && pboH == h) return;
            if (pbo0 != 0 && glDeleteBuffers != null) glDeleteBuffers(1, ref pbo0);
            if (pbo1 != 0 && glDeleteBuffers != null) glDeleteBuffers(1, ref pbo1);
            pbo0 = 0; pbo1 = 0; pboPrimed = false; pboIdx = 0;
            // Four bytes per BGRA pixel, computed in long; for example 1280×720 gives 3,686,400
            // bytes per buffer.
            IntPtr sz = new IntPtr((long)w * h * 4);
            const uint GL_PIXEL_PACK_BUFFER = 0x88EB;
            const uint GL_STREAM_READ = 0x88E1;
            glGenBuffers(1, out pbo0);
            glBindBuffer(GL_PIXEL_PACK_BUFFER, pbo0);
            // A null data pointer reserves storage only; glReadPixels fills it later.
            glBufferData(GL_PIXEL_PACK_BUFFER, sz, IntPtr.Zero, GL_STREAM_READ);
            glGenBuffers(1, out pbo1);
            glBindBuffer(GL_PIXEL_PACK_BUFFER, pbo1);
            glBufferData(GL_PIXEL_PACK_BUFFER, sz, IntPtr.Zero, GL_STREAM_READ);
            // Unbound at the end so the pack target is not left pointing at a PBO.
            glBindBuffer(GL_PIXEL_PACK_BUFFER, 0);
            pboW = w; pboH = h;
        }

        // Mapped PBO'dan görüntüyü (istenirse ALTTAN-YUKARI döndürüp) FLAT BGRA32 yazar.
        // alignment=1 ile glReadPixels sıkı paket; unsafe memcpy satır-satır.
        static unsafe void CopyRows(IntPtr srcPtr, IntPtr dstPtr, int w, int h, bool flipY)
        {
            // Both buffers are assumed tightly packed at w*4 bytes per row, which the pack
            // alignment of 1 set by ReadFrame ensures on the source side.
            int stride = w * 4;
            byte* ps = (byte*)srcPtr.ToPointer();
            byte* pd = (byte*)dstPtr.ToPointer();
            // Without flipping, the whole image is one contiguous copy of stride*h bytes.
            if (!flipY)
            {
                long total = (long)stride * h;
                Buffer.MemoryCopy(ps, pd, total, total);
                return;
            }
            // GL returns the bottom row first, so destination row y takes source row h-1-y; with
            // h=3, source rows 2, 1, 0 land in rows 0, 1, 2.
            for (int y = 0; y < h; y++)
            {
                Buffer.MemoryCopy(ps + (long)(h - 1 - y) * stride, pd + (long)y * stride, (long)stride, (long)stride);
            }
        }

        // Tam çözünürlükte readback + isteğe bağlı aşağı-yukarı döndürme + flat BGRA, ASYNC PBO.
        public unsafe void ReadFrame(int w, int h, IntPtr dst, bool flipY)
        {
            // Nothing is written to dst before an FBO exists. dst must hold at least w*h*4 bytes,
            // and w×h is read from the FBO's lower-left corner.
            if (fbo == 0) return;
            glBindFramebuffer(GL_FRAMEBUFFER, fbo);
            // Pack alignment 1 keeps rows at exactly w*4 bytes, the stride both copy paths use.
            glPixelStorei(GL_PACK_ALIGNMENT, 1);

            // ASYNC READBACK (PBO double-buffer): glReadPixels writes into one PBO while the
            // previous frame is mapped from the other, so only the very first frame blocks.
            EnsurePbos(w, h);

            if (pbo0 != 0 && pbo1 != 0)
            {
                const uint GL_PIXEL_PACK_BUFFER = 0x88EB;
                const uint GL_READ_ONLY = 0x88B8;
                // Trace: on the first call pboIdx is 0, so pixels go into pbo0, which, not yet
                // primed, is mapped right away; on the second call they go into pbo1 while pbo0,
                // holding the first frame, is mapped.
                uint write = pboIdx == 0 ? pbo0 : pbo1;
                uint read = pboIdx == 0 ? pbo1 : pbo0;
                pboIdx ^= 1;

                // GL -> PBO (async; doesn't block once GPU rendering done)
                glBindBuffer(GL_PIXEL_PACK_BUFFER, write);
                // With a pack buffer bound, the last argument is an offset of 0 into it rather
                // than a client pointer.
                glReadPixels(0, 0, w, h, GL_BGRA, GL_UNSIGNED_BYTE, IntPtr.Zero);

                // Once primed, the frame copied to dst is the one read on the previous call, one
                // call behind the one just requested.
                if (pboPrimed)
                {
                    // read previous (already complete) frame
                    glBindBuffer(GL_PIXEL_PACK_BUFFER, read);
                    IntPtr mp = glMapBuffer(GL_PIXEL_PACK_BUFFER, GL_READ_ONLY);
                    // If mapping fails, dst keeps its earlier contents for this call.
                    if (mp != IntPtr.Zero)
                    {
                        CopyRows(mp, dst, w, h, flipY);
                        // The buffer must be unmapped before glReadPixels writes into it again on
                        // a later call.
                        glUnmapBuffer(GL_PIXEL_PACK_BUFFER);
                    }
                }
                else
                {
                    // first frame: must block once. Fall back to sync path
                    // for the very first call, then primed for async.
                    pboPrimed = true;
                    // Maps the buffer just written, still bound, which waits for that glReadPixels
                    // to finish.
                    IntPtr mp = glMapBuffer(GL_PIXEL_PACK_BUFFER, GL_READ_ONLY);
                    if (mp != IntPtr.Zero) { CopyRows(mp, dst, w, h, flipY); glUnmapBuffer(GL_PIXEL_PACK_BUFFER); }
                }
                // Unbinding restores client-memory pointers for later glReadPixels calls, such as
                // the synchronous path below once the PBOs are gone.
                glBindBuffer(GL_PIXEL_PACK_BUFFER, 0);
                return;
            }

            // PBO impossible (very old GL or load error), keep legacy SYNC path
            glReadPixels(0, 0, w, h, GL_BGRA, GL_UNSIGNED_BYTE, dst);
            // Here glReadPixels wrote straight into dst, so rows are swapped in place through a
            // one-row temporary.
            if (flipY)
            {
                int stride = w * 4;
                byte* p = (byte*)dst.ToPointer();
                byte[] tmp = new byte[stride];
                fixed (byte* pt = tmp)
                {
                    // Only h/2 pairs are swapped; with an odd h the middle row already sits in
                    // place.
                    for (int y = 0; y < h / 2; ++y)
                    {
                        byte* top = p + (long)y * stride;
                        byte* bot = p + (long)(h - 1 - y) * stride;
                        Buffer.MemoryCopy(top, pt, (long)stride, (long)stride);
                        Buffer.MemoryCopy(bot, top, (long)stride, (long)stride);
                        Buffer.MemoryCopy(pt, bot, (long)stride, (long)stride);
                    }
                }
            }
        }

        /// <summary>
        /// A second call finds the handles zeroed and does nothing more.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (ctx != IntPtr.Zero)
                {
                    // The context is made current first so DestroyFbo deletes this context's
                    // objects.
                    wglMakeCurrent(hdc, ctx);
                    DestroyFbo();
                    wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                    wglDeleteContext(ctx); ctx = IntPtr.Zero;
                }
                // The device context is released before its window is destroyed.
                if (hdc != IntPtr.Zero && hwnd != IntPtr.Zero) ReleaseDC(hwnd, hdc);
                if (hwnd != IntPtr.Zero) DestroyWindow(hwnd);
            }
            catch { }
            hdc = IntPtr.Zero; hwnd = IntPtr.Zero;
        }
    }
}
