/*
 * Holds a decrypted file's plaintext bytes together with its MlofHeader.
 */
namespace alteNor.Helpers
{
    internal sealed record DecryptedFile(MlofHeader Header, byte[] Plaintext);
}
