/*
 * Performs one sync pass. It reads the stored cutoff for `SyncKey` from the current user's
 * database, fetches changes since then, applies upserts and deletes to the repository, prunes
 * hard-deleted rows, and only then advances the cutoff.
 */
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers
{
    internal static class UsefulPhonesSyncService
    {
        private static readonly UsefulPhonesApiClient _api = new();
        private const string SyncKey = "UsefulPhones";

        public static async Task SyncNowAsync(UsefulPhonesRepository repo)
        {
            var dbPath = UserDatabase.GetPath();
            var sync = new SyncStateRepository(dbPath);
            await sync.InitializeAsync();

            // Null on the first sync, which makes the fetch return the full list.
            var lastSync = await sync.GetLastSyncAsync(SyncKey);

            var payload = await _api.FetchChangesAsync(lastSync);

            if (payload.Upserts.Count > 0)
                await repo.UpsertManyAsync(payload.Upserts);

            if (payload.Deletes.Count > 0)
                await repo.DeleteByRemoteKeysAsync(payload.Deletes);

            // Remove rows the server has hard-deleted. Best-effort —
            // a failure here doesn't fail the whole sync.
            try
            {
                var serverUuids = await _api.FetchHardDeletedUuidsAsync();
                if (serverUuids.Count > 0)
                    await repo.DeleteByUuidsAsync(serverUuids);
            }
            catch
            {
            }

            // The cutoff is written last, so if an earlier step throws it stays unchanged and the
            // next pass fetches the same changes again; an empty response also leaves it as it
            // was.
            if (payload.MaxServerTime.HasValue)
                await sync.SetLastSyncAsync(SyncKey, payload.MaxServerTime.Value);
        }
    }
}
