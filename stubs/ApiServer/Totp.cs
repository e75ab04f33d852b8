// Replacement for the office API server's two-factor codes: RFC 6238 TOTP (HMAC-SHA1, 30 s, 6 digits)
// over a base32 secret, as authenticator apps compute them.
using System.Security.Cryptography;

namespace ApiServer;

public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var chars = new char[32];
        for (int i = 0; i < 32; i++)
        {
            int bit = i * 5, value = 0;
            for (int b = 0; b < 5; b++)
                value = (value << 1) | ((bytes[(bit + b) / 8] >> (7 - (bit + b) % 8)) & 1);
            chars[i] = Alphabet[value];
        }
        return new string(chars);
    }

    public static string Compute(string secret, DateTimeOffset at)
    {
        var key = Base32Decode(secret);
        var counter = BitConverter.GetBytes(at.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        int offset = hash[^1] & 0x0F;
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    /// <summary>Accepts the code of the current 30 s step or of the one before or after (clock drift).</summary>
    public static bool Verify(string secret, string? code, DateTimeOffset now)
    {
        code = code?.Trim().Replace(" ", "");
        for (int step = -1; step <= 1; step++)
            if (Compute(secret, now.AddSeconds(step * 30)) == code) return true;
        return false;
    }

    private static byte[] Base32Decode(string secret)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }
}
