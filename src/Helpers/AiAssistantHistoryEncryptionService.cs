/*
 * Only hands the EncryptionKeyService to FieldEncryptionServiceBase and adds no behaviour of its
 * own.
 */
namespace alteNor.Helpers;

internal sealed class AiAssistantHistoryEncryptionService : FieldEncryptionServiceBase
{
    public AiAssistantHistoryEncryptionService(EncryptionKeyService keyService) : base(keyService)
    {
    }
}
