using System.Collections.Generic;
using System.Text;

/// <summary>
/// Builders for the list protocol. Every fixed field is ASCII, NUL padded and
/// length capped.
/// </summary>
internal static class List
{
    /// <summary>41: MSG_COUNTS. Note: counts are big endian (writer uses >> 24 first).</summary>
    public static byte[] Counts(int players, int games)
    {
        // Ten bytes: type 41 followed by players and games as big-endian 32-bit values.
        return new List<byte>
        {
            0, 41,
            (byte)(players >> 24), (byte)(players >> 16), (byte)(players >> 8), (byte)players,
            (byte)(games >> 24), (byte)(games >> 16), (byte)(games >> 8), (byte)games
        }.ToArray();
    }

    public static byte[] GameEntry(string name, string host, int port, int players)
    {
        List<byte> l = new List<byte>();
        l.Add(0); l.Add(42);
        // The 49 padded bytes plus an explicit NUL give a 50-byte name field that is always
        // terminated.
        Append(l, name, 49); l.Add(0);
        Append(l, host, 16); l.Add(0);
        // Port and player count are cut to their low 16 bits.
        l.Add((byte)(port >> 8)); l.Add((byte)port);
        l.Add((byte)(players >> 8)); l.Add((byte)players);
        // Each entry is 2+50+17+2+2 = 73 bytes.
        return l.ToArray();
    }

    public static byte[] ServerEntry(string host, int port)
    {
        List<byte> l = new List<byte>();
        l.Add(0); l.Add(43);
        Append(l, host, 16); l.Add(0);
        l.Add((byte)(port >> 8)); l.Add((byte)port);
        // Each entry is 2+17+2 = 21 bytes.
        return l.ToArray();
    }

    static void Append(List<byte> l, string s, int len)
    {
        byte[] v = Encoding.ASCII.GetBytes(s ?? "");
        for (int i = 0; i < len; i++) l.Add(i < v.Length ? v[i] : (byte)0);
    }
}
