// Stand-in for the PQCrypto.IO library's protected memory (the library is not served): a byte buffer that is
// wiped when disposed. The real library pins and locks the pages; this one only copies and zeroes.
using System.Security.Cryptography;

namespace PQCrypto.IO;

public sealed class MemorySafe : IDisposable
{
    private readonly byte[] _buffer;

    internal MemorySafe(byte[] source)
    {
        _buffer = (byte[])source.Clone();
    }

    public int Length => _buffer.Length;

    public Span<byte> AsSpan() => _buffer;

    // Access scope kept for the callers' using blocks; nothing is locked here.
    public IDisposable Acquire() => new Scope();

    public void Dispose() => CryptographicOperations.ZeroMemory(_buffer);

    private sealed class Scope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

public static class ProtectMemoryManager
{
    public static MemorySafe Rent(byte[] source) => new(source);
}
