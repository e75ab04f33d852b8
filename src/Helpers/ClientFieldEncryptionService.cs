/*
 * Passes the key service to the shared encryption base, adding no behavior.
 */
namespace alteNor.Helpers
{
    internal sealed class ClientFieldEncryptionService : FieldEncryptionServiceBase
    {
        public ClientFieldEncryptionService(EncryptionKeyService keyService) : base(keyService)
        {
        }
    }
}
