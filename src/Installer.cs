/*
 * Sets up a game folder through Run, which first checks that LegalCrime.EXE exists and resolves
 * the configured server to one IPv4 string. It then installs and configures the ddraw wrapper,
 * rewrites the fourth line of LegalCrime.config, and writes a copy of the EXE with that address in
 * each list-server string slot. WriteConfig and PatchExe both read the resolved address field, so
 * Run must set it before calling them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Prepares a stock Legal Crime install: the ddraw fix (dxwrapper with the
/// 7to9 and windowed fullscreen options), the server address in
/// LegalCrime.config, and a patched LegalCrimeOnline.EXE with the list
/// server addresses set. The game folder's original EXE stays untouched.
/// </summary>
internal sealed class Installer
{
    public const string PatchedExeName = "LegalCrimeOnline.EXE";

    // string slots of the list server addresses in LegalCrime.EXE
    static readonly int[] ServerIpOffsets = { 514417, 514430, 514444, 514459, 514474 };

    readonly Options opt;
    string dir;
    /// <summary>
    /// Null until Run sets it.
    /// </summary>
    string resolvedServer;

    public Installer(Options options) { opt = options; }

    public void Run()
    {
        dir = opt.GameDir();
        if (!File.Exists(Path.Combine(dir, "LegalCrime.EXE")))
            throw new FileNotFoundException("LegalCrime.EXE not found in " + dir + " (use --game <dir>)");

        // Resolving first means an empty host, an IPv6 literal or a failed lookup throws before
        // any file changes.
        resolvedServer = Net.ResolveIPv4(opt.Str("server", "127.0.0.1"));
        Console.WriteLine("Game folder: " + dir);
        Console.WriteLine("Server " + opt.Str("server", "127.0.0.1") + " resolved to " + resolvedServer);

        InstallDdraw();
        WriteConfig();
        PatchExe();
    }

    void InstallDdraw()
    {
        string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ddraw");
        string[] want = { "ddraw.dll", "dxwrapper.dll", "dxwrapper.ini" };
        // The bundled copy is used only if all three files exist. Otherwise a download happens
        // only when the game folder has no ddraw.dll, so an existing install is left alone.
        bool payloadBundled = Array.TrueForAll(want, f => File.Exists(Path.Combine(src, f)));
        if (payloadBundled)
        {
            foreach (string f in want)
            {
                string from = Path.Combine(src, f), to = Path.Combine(dir, f);
                if (f == "dxwrapper.ini" && File.Exists(to)) continue; // keep user settings
                File.Copy(from, to, true);
            }
            Console.WriteLine("Copied ddraw fix (dxwrapper) into the game folder.");
        }
        else if (!File.Exists(Path.Combine(dir, "ddraw.dll")))
        {
            Console.WriteLine("ddraw\\ folder not found next to LegalCrimeOnline.exe;");
            Console.WriteLine("downloading dxwrapper from GitHub...");
            // Extracts into the same ddraw folder, so later runs find the payload bundled.
            // File.Copy below throws if the archive lacked one of the three files.
            DownloadDxwrapper(src);
            foreach (string f in want)
            {
                string to = Path.Combine(dir, f);
                if (f == "dxwrapper.ini" && File.Exists(to)) continue;
                File.Copy(Path.Combine(src, f), to, true);
            }
        }

        string ini = Path.Combine(dir, "dxwrapper.ini");
        if (File.Exists(ini))
        {
            string[] l = File.ReadAllLines(ini);
            for (int i = 0; i < l.Length; i++)
            {
                // Only existing key lines are rewritten, ignoring case and leading spaces. A
                // missing key is not added, and anything after the value on a matched line is
                // lost.
                if (l[i].TrimStart().StartsWith("Dd7to9", StringComparison.OrdinalIgnoreCase)) l[i] = "Dd7to9                     = 1";
                if (l[i].TrimStart().StartsWith("FullscreenWindowMode", StringComparison.OrdinalIgnoreCase)) l[i] = "FullscreenWindowMode       = 1";
            }
            File.WriteAllLines(ini, l, Encoding.ASCII);
            Console.WriteLine("dxwrapper.ini: Dd7to9=1, FullscreenWindowMode=1");
        }
        else Console.WriteLine("WARNING: dxwrapper.ini missing, ddraw fix not configured.");
    }

    static void DownloadDxwrapper(string dest)
    {
        Directory.CreateDirectory(dest);
        string zip = Path.Combine(Path.GetTempPath(), "dxwrapper.zip");
        using (WebClient wc = new WebClient())
            wc.DownloadFile("https://github.com/elishacloud/dxwrapper/releases/download/v1.9.8700.25/dxwrapper.zip", zip);
        // Files of the same name already in dest are overwritten.
        ZipFile.ExtractToDirectory(zip, dest, true);
        // A Stub\ddraw.dll in the archive overwrites any top-level ddraw.dll, so the stub is what
        // gets copied into the game.
        string stub = Path.Combine(dest, "Stub", "ddraw.dll");
        if (File.Exists(stub)) File.Copy(stub, Path.Combine(dest, "ddraw.dll"), true);
    }

    void WriteConfig()
    {
        string c = Path.Combine(dir, "LegalCrime.config");
        if (!File.Exists(c)) { Console.WriteLine("No LegalCrime.config, skipping."); return; }
        List<string> l = new List<string>(File.ReadAllLines(c));
        while (l.Count < 4) l.Add("");
        l[3] = " LOCAL " + resolvedServer;
        File.WriteAllLines(c, l.ToArray(), Encoding.ASCII);
        Console.WriteLine("LegalCrime.config: LOCAL " + resolvedServer);
    }

    void PatchExe()
    {
        string src = Path.Combine(dir, "LegalCrime.EXE");
        string dst = Path.Combine(dir, PatchedExeName);
        byte[] b = File.ReadAllBytes(src);
        byte[] ipb = Encoding.ASCII.GetBytes(resolvedServer);

        foreach (int offset in ServerIpOffsets)
        {
            // keep the original slot length (pad unused bytes with NUL)
            int end = offset;
            while (end < b.Length && b[end] != 0) end++;
            int slot = end - offset;
            if (ipb.Length > slot)
                throw new InvalidOperationException("Server address '" + resolvedServer + "' is too long for the slot at 0x" + offset.ToString("X") + " (max " + slot + " chars). Use a shorter address or a hostname-free IP.");
            // Zeroing the whole slot clears leftovers of the longer old text. The terminator after
            // the slot is untouched, so nothing beyond the slot moves.
            for (int i = 0; i < slot; i++) b[offset + i] = 0;
            Array.Copy(ipb, 0, b, offset, ipb.Length);
        }
        // Written only after every slot fits, so a too-long address leaves no output file.
        File.WriteAllBytes(dst, b);
        Console.WriteLine("Wrote LegalCrimeOnline.EXE with list servers set to " + resolvedServer);
    }
}
