/*
 * Keeps the auth token and a JSON-serialized session profile as two credentials in the Windows
 * PasswordVault, both under one resource name and told apart by user name. Each save removes any
 * existing entry before adding the new one. Reading a profile falls back to an older copy in local
 * settings, which is encrypted with DataProtectionProvider and stored as Base64; that copy is
 * moved into the vault and then deleted. A missing entry makes the vault throw, and these methods
 * catch that and return null or false.
 */
using Microsoft.UI.Xaml;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace alteNor.Helpers;
/// <summary>
/// Stored as JSON, so property names act as keys; renaming one leaves profiles already in the vault
/// without that value when read back.
/// </summary>
internal sealed class SessionProfile
{
    public int UserId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? PqcPublicKey { get; set; } 
    /// <summary>
    /// A stored profile whose JSON has no TokenType keeps this "Bearer" default after
    /// deserialization.
    /// </summary>
    public string TokenType { get; set; } = "Bearer"; 
}
internal static class SecureSessionStore
{
    private const string VaultResource = "alteNor.api";
    private const string TokenVaultUserName = "auth_token";

    private const string ProfileVaultUserName = "session_profile";
    /// <summary>
    /// Settings key of the legacy encrypted profile, read only for migration and removed on every
    /// save and on ClearAll.
    /// </summary>
    private const string ProfileKey = "session_profile_encrypted";
    private const string ProtectionDescriptor = "LOCAL=user";

    public static void SaveToken(string token)
    {
        var vault = new PasswordVault();
        // Removing first leaves a single token credential for this resource and user name.
        TryRemoveToken();
        vault.Add(new PasswordCredential(VaultResource, TokenVaultUserName, token));
    }

    public static string? GetToken()
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(VaultResource, TokenVaultUserName);
            // Retrieve returns the credential without its secret, so Password stays empty until
            // RetrievePassword loads it.
            credential.RetrievePassword();
            return credential.Password;
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveProfileAsync(SessionProfile profile)
    {
        var json = JsonSerializer.Serialize(profile);
        var vault = new PasswordVault();
        TryRemoveProfile();
        vault.Add(new PasswordCredential(VaultResource, ProfileVaultUserName, json));
        // Once the vault holds the profile, the legacy settings copy is dropped, so the migration
        // in GetProfileAsync runs at most once.
        LocalData.LocalSettings.Values.Remove(ProfileKey);
        if (!string.IsNullOrWhiteSpace(profile.Email))
        {
            UserDatabase.CacheEmail(profile.Email);
        }
        // Nothing else here is awaited, so this only keeps the Task-returning signature.
        await Task.CompletedTask;
    }

    public static async Task<SessionProfile?> GetProfileAsync()
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(VaultResource, ProfileVaultUserName);
            credential.RetrievePassword();
            return JsonSerializer.Deserialize<SessionProfile>(credential.Password);
        }
        catch
        {
            // Reached on any failure, whether no vault entry or JSON that cannot be parsed, so a
            // damaged vault profile is replaced by the legacy one if that exists.
            var legacyProfile = await TryLoadLegacyProfileAsync();
            if (legacyProfile != null)
            {
                // Saving moves the legacy profile into the vault and deletes the settings entry.
                await SaveProfileAsync(legacyProfile);
            }
            return legacyProfile;
        }
    }

    public static async Task<string?> GetPqcPublicKeyAsync()
    {
        var profile = await GetProfileAsync();
        return profile?.PqcPublicKey;
    }

    /// <summary>
    /// Checks only the vault, so it returns false while a profile still exists only in the legacy
    /// settings form.
    /// </summary>
    public static bool HasProfile()
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(VaultResource, ProfileVaultUserName);
            credential.RetrievePassword();
            return !string.IsNullOrWhiteSpace(credential.Password);
        }
        catch
        {
            return false;
        }
    }

    public static void ClearAll()
    {
        TryRemoveToken();
        TryRemoveProfile();
        LocalData.LocalSettings.Values.Remove(ProfileKey);
        UserDatabase.ClearCachedEmail();
    }

    private static void TryRemoveToken()
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(VaultResource, TokenVaultUserName);
            // Retrieve throws when nothing is stored, and the empty catch makes removal a no-op in
            // that case.
            vault.Remove(credential);
        }
        catch
        {
        }
    }

    private static void TryRemoveProfile()
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(VaultResource, ProfileVaultUserName);
            vault.Remove(credential);
        }
        catch
        {
        }
    }

    private static async Task<SessionProfile?> TryLoadLegacyProfileAsync()
    {
        if (!LocalData.LocalSettings.Values.TryGetValue(ProfileKey, out var value))
        {
            return null;
        }

        // A value that is not a string becomes null here and is treated as no profile.
        var protectedProfile = value as string;
        if (string.IsNullOrWhiteSpace(protectedProfile))
        {
            return null;
        }

        try
        {
            // A failed decryption or bad JSON is caught below, so damaged legacy data just yields
            // no profile.
            var json = await UnprotectAsync(protectedProfile);
            return JsonSerializer.Deserialize<SessionProfile>(json);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string> ProtectAsync(string plaintext)
    {
        var provider = new DataProtectionProvider(ProtectionDescriptor);
        var buffer = CryptographicBuffer.ConvertStringToBinary(plaintext, BinaryStringEncoding.Utf8);
        var protectedBuffer = await provider.ProtectAsync(buffer);
        return CryptographicBuffer.EncodeToBase64String(protectedBuffer);
    }

    private static async Task<string> UnprotectAsync(string base64)
    {
        // Unprotecting uses the parameterless constructor because the protected blob carries its
        // own descriptor.
        var provider = new DataProtectionProvider();
        var buffer = CryptographicBuffer.DecodeFromBase64String(base64);
        var unprotected = await provider.UnprotectAsync(buffer);
        return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotected);
    }
}
