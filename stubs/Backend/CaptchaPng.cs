// Part of the backend stand-in: draws the captcha code into a picture of the size the login window
// shows (dark 5x7 bitmap glyphs, scaled up and jittered, on light noise) and writes it as a minimal
// PNG. The code also goes to the outbox.
using System.IO.Compression;
using System.Security.Cryptography;

namespace ElsaVo.StandIn.Backend;

internal static class CaptchaPng
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    // One glyph per Alphabet character: seven rows, top first, as two hex digits each; bit 4 is the
    // leftmost of the five columns.
    private static readonly string[] Glyphs =
    [
        "0E11010204081F", "1F02040201110E", "02060A121F0202", "1F101E0101110E", "0608101E11110E",
        "1F010204080808", "0E11110E11110E", "0E11110F01020C", "0E11111F111111", "1E11111E11111E",
        "0E11101010110E", "1C12111111121C", "1F10101E10101F", "1F10101E101010", "0E11101711110F",
        "1111111F111111", "0702020202120C", "11121418141211", "1010101010101F", "111B1515111111",
        "11111915131111", "1E11111E101010", "0E11111115120D", "1E11111E141211", "0F10100E01011E",
        "1F040404040404", "1111111111110E", "11111111110A04", "1111111515150A", "11110A040A1111",
        "11110A04040404", "1F01020408101F"
    ];

    private const int Scale = 3;

    public static byte[] Draw(string code, int width, int height)
    {
        // 8-bit greyscale scanlines, each led by filter byte 0.
        var raw = new byte[(width + 1) * height];
        for (var y = 0; y < height; y++)
            for (var x = 1; x <= width; x++)
                raw[y * (width + 1) + x] = (byte)(0xE0 + RandomNumberGenerator.GetInt32(0x20));

        // Characters sit evenly across the width, each moved up or down by a pixel or two.
        var pitch = width / code.Length;
        for (var i = 0; i < code.Length; i++)
        {
            var glyph = Convert.FromHexString(Glyphs[Alphabet.IndexOf(code[i])]);
            var left = i * pitch + (pitch - 5 * Scale) / 2;
            var top = (height - 7 * Scale) / 2 + RandomNumberGenerator.GetInt32(-2, 3);
            for (var row = 0; row < 7 * Scale; row++)
                for (var col = 0; col < 5 * Scale; col++)
                    if ((glyph[row / Scale] & (0x10 >> (col / Scale))) != 0)
                        raw[(top + row) * (width + 1) + 1 + left + col] = (byte)(0x20 + RandomNumberGenerator.GetInt32(0x30));
        }

        using var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(raw);

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth; colour type 0 (greyscale), default compression, filter, no interlace
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, typed);
        data.CopyTo(typed, 4);
        Span<byte> number = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        png.Write(number);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
