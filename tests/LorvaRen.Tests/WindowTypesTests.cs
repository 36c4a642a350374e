/*
 * Tests static helpers behind the console shell: built-in sound rendering, spoken-name cleanup and
 * greetings, per-game GPU profile storage, boot-sound selection, and matching of waveOut device
 * names to audio endpoints. Most calls are static and depend only on their arguments. The
 * boot-sound test changes ConsoleSfx's static settings and puts the enable, path, mute and
 * continue settings back in a finally block.
 */
using DInput;
using KairoBox;
using LorvaRen;
using Xunit;

public class WindowTypesTests
{
    [Fact]
    public void BuiltInSoundIsPcmWavScaledByVolume()
    {
        // The header is the standard 44-byte PCM WAV layout: the RIFF size (total length minus 8)
        // at offset 4, sample rate at 24, bits per sample at 34 and data size at 40.
        byte[] wav = ConsoleSfx.RenderBuiltInWav("confirm", 100);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wav, 8, 4));
        Assert.Equal(44100, BitConverter.ToInt32(wav, 24));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Contains(wav.Skip(44), b => b != 0);

        // Volume 0 keeps the length but is silent; the two tab directions are different sounds.
        byte[] mute = ConsoleSfx.RenderBuiltInWav("confirm", 0);
        Assert.Equal(wav.Length, mute.Length);
        Assert.All(mute.Skip(44), b => Assert.Equal(0, b));
        Assert.NotEqual(ConsoleSfx.RenderBuiltInWav("tab+", 65), ConsoleSfx.RenderBuiltInWav("tab-", 65));
    }

    [Fact]
    public void SpokenNameIsSanitisedForTheGreeting()
    {
        // Emoji and angle brackets are dropped, underscores become spaces and the ends are
        // trimmed; a name with nothing left becomes empty, and a long one is cut to 32 characters.
        Assert.Equal("John Doe O'Neil", ConsoleSfx.SanitizeSpokenUserName("  🎮 John_Doe <O'Neil> "));
        Assert.Equal("", ConsoleSfx.SanitizeSpokenUserName("🎮★ <> "));
        Assert.Equal(32, ConsoleSfx.SanitizeSpokenUserName(new string('a', 50)).Length);
        // The greeting cleans the name the same way before placing it in the language's sentence.
        Assert.Equal("Welcome back, John Doe!", ConsoleSfx.GetGreetingDisplaySentence("John_Doe", AppLang.EN));
        Assert.Equal("Xoş gəldin, Aysel!", ConsoleSfx.GetGreetingDisplaySentence("Aysel", AppLang.AZ));
    }

    [Fact]
    public void GameProfileRoundTripsAndMissingFileHasNoProfile()
    {
        string dir = Path.Combine(Path.GetTempPath(), "h4prof_" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.False(PerGameProfileStore.Load(dir, "/games/Some Game (USA).sfc").HasProfile);

            // The five flags are stored in the order FSR, CRT, bilinear, 2x frame generation and
            // performance HUD, as the loads below show.
            PerGameProfileStore.Save(dir, "/games/Some Game (USA).sfc", true, false, true, false, true);
            GameGpuProfile p = PerGameProfileStore.Load(dir, "/games/Some Game (USA).sfc");
            Assert.True(p.HasProfile);
            Assert.True(p.FsrEnabled);
            Assert.False(p.CrtEnabled);
            Assert.True(p.BilinearEnabled);
            Assert.False(p.FrameGen2xEnabled);
            Assert.True(p.PerfHudEnabled);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void BootSoundFollowsEnableMuteLimitAndContinueRules()
    {
        // GetTempFileName creates an empty file, so the custom path exists until the .gone case.
        string file = Path.GetTempFileName();
        try
        {
            int cutoff;
            ConsoleSfx.BootSoundEnabled = false;
            ConsoleSfx.CustomBootSoundPath = "";
            // With boot sound disabled and no custom path, the argument alone decides between none
            // and the built-in chime.
            Assert.Equal(BootSoundChoice.None, ConsoleSfx.ResolveBootSound(false, out cutoff));
            Assert.Equal(BootSoundChoice.BuiltIn, ConsoleSfx.ResolveBootSound(true, out cutoff));

            ConsoleSfx.BootSoundEnabled = true;
            ConsoleSfx.CustomBootSoundPath = file;
            ConsoleSfx.CustomBootLimitSeconds = 6;
            ConsoleSfx.CustomBootContinueAfterLimit = false;
            Assert.Equal(BootSoundChoice.Custom, ConsoleSfx.ResolveBootSound(false, out cutoff));
            // A 6-second limit without continuing becomes a 6000 ms cutoff; continuing past the
            // limit gives 0.
            Assert.Equal(6000, cutoff);

            ConsoleSfx.CustomBootContinueAfterLimit = true;
            ConsoleSfx.ResolveBootSound(false, out cutoff);
            Assert.Equal(0, cutoff);

            // A muted custom sound plays nothing; a custom file that is gone falls back to the chime.
            ConsoleSfx.CustomBootSoundMuted = true;
            Assert.Equal(BootSoundChoice.None, ConsoleSfx.ResolveBootSound(true, out cutoff));
            ConsoleSfx.CustomBootSoundPath = file + ".gone";
            Assert.Equal(BootSoundChoice.BuiltIn, ConsoleSfx.ResolveBootSound(false, out cutoff));
        }
        finally
        {
            ConsoleSfx.BootSoundEnabled = true;
            ConsoleSfx.CustomBootSoundPath = "";
            ConsoleSfx.CustomBootSoundMuted = false;
            ConsoleSfx.CustomBootContinueAfterLimit = false;
            File.Delete(file);
        }
    }

    [Fact]
    public void WaveOutNameMatchesItsEndpointEvenWhenCut()
    {
        var eps = new List<ExternalAudioControl.EndpointInfo>
        {
            new ExternalAudioControl.EndpointInfo { Id = "a", FriendlyName = "Speakers (Realtek High Definition Audio)" },
            new ExternalAudioControl.EndpointInfo { Id = "b", FriendlyName = "Speakers" }
        };
        // waveOut cuts names to 31 characters; an exact name wins over a longer one it begins.
        Assert.Equal("a", ExternalAudioControl.MatchWaveOutName(eps, "Speakers (Realtek High Definiti").Id);
        // The 31-character cut name begins only endpoint a's name. Speakers matches b exactly even
        // though it also begins a's name, and a name matching nothing gives null.
        Assert.Equal("b", ExternalAudioControl.MatchWaveOutName(eps, "Speakers").Id);
        Assert.Null(ExternalAudioControl.MatchWaveOutName(eps, "Headphones (USB)"));
    }
}
