/*
 * Reads and writes big-endian fields and builds the game's byte messages, each starting with a
 * two-byte type followed by fixed-width words. ResolveIPv4 turns a host name or literal into a
 * dotted IPv4 string. ParseGameInfo reads a fixed-layout type-125 record into a HostGameInfo, and
 * Msg7A lays that object out again in a 212-byte type-122 message. The offsets in these two
 * methods must stay in step with their layouts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Byte-order helpers and message builders. All fixed strings are ASCII,
/// NUL-padded and length-capped.
/// </summary>
internal static class Net
{
    /// <summary>
    /// High byte first. For example, 0x01 0x2C gives 300.
    /// </summary>
    public static ushort U16(byte[] b, int o) { return (ushort)((b[o] << 8) | b[o + 1]); }

    public static uint U32(byte[] b, int o)
    {
        // Each byte is widened to uint before shifting, so a leading byte of 0x80 or more never
        // passes through a signed int.
        return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
    }

    public static string ResolveIPv4(string hostOrAddress)
    {
        string value = (hostOrAddress ?? "").Trim();
        if (value.Length == 0) throw new ArgumentException("Server IP or domain cannot be empty.");

        IPAddress address;
        if (IPAddress.TryParse(value, out address))
        {
            // IPv6 literals are rejected, not looked up.
            if (address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Only IPv4 server addresses are supported: " + value);
            return address.ToString();
        }

        IPAddress[] addresses = Dns.GetHostAddresses(value);
        // Lookup failures throw from GetHostAddresses. Otherwise the first IPv4 entry in returned
        // order wins.
        IPAddress resolved = Array.Find(addresses, delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; });
        if (resolved == null) throw new InvalidOperationException("Domain '" + value + "' did not resolve to an IPv4 address.");
        return resolved.ToString();
    }

    public static string Hex(byte[] b, int max)
    {
        int count = Math.Min(b.Length, max);
        StringBuilder sb = new StringBuilder(count * 3);
        // For example, bytes 00 7A 01 with max 2 give "00 7A ..." once the trailing space is
        // trimmed.
        for (int i = 0; i < count; i++) { sb.Append(b[i].ToString("X2")); sb.Append(' '); }
        if (b.Length > count) sb.Append("...");
        return sb.ToString().Trim();
    }

    // ---- builders ----

    static void P16(List<byte> l, int v) { l.Add((byte)(v >> 8)); l.Add((byte)v); }
    static void P32(List<byte> l, uint v) { l.Add((byte)(v >> 24)); l.Add((byte)(v >> 16)); l.Add((byte)(v >> 8)); l.Add((byte)v); }
    static void PStr(List<byte> l, string s, int len)
    {
        byte[] v = Encoding.ASCII.GetBytes(s ?? "");
        // Always emits exactly len bytes, cutting longer strings and NUL-padding shorter ones.
        // Unlike WriteCString, no byte is reserved for a terminator.
        for (int i = 0; i < len; i++) l.Add(i < v.Length ? v[i] : (byte)0);
    }

    /// <summary>22: type followed by the port.</summary>
    public static byte[] Msg16(ushort port)
    {
        List<byte> l = new List<byte>();
        P16(l, 22); P16(l, port);
        return l.ToArray();
    }

    /// <summary>25: type only.</summary>
    public static byte[] Msg19()
    {
        List<byte> l = new List<byte>(); P16(l, 25);
        return l.ToArray();
    }

    /// <summary>25: type followed by everything after the request's type field.</summary>
    public static byte[] Msg19(byte[] request)
    {
        List<byte> l = new List<byte>(); P16(l, 25);
        // Copies from offset 2 on, replacing the request's own type word with 25. A null request
        // or one of two bytes or fewer gives the bare type.
        if (request != null && request.Length > 2)
            for (int i = 2; i < request.Length; i++) l.Add(request[i]);
        return l.ToArray();
    }

    /// <summary>121: type, a zero word, status and value.</summary>
    public static byte[] Msg79(ushort status, uint value)
    {
        List<byte> l = new List<byte>();
        // Twelve bytes: type, four zero bytes, the status at offset 6, then the value at offset 8.
        P16(l, 121); P32(l, 0); P16(l, status); P32(l, value);
        return l.ToArray();
    }

    /// <summary>126: type followed by a 32-bit value.</summary>
    public static byte[] Msg7E(uint v) { List<byte> l = new List<byte>(); P16(l, 126); P32(l, v); return l.ToArray(); }
    /// <summary>21: type, status and two 32-bit values.</summary>
    public static byte[] Msg15(ushort status, uint a, uint b)
    {
        List<byte> l = new List<byte>();
        P16(l, 21); P16(l, status); P32(l, a); P32(l, b);
        return l.ToArray();
    }

    public static byte[] Msg86(ushort status, uint challenge)
    {
        List<byte> l = new List<byte>();
        P16(l, 134); P16(l, status); P32(l, challenge);
        return l.ToArray();
    }

    /// <summary>26/27/28: type, a zero word, then 1/2/3 words with the status last.</summary>
    public static byte[] Msg1A1B1C(ushort type, ushort status)
    {
        // Type 27 puts the status in the second word after the zero, 26 in the first, and any
        // other type in the third. For example, type 28 with status 5 gives 00 1C 00 00 00 00 00
        // 00 00 05.
        if (type == 27) return MsgStatusLast(27, 2, status);
        if (type == 26) return MsgStatusLast(26, 1, status);
        return MsgStatusLast(type, 3, status);
    }

    static byte[] MsgStatusLast(ushort type, int n, ushort status)
    {
        List<byte> l = new List<byte>(); P16(l, type); P16(l, 0);
        for (int i = 1; i <= n; i++) P16(l, i == n ? status : 0);
        return l.ToArray();
    }

    /// <summary>101: type, status and version.</summary>
    public static byte[] Msg65(ushort status, ushort version)
    {
        List<byte> l = new List<byte>(); P16(l, 101); P16(l, status); P16(l, version);
        return l.ToArray();
    }

    // ---- 125 fixed-layout game infos ----

    public static HostGameInfo ParseGameInfo(byte[] d)
    {
        // Returns null for the wrong type or fewer than the 108 bytes that reach past MapName.
        // Description and Category are read only as far as the record extends.
        if (d == null || d.Length < 108 || U16(d, 0) != 125) return null;
        return new HostGameInfo
        {
            Difficulty = U16(d, 20),
            GameTitle = ReadCString(d, 22, 40),
            PlayerName = ReadCString(d, 62, 20),
            PlayerCount = U16(d, 82),
            MaxPlayers = U16(d, 84),
            Version = ReadCString(d, 86, 10),
            Scenario = U16(d, 96),
            MapName = ReadCString(d, 98, 10),
            Description = d.Length > 108 ? ReadCString(d, 108, Math.Min(55, d.Length - 108)) : "",
            Category = d.Length > 163 ? ReadCString(d, 163, Math.Min(39, d.Length - 163)) : ""
        };
    }

    public static byte[] Msg7A(HostGameInfo info, string host, int port, int players, bool joinPort)
    {
        // The new array is zeroed, so unwritten bytes and each string's tail stay NUL.
        byte[] m = new byte[212];
        m[0] = 0; m[1] = 122; m[6] = 0; m[7] = joinPort ? (byte)1 : (byte)0;
        P32(m, 8, 1); P16(m, 12, info.Difficulty);
        WriteCString(m, 14, 16, host);
        P16(m, 30, port);
        // With joinPort the title field ends at offset 70 rather than 72.
        WriteCString(m, 32, joinPort ? 38 : 40, info.GameTitle);
        if (joinPort)
        {
            P16(m, 72, 25);
            WriteCString(m, 74, 80, info.Description);
        }
        else
        {
            WriteCString(m, 72, 20, info.PlayerName);
            // The player count comes from the caller, not info.PlayerCount.
            P16(m, 92, players); P16(m, 94, info.MaxPlayers);
            WriteCString(m, 96, 10, info.Version);
            P16(m, 106, info.Scenario);
            WriteCString(m, 108, 10, info.MapName);
            WriteCString(m, 118, 55, info.Description);
            WriteCString(m, 173, 39, info.Category);
        }
        return m;
    }

    static string ReadCString(byte[] b, int offset, int length)
    {
        if (offset >= b.Length || length <= 0) return "";
        int count = Math.Min(length, b.Length - offset), end = offset;
        while (end < offset + count && b[end] != 0) end++;
        return Encoding.ASCII.GetString(b, offset, end - offset);
    }

    static void WriteCString(byte[] b, int offset, int length, string value)
    {
        byte[] s = Encoding.ASCII.GetBytes(value ?? "");
        // Copies at most length-1 bytes, so the field's last byte keeps its prior value, which is
        // the NUL in Msg7A's zeroed array. For example, a 20-character name in a 20-byte field
        // keeps 19 characters.
        int count = Math.Min(length - 1, s.Length);
        if (count > 0) Array.Copy(s, 0, b, offset, count);
    }

    static void P16(byte[] b, int offset, int value) { b[offset] = (byte)(value >> 8); b[offset + 1] = (byte)value; }
    static void P32(byte[] b, int offset, uint value)
    {
        b[offset] = (byte)(value >> 24); b[offset + 1] = (byte)(value >> 16);
        b[offset + 2] = (byte)(value >> 8); b[offset + 3] = (byte)value;
    }
}

/// <summary>
/// String fields default to empty, so a new instance can go straight into Msg7A.
/// </summary>
internal sealed class HostGameInfo
{
    public ushort Difficulty, PlayerCount, MaxPlayers, Scenario;
    public string GameTitle = "", PlayerName = "", Version = "", MapName = "", Description = "", Category = "";
}
