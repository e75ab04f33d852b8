/*
 * Hands the key service to FieldEncryptionServiceBase and adds no members of its own.
 */
using alteNor.Models;

namespace alteNor.Helpers;

internal sealed class SampleFieldEncryptionService : FieldEncryptionServiceBase
{
    public SampleFieldEncryptionService(EncryptionKeyService keyService) : base(keyService)
    {
    }
}
