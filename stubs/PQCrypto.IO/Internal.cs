// Stand-in for the PQCrypto.IO library's Internal classes (the library is not served): ML-KEM-768 done by
// BouncyCastle.Cryptography (FIPS 203 key encapsulation; 1184-byte public key, 2400-byte private key).
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PQCrypto.IO.Internal;

public sealed class KeyEncapsulationPublicKey(KeyEncapsulationAlgorithm algorithm, LibVersion version, byte[] value) : IKeyEncapsulationPublicKey
{
    public KeyEncapsulationAlgorithm Algorithm { get; } = algorithm;
    public byte[] Value { get; } = value;
}

public sealed class KeyEncapsulationPrivateKey(KeyEncapsulationAlgorithm algorithm, LibVersion version, MemorySafe value) : IKeyEncapsulationPrivateKey
{
    public KeyEncapsulationAlgorithm Algorithm { get; } = algorithm;
    public MemorySafe Value { get; } = value;
}

public sealed class KeyEncapsulationCiphertext(KeyEncapsulationAlgorithm algorithm, LibVersion version, byte[] value) : IKeyEncapsulationCiphertext
{
    public KeyEncapsulationAlgorithm Algorithm { get; } = algorithm;
    public byte[] Value { get; } = value;
}

internal sealed class KeyEncapsulationSharedSecret(byte[] secret) : IKeyEncapsulationSharedSecret
{
    public MemorySafe Value { get; } = ProtectMemoryManager.Rent(secret);
}

internal sealed class KeyEncapsulationResult(IKeyEncapsulationCiphertext ciphertext, IKeyEncapsulationSharedSecret sharedSecret) : IKeyEncapsulationResult
{
    public IKeyEncapsulationCiphertext KeyEncapsulationCiphertext { get; } = ciphertext;
    public IKeyEncapsulationSharedSecret KeyEncapsulationSharedSecret { get; } = sharedSecret;
}

public sealed class KeyEncapsulationProviderFactory
{
    public IKeyEncapsulationProvider Create(KeyEncapsulationAlgorithm algorithm, LibVersion version)
    {
        if (algorithm != KeyEncapsulationAlgorithm.MlKem768)
            throw new NotSupportedException($"Unsupported algorithm: {algorithm}");
        return new MlKem768Provider(version);
    }
}

internal sealed class MlKem768Provider(LibVersion version) : IKeyEncapsulationProvider
{
    public IKeyEncapsulationResult Encapsulation(ref IKeyEncapsulationPublicKey publicKey)
    {
        var encapsulator = new MLKemEncapsulator(MLKemParameters.ml_kem_768);
        encapsulator.Init(new ParametersWithRandom(
            MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, publicKey.Value), new SecureRandom()));
        var ciphertext = new byte[encapsulator.EncapsulationLength];
        var secret = new byte[encapsulator.SecretLength];
        encapsulator.Encapsulate(ciphertext, 0, ciphertext.Length, secret, 0, secret.Length);
        return new KeyEncapsulationResult(
            new KeyEncapsulationCiphertext(publicKey.Algorithm, version, ciphertext),
            new KeyEncapsulationSharedSecret(secret));
    }

    public IKeyEncapsulationResult Decapsulation(ref IKeyEncapsulationCiphertext ciphertext, ref IKeyEncapsulationPrivateKey privateKey)
    {
        var decapsulator = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
        decapsulator.Init(MLKemPrivateKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, privateKey.Value.AsSpan().ToArray()));
        var secret = new byte[decapsulator.SecretLength];
        decapsulator.Decapsulate(ciphertext.Value, 0, ciphertext.Value.Length, secret, 0, secret.Length);
        return new KeyEncapsulationResult(ciphertext, new KeyEncapsulationSharedSecret(secret));
    }
}
