using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LorvaRen;
using Xunit;

public class LibretroTests
{
    // LibretroHost's constructor calls winmm (timeBeginPeriod, waveOut), which Linux lacks: the host is made
    // without it and given only the frame buffers; the video callback is then called the way a core calls it.
    static (LibretroHost, retro_video_refresh_t) HostWithFrameBuffers(int capacity)
    {
        var host = (LibretroHost)RuntimeHelpers.GetUninitializedObject(typeof(LibretroHost));
        typeof(LibretroHost).GetField("FrameLock").SetValue(host, new object());
        typeof(LibretroHost).GetField("BackPixels", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, new int[capacity]);
        host.FrontPixels = new int[capacity];
        var m = typeof(LibretroHost).GetMethod("OnVideoRefresh", BindingFlags.NonPublic | BindingFlags.Instance);
        return (host, (retro_video_refresh_t)m.CreateDelegate(typeof(retro_video_refresh_t), host));
    }

    static void Send(retro_video_refresh_t refresh, Array pixels, int w, int h, int pitch)
    {
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { refresh(pin.AddrOfPinnedObject(), (uint)w, (uint)h, (UIntPtr)(uint)pitch); }
        finally { pin.Free(); }
    }

    [Fact]
    public void VideoCallbackConvertsEachPixelFormatIntoTheFrontBuffer()
    {
        var (host, refresh) = HostWithFrameBuffers(64);

        host.PixelFormat = 2;   // RGB565, rows padded to 3 pixels
        Send(refresh, new ushort[] { 0xF800, 0x07E0, 0xDEAD, 0x001F, 0xFFFF, 0xDEAD }, 2, 2, 6);
        Assert.Equal(new[] { unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00), unchecked((int)0xFF0000FF), -1 }, host.FrontPixels.Take(4));
        Assert.Equal((2, 2, 1L), (host.FrameWidth, host.FrameHeight, host.FrameSequence));

        host.PixelFormat = 0;   // 0RGB1555
        Send(refresh, new ushort[] { 0x7C00, 0x03E0 }, 2, 1, 4);
        Assert.Equal(new[] { unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00) }, host.FrontPixels.Take(2));

        host.PixelFormat = 1;   // XRGB8888: the X byte becomes opaque alpha
        Send(refresh, new int[] { 0x00123456, 0, 0x00ABCDEF, 0 }, 1, 2, 8);
        Assert.Equal(new[] { unchecked((int)0xFF123456), unchecked((int)0xFFABCDEF) }, host.FrontPixels.Take(2));
        Assert.Equal((1, 2, 3L), (host.FrameWidth, host.FrameHeight, host.FrameSequence));

        // A duplicate frame (NULL data) and a frame larger than the buffers leave the front frame as it is.
        refresh(IntPtr.Zero, 1, 2, UIntPtr.Zero);
        Send(refresh, new int[65], 65, 1, 260);
        Assert.Equal((1, 2, 3L), (host.FrameWidth, host.FrameHeight, host.FrameSequence));
        Assert.Equal(unchecked((int)0xFF123456), host.FrontPixels[0]);
    }

    [Fact]
    public void MostlyBlackOrWhiteFramesCountAsBlank()
    {
        int[] px = new int[1000];
        Assert.True(LibretroHost.IsMostlyBlankFrame(px, px.Length));
        Array.Fill(px, -1);
        Assert.True(LibretroHost.IsMostlyBlankFrame(px, px.Length));
        for (int i = 0; i < 40; i++) px[i] = unchecked((int)0xFF336699);   // 4% colour: still blank
        Assert.True(LibretroHost.IsMostlyBlankFrame(px, px.Length));
        for (int i = 0; i < 100; i++) px[i] = unchecked((int)0xFF336699);  // 10%
        Assert.False(LibretroHost.IsMostlyBlankFrame(px, px.Length));
        Assert.True(LibretroHost.IsMostlyBlankFrame(null, 10));
    }
}
