/*
 * Derives per-user database file names and setting keys from the signed-in email, which is kept in
 * the Windows `PasswordVault`. The email is trimmed, lowercased, hashed with SHA-256 and cut to
 * twelve hex characters, so one account always maps to the same file. Without a cached email the
 * shared "app.db" name and unsuffixed keys are used. Reading the email moves any value still held
 * in local settings into the vault.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Windows.Security.Credentials;
using Windows.Storage;

namespace alteNor.Helpers
{
    /// <summary>
    /// Central helper for user-scoped database paths — keyed by a hash of the lowercased email.
    /// </summary>
    internal static class UserDatabase
    {
        private const string EmailCacheKey = "current_user_email";
        private const string VaultResource = "alteNor.api";

        public static string GetPath()
        {
            var email = GetCachedEmail();
            // `GetFileName` builds the same name, so the two must change together.
            var fileName = string.IsNullOrWhiteSpace(email)
                ? "app.db"
                : $"app_{HashEmail(email)}.db";

            return Path.Combine(LocalData.LocalFolderPath, fileName);
        }

        public static string GetFileName()
        {
            var email = GetCachedEmail();
            return string.IsNullOrWhiteSpace(email)
                ? "app.db"
                : $"app_{HashEmail(email)}.db";
        }

        /// <summary>
        /// For example, `baseKey` "theme" becomes "theme_" followed by the twelve-character hash,
        /// or stays "theme" when no email is cached.
        /// </summary>
        public static string ScopedKey(string baseKey)
        {
            var email = GetCachedEmail();
            return string.IsNullOrWhiteSpace(email)
                ? baseKey
                : $"{baseKey}_{HashEmail(email)}";
        }

        public static void CacheEmail(string email)
        {
            var normalized = email.Trim().ToLowerInvariant();
            // Clears any earlier entry under this resource and key before adding the new one.
            TryRemoveCachedEmailFromVault();

            var credential = new PasswordCredential(VaultResource, EmailCacheKey, normalized);
            var vault = new PasswordVault();
            vault.Add(credential);

            // Remove legacy plaintext cache if present
            LocalData.LocalSettings.Values.Remove(EmailCacheKey);
        }

        public static string? GetCachedEmail()
        {
            // Prefer secure vault
            try
            {
                var vault = new PasswordVault();
                var credential = vault.Retrieve(VaultResource, EmailCacheKey);
                // `Retrieve` returns the credential without its password loaded;
                // `RetrievePassword` fills it in before it is read.
                credential.RetrievePassword();
                if (!string.IsNullOrWhiteSpace(credential.Password))
                    return credential.Password;
            }
            catch
            {
                // No credential found — fall through to legacy migration
            }

            // Migrate from legacy plaintext cache
            if (LocalData.LocalSettings.Values.TryGetValue(EmailCacheKey, out var value) &&
                value is string legacyEmail &&
                !string.IsNullOrWhiteSpace(legacyEmail))
            {
                // Moves the legacy value into the vault and removes it from local settings; since
                // `HashEmail` normalizes again, the unnormalized value returned here hashes the
                // same as the stored one.
                CacheEmail(legacyEmail);
                return legacyEmail;
            }

            return null;
        }

        public static void ClearCachedEmail()
        {
            TryRemoveCachedEmailFromVault();
            LocalData.LocalSettings.Values.Remove(EmailCacheKey);
        }

        private static string HashEmail(string email)
        {
            var normalized = email.Trim().ToLowerInvariant();
            var bytes = Encoding.UTF8.GetBytes(normalized);
            var hash = SHA256.HashData(bytes);
            // SHA-256 gives 32 bytes, or 64 uppercase hex characters, of which only the first 12
            // are kept.
            return Convert.ToHexString(hash)[..12];
        }

        private static void TryRemoveCachedEmailFromVault()
        {
            try
            {
                var vault = new PasswordVault();
                var credential = vault.Retrieve(VaultResource, EmailCacheKey);
                vault.Remove(credential);
            }
            catch
            {
                // No existing credential to remove
            }
        }
    }
}
