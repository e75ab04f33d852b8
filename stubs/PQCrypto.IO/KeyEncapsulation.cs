// Stand-in for the PQCrypto.IO library's public types (the library is not served): only the members that
// EncryptionKeyService and FieldEncryptionService call.
namespace PQCrypto.IO;

public enum KeyEncapsulationAlgorithm
{
    MlKem768
}

public enum LibVersion
{
    V1_1,
    RELEASE
}

public interface IKeyEncapsulationPublicKey
{
    KeyEncapsulationAlgorithm Algorithm { get; }
    byte[] Value { get; }
}

public interface IKeyEncapsulationPrivateKey
{
    KeyEncapsulationAlgorithm Algorithm { get; }
    MemorySafe Value { get; }
}

public interface IKeyEncapsulationCiphertext
{
    KeyEncapsulationAlgorithm Algorithm { get; }
    byte[] Value { get; }
}

public interface IKeyEncapsulationSharedSecret
{
    MemorySafe Value { get; }
}

public interface IKeyEncapsulationResult
{
    IKeyEncapsulationCiphertext KeyEncapsulationCiphertext { get; }
    IKeyEncapsulationSharedSecret KeyEncapsulationSharedSecret { get; }
}

public interface IKeyEncapsulationProvider
{
    IKeyEncapsulationResult Encapsulation(ref IKeyEncapsulationPublicKey publicKey);
    IKeyEncapsulationResult Decapsulation(ref IKeyEncapsulationCiphertext ciphertext, ref IKeyEncapsulationPrivateKey privateKey);
}
