/*
 * Decodes base32 text into bytes by shifting five bits per character into an integer accumulator
 * and emitting a byte each time at least eight bits are held.
 */
namespace alteNor.Helpers;

// RFC 4648 base32 decode.
internal static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] Decode(string input)
    {
        if (string.IsNullOrEmpty(input)) return Array.Empty<byte>();
        input = input.Trim().TrimEnd('=').ToUpperInvariant();
        int buffer = 0, bits = 0;
        // Five bits per character, floor-divided by eight, gives the byte count; for example, 16
        // characters give 80 bits and 10 bytes.
        var bytes = new byte[input.Length * 5 / 8];
        int idx = 0;
        foreach (char c in input)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException($"Invalid Base32 character: '{c}'");
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes[idx++] = (byte)(buffer >> bits);
                // Masking keeps only the bits not yet emitted, so the buffer holds at most 12
                // bits.
                buffer &= (1 << bits) - 1;
            }
        }
        if (idx != bytes.Length) Array.Resize(ref bytes, idx);
        return bytes;
    }
}
