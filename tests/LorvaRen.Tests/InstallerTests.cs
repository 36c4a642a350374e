/*
 * Finds the built setup executable relative to the test assembly, loads it, and checks that its
 * embedded zip resource carries both the uninstaller and the main program.
 */
using System.IO.Compression;
using System.Reflection;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void InstallerCarriesPayloadWithUninstallerAndMainProgram()
    {
        string dir = Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location);
        // The path goes five levels up from the test output, and Configuration falls back to Debug
        // when it is unset.
        string setup = Path.GetFullPath(Path.Combine(dir, "../../../../../PlayBoxSetup/bin", Environment.GetEnvironmentVariable("Configuration") ?? "Debug", "PlayBoxSetup.exe"));
        var asm = Assembly.LoadFile(setup);
        using var stream = asm.GetManifestResourceStream("PlayBoxPayload.zip");
        Assert.NotNull(stream);
        using var zip = new ZipArchive(stream);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("Uninstall.exe", names);
        Assert.Contains("RenlaFen.exe", names);
    }
}
