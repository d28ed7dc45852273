/*
 * Checks the byte layout of messages built by List and Net, and Net's game-info parser, against
 * arrays assembled by hand. Put writes ASCII text at an offset and Put16 writes a big-endian
 * 16-bit value. In every case the first two bytes hold the message type, which matches the hex in
 * the method name, e.g. Msg7E gives 126.
 */
using System.Text;
using Xunit;

public sealed class MessageTests
{
    static void Put(byte[] b, int o, string s) { Encoding.ASCII.GetBytes(s).CopyTo(b, o); }
    static void Put16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }

    [Fact]
    public void ListMessages()
    {
        // After type 41, each count is written as four big-endian bytes. The unchecked cast is
        // needed because 0x80000009 exceeds int's range.
        Assert.Equal(new byte[] { 0, 41, 0, 1, 2, 3, 0x80, 0, 0, 9 }, List.Counts(0x010203, unchecked((int)0x80000009)));

        byte[] game = new byte[73];
        game[1] = 42; Put(game, 2, "Night"); Put(game, 52, "127.0.0.1"); Put16(game, 69, 7777); Put16(game, 71, 3);
        Assert.Equal(game, List.GameEntry("Night", "127.0.0.1", 7777, 3));

        byte[] server = new byte[21];
        server[1] = 43; Put(server, 2, "127.0.0.1"); Put16(server, 19, 2300);
        Assert.Equal(server, List.ServerEntry("127.0.0.1", 2300));

        // A 60-character name is cut to 49 characters, and byte 51 stays zero, so the name field
        // at 2..51 always ends in a terminator before the host at 52.
        byte[] cut = List.GameEntry(new string('n', 60), "h", 1, 1);
        Assert.Equal(new string('n', 49), Encoding.ASCII.GetString(cut, 2, 49));
        Assert.Equal(0, cut[51]);
        Assert.Equal((byte)'h', cut[52]);
    }

    [Fact]
    public void GameReplies()
    {
        Assert.Equal(new byte[] { 0, 22, 0x1E, 0x61 }, Net.Msg16(7777));
        Assert.Equal(new byte[] { 0, 25 }, Net.Msg19());
        // The payload overload keeps everything after the input's first two bytes and replaces its
        // type 99 with 25.
        Assert.Equal(new byte[] { 0, 25, 7, 8, 9 }, Net.Msg19(new byte[] { 0, 99, 7, 8, 9 }));
        Assert.Equal(new byte[] { 0, 121, 0, 0, 0, 0, 1, 2, 0x80, 4, 5, 6 }, Net.Msg79(0x0102, 0x80040506));
        Assert.Equal(new byte[] { 0, 126, 1, 2, 3, 4 }, Net.Msg7E(0x01020304));
        Assert.Equal(new byte[] { 0, 21, 0, 5, 1, 2, 3, 4, 5, 6, 7, 8 }, Net.Msg15(5, 0x01020304, 0x05060708));
        Assert.Equal(new byte[] { 0, 134, 0, 2, 0xCA, 0xFE, 0xBA, 0xBE }, Net.Msg86(2, 0xCAFEBABE));
        Assert.Equal(new byte[] { 0, 101, 0, 1, 0x01, 0x2C }, Net.Msg65(1, 300));
        // The value field widens with the type: 4 bytes for 26, 6 for 27, 8 for 28.
        Assert.Equal(new byte[] { 0, 26, 0, 0, 0, 7 }, Net.Msg1A1B1C(26, 7));
        Assert.Equal(new byte[] { 0, 27, 0, 0, 0, 0, 0, 7 }, Net.Msg1A1B1C(27, 7));
        Assert.Equal(new byte[] { 0, 28, 0, 0, 0, 0, 0, 0, 0, 7 }, Net.Msg1A1B1C(28, 7));
    }

    [Fact]
    public void HostedGameIsParsedAndAnnounced()
    {
        // The 40-character title fills its whole field at 22..61 in the parsed message, and
        // parsing returns it unchanged.
        string title = "T234567890123456789012345678901234567890";
        byte[] d = new byte[203];
        Put16(d, 0, 125); Put16(d, 20, 3); Put(d, 22, title); Put(d, 62, "Boss");
        Put16(d, 82, 2); Put16(d, 84, 8); Put(d, 86, "1.2"); Put16(d, 96, 4);
        Put(d, 98, "Harbor"); Put(d, 108, "Hi"); Put(d, 163, "Action");
        HostGameInfo info = Net.ParseGameInfo(d);
        Assert.Equal(new object[] { (ushort)3, title, "Boss", (ushort)2, (ushort)8, "1.2", (ushort)4, "Harbor", "Hi", "Action" },
            new object[] { info.Difficulty, info.GameTitle, info.PlayerName, info.PlayerCount, info.MaxPlayers, info.Version, info.Scenario, info.MapName, info.Description, info.Category });

        // In the list form, the title is cut to 39 characters, and the player count at 92 comes
        // from the argument 5, not from info's 2.
        byte[] list = new byte[212];
        list[1] = 122; list[11] = 1; Put16(list, 12, 3); Put(list, 14, "127.0.0.1"); Put16(list, 30, 7777);
        Put(list, 32, title.Substring(0, 39)); Put(list, 72, "Boss"); Put16(list, 92, 5); Put16(list, 94, 8);
        Put(list, 96, "1.2"); Put16(list, 106, 4); Put(list, 108, "Harbor"); Put(list, 118, "Hi"); Put(list, 173, "Action");
        Assert.Equal(list, Net.Msg7A(info, "127.0.0.1", 7777, 5, false));

        // The form with the last argument true sets byte 7, cuts the title to 37 characters,
        // writes 25 at 72 and moves the description to 74, leaving the other info fields zero.
        byte[] join = new byte[212];
        join[1] = 122; join[7] = 1; join[11] = 1; Put16(join, 12, 3); Put(join, 14, "127.0.0.1"); Put16(join, 30, 7777);
        Put(join, 32, title.Substring(0, 37)); Put16(join, 72, 25); Put(join, 74, "Hi");
        Assert.Equal(join, Net.Msg7A(info, "127.0.0.1", 7777, 5, true));

        // Parsing returns null both for a 107-byte buffer that is too short and for a full buffer
        // whose type is 124 instead of 125.
        byte[] cut = new byte[107];
        Put16(cut, 0, 125);
        Assert.Null(Net.ParseGameInfo(cut));
        Put16(d, 0, 124);
        Assert.Null(Net.ParseGameInfo(d));
    }

    [Fact]
    public void ReadsAndHex()
    {
        // Reads four big-endian bytes starting at the given offset.
        Assert.Equal(0xFE010203u, Net.U32(new byte[] { 9, 0xFE, 1, 2, 3 }, 1));
        // Only the first two bytes are printed, and "..." marks the truncation.
        Assert.Equal("01 02 ...", Net.Hex(new byte[] { 1, 2, 3 }, 2));
    }
}
