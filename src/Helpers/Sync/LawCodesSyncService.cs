using alteNor.Data;

namespace alteNor.Helpers
{
    /// <summary>
    /// Pulls Law Codes from the server and applies changes to the local DB via the repo.
    /// Watermark stored in SyncState under key "LawCodes".
    /// </summary>
    // ===============================================================
    // File: Helpers/Sync/LawCodesSyncService.cs
    // Sync service for the law_codes reference table.
    // Pull-only: no local changes are pushed back to the server.
    // ===============================================================
    using System;
    using System.Threading.Tasks;

    internal static class LawCodesSyncService
    {
        private static readonly LawCodesApiClient _api = new();
        private const string SyncKey = "LawCodes";

       
        public static async Task SyncNowAsync(LawCodesRepository repo)
        {
            var dbPath = UserDatabase.GetPath();
            var sync = new SyncStateRepository(dbPath);
            await sync.InitializeAsync();

            var since   = await sync.GetLastSyncAsync(SyncKey);
            var payload = await _api.FetchChangesAsync(since);

            if (payload.Upserts.Count > 0)
                await repo.UpsertManyAsync(payload.Upserts);

            // Deletes run after upserts, so a key that appears in both lists ends up removed.
            if (payload.Deletes.Count > 0)
                await repo.DeleteByRemoteKeysAsync(payload.Deletes);

            // Extinction pass: reconcile rows the server has hard-deleted (e.g. via admin reset).
            // The delta endpoint only returns soft-deleted rows, so we need a separate probe
            // to purge rows that have been physically removed on the master.
            // Failure here must not roll back the upsert/delete work above, so guard it.
            try
            {
                // This probe takes no watermark, so it runs in full on every sync.
                var goneUuids = await _api.FetchHardDeletedUuidsAsync();
                if (goneUuids.Count > 0)
                    await repo.DeleteByUuidsAsync(goneUuids);
            }
            catch (Exception)
            {
                // Swallow — the next sync will retry. We've already applied upserts/deletes.
            }

            // The watermark advances only after upserts and deletes succeed, so an exception there
            // leaves it unchanged and the next sync refetches the same delta. A null MaxServerTime
            // also leaves it unchanged.
            if (payload.MaxServerTime != null)
                await sync.SetLastSyncAsync(SyncKey, payload.MaxServerTime.Value);
        }
    }
}
