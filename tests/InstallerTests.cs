/*
 * Builds a fake game folder in a unique temp directory for each test, runs Program.Main with
 * --game and --server, then checks the exit code and the resulting files. The fake folder holds an
 * exe, a config, a dll and an ini, and Dispose deletes it afterwards.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public sealed class InstallerTests : IDisposable
{
    static readonly int[] Slots = { 514417, 514430, 514444, 514459, 514474 };
    const string OldText = "123.123.123";
    readonly string dir = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));
    readonly byte[] exe = new byte[514500];

    public InstallerTests()
    {
        Directory.CreateDirectory(dir);
        // Bytes cycle through 1..200 and are never zero, so the only zeros in the file are the
        // terminators written below. Any stray zeroing therefore shows up as a byte mismatch.
        for (int i = 0; i < exe.Length; i++) exe[i] = (byte)(i % 200 + 1);
        // Each slot gets the 11-character old text followed by a zero. For example, the slot at
        // 514417 has its terminator at 514428.
        foreach (int o in Slots) { Encoding.ASCII.GetBytes(OldText).CopyTo(exe, o); exe[o + OldText.Length] = 0; }
        File.WriteAllBytes(Path.Combine(dir, "LegalCrime.EXE"), exe);
        File.WriteAllLines(Path.Combine(dir, "LegalCrime.config"), new[] { "a", "b", "c", "d", "e" });
        File.WriteAllText(Path.Combine(dir, "ddraw.dll"), "dll");
        File.WriteAllLines(Path.Combine(dir, "dxwrapper.ini"), new[] { "[Compatibility]", "Dd7to9 = 0", "FullscreenWindowMode = 0" });
    }

    public void Dispose() { Directory.Delete(dir, true); }

    int Run(string server) { return Program.Main(new[] { "--game", dir, "--server", server }); }
    string Game(string f) { return Path.Combine(dir, f); }

    [Fact]
    public void InstallWritesConfigIniAndPatchedExe()
    {
        Assert.Equal(0, Run("127.0.0.1"));
        // Only the fourth line is expected to change, to " LOCAL " plus the server address.
        Assert.Equal(new[] { "a", "b", "c", " LOCAL 127.0.0.1", "e" }, File.ReadAllLines(Game("LegalCrime.config")));
        string[] ini = File.ReadAllLines(Game("dxwrapper.ini"));
        Assert.Equal("[Compatibility]", ini[0]);
        // The pattern allows any whitespace run before "=", so the layout of the rewritten line
        // may vary.
        Assert.Matches(@"^Dd7to9\s+= 1$", ini[1]);
        Assert.Matches(@"^FullscreenWindowMode\s+= 1$", ini[2]);
        byte[] want = (byte[])exe.Clone();
        foreach (int o in Slots)
        {
            Array.Clear(want, o, OldText.Length);
            Encoding.ASCII.GetBytes("127.0.0.1").CopyTo(want, o);
        }
        Assert.Equal(want, File.ReadAllBytes(Game(Installer.PatchedExeName)));
        // The source exe must be left byte-for-byte unchanged; the patch goes to a separate file.
        Assert.Equal(exe, File.ReadAllBytes(Game("LegalCrime.EXE")));
    }

    [Fact]
    public void MissingExeFails()
    {
        File.Delete(Game("LegalCrime.EXE"));
        Assert.Equal(1, Run("127.0.0.1"));
    }

    [Fact]
    public void AddressLongerThanSlotWritesNoExe()
    {
        // The 15-character address cannot fit the 11-character slot, so the run must fail before
        // any patched exe exists.
        Assert.Equal(1, Run("100.100.100.100"));
        Assert.False(File.Exists(Game(Installer.PatchedExeName)));
    }

    [Fact]
    public void Ipv6IsRefused()
    {
        Assert.Equal(1, Run("::1"));
        Assert.False(File.Exists(Game(Installer.PatchedExeName)));
    }

    [Fact]
    public void BundledPayloadIsCopiedAndIniKept()
    {
        // A "ddraw" folder next to the test binaries acts as the bundled payload. The finally
        // block removes it so other tests do not see it.
        string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ddraw");
        Directory.CreateDirectory(src);
        try
        {
            File.WriteAllText(Path.Combine(src, "ddraw.dll"), "bundled ddraw");
            File.WriteAllText(Path.Combine(src, "dxwrapper.dll"), "bundled wrapper");
            File.WriteAllText(Path.Combine(src, "dxwrapper.ini"), "bundled ini");
            Assert.Equal(0, Run("127.0.0.1"));
            Assert.Equal("bundled ddraw", File.ReadAllText(Game("ddraw.dll")));
            Assert.Equal("bundled wrapper", File.ReadAllText(Game("dxwrapper.dll")));
            // The "[Compatibility]" header comes from the game's own ini, not from "bundled ini",
            // so the existing ini must be kept and edited rather than overwritten.
            string[] ini = File.ReadAllLines(Game("dxwrapper.ini"));
            Assert.Equal("[Compatibility]", ini[0]);
            Assert.EndsWith("= 1", ini[1]);
            Assert.EndsWith("= 1", ini[2]);
        }
        finally { Directory.Delete(src, true); }
    }
}
