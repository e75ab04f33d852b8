/*
 * A sealed field-encryption service that only forwards its key service to the base constructor.
 */
using alteNor.Data;

namespace alteNor.Helpers;

internal sealed class CalendarEventFieldEncryptionService : FieldEncryptionServiceBase
{
    public CalendarEventFieldEncryptionService(EncryptionKeyService keyService) : base(keyService)
    {
    }
}
