// Stand-in for the native liboqs library (not served by any package registry): only OQS_KEM_new, OQS_KEM_keypair_derand
// and OQS_KEM_free, which EncryptionKeyService calls to derive the ML-KEM-768 key pair from the recovery seed.
// ML-KEM-768 is done by BouncyCastle.
using System.Runtime.InteropServices;
using Org.BouncyCastle.Crypto.Parameters;

namespace Liboqs;

public static unsafe class Kem
{
    private const int PublicKeyLength = 1184;
    private const int SecretKeyLength = 2400;
    private const int SeedLength = 64;

    /// <summary>A handle for "ML-KEM-768"; null for any other algorithm.</summary>
    [UnmanagedCallersOnly(EntryPoint = "OQS_KEM_new")]
    public static IntPtr New(byte* methodName)
    {
        return Marshal.PtrToStringUTF8((IntPtr)methodName) == "ML-KEM-768" ? Marshal.AllocHGlobal(1) : IntPtr.Zero;
    }

    /// <summary>The key pair from the 64-byte seed (d then z): the encoded public and private keys; 0 for success.</summary>
    [UnmanagedCallersOnly(EntryPoint = "OQS_KEM_keypair_derand")]
    public static int KeypairDerand(IntPtr kem, byte* publicKey, byte* secretKey, byte* seed)
    {
        var privateKey = MLKemPrivateKeyParameters.FromSeed(MLKemParameters.ml_kem_768, new ReadOnlySpan<byte>(seed, SeedLength).ToArray());
        privateKey.GetPublicKeyEncoded().CopyTo(new Span<byte>(publicKey, PublicKeyLength));
        privateKey.GetEncoded().CopyTo(new Span<byte>(secretKey, SecretKeyLength));
        return 0;
    }

    [UnmanagedCallersOnly(EntryPoint = "OQS_KEM_free")]
    public static void Free(IntPtr kem)
    {
        Marshal.FreeHGlobal(kem);
    }
}
