/*
 * A sealed field-encryption service that only forwards its key service to the base constructor.
 */
using alteNor.Data;

namespace alteNor.Helpers;

internal sealed class CaseFieldEncryptionService : FieldEncryptionServiceBase
{
    public CaseFieldEncryptionService(EncryptionKeyService keyService) : base(keyService)
    {
    }
}
