using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using alteNor.Helpers;
using PQCrypto.IO;

namespace alteNor.Helpers
{
    /// <summary>
    /// Defines internal values for an encryption key status and for the key algorithm. Unknown and
    /// Ready are the enums' zero defaults.
    /// </summary>
    internal enum EncryptionKeyStatus
    {
        Ready,
        NoServerKey,
        PublicKeyChanged
    }

    internal enum EncryptionKeyAlgorithm
    {
        Unknown,
        MlKem768
    }
}
