/*
 * Manages the ML-KEM-768 key pair used for encryption: the server's public key info is cached in
 * memory and persisted in per-user local settings, while the private key text is kept in the
 * Windows PasswordVault under a per-user credential name. Private keys can arrive as PEM, base64,
 * base64url or hex text, as a seed envelope that is expanded into candidate seeds and matched
 * against the server public key, or as a colon-separated QR payload. Every import path normalizes
 * the text to PEM, checks it by sealing a secret with the cached public key and opening it with
 * the candidate private key, and only then writes it to the vault. The _cachedInfo field is the
 * shared state: the load and accept methods set it, the clear and reset methods null it, and
 * validation, encapsulation and readiness all read it. Server info should be loaded before a seed
 * envelope is imported, because seed recovery needs the public key to find the matching seed.
 */
namespace alteNor.Helpers
{
    using alteNor.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics.Tracing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Numerics;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Schema;
    using Windows.Security.Credentials;
    using Windows.Storage;

    internal sealed partial class EncryptionKeyService
    {
        // ── Storage keys ────────────────────────────────────────────

        private const string VaultResource = "alteNor.encryption";

        // Public key info is non-secret — stored in local user settings for easy readback.
        private const string PublicKeySettingsPrefix = "enc_pubkey_";
        private const string FingerprintSettingsPrefix = "enc_fp_";

        private const string ProtectionDescriptor = "LOCAL=user";

        /// <summary>
        /// Raw byte counts of ML-KEM-768 keys; TryDecodeKeyBytes accepts a decoding only when its
        /// length equals one of these exactly, so text that decodes to any other length is
        /// rejected.
        /// </summary>
        private const int MlKem768PublicKeyLength = 1184;
        private const int MlKem768PrivateKeyLength = 2400;
        private const int MlKemSeedEnvelopeBytes = 35;
        /// <summary>
        /// Searched case-insensitively anywhere in the normalized input; the base64url payload is
        /// read from the character right after the trailing dot.
        /// </summary>
        private const string MlKemSeedEnvelopePrefix = "MLO-MLKEM768-SEED-V2.";

        // ── In-memory cache of the lawyer encryption info ───────────

        private LawyerEncryptionInfo? _cachedInfo;

        // ── Public API ──────────────────────────────────────────────

        private static string GetVaultPrivateKeyUser()
        {
            // The vault user name is derived from the cached email, so each account signed in on
            // the device gets its own credential; with no email it falls back to the fixed name
            // "private_key_pem", which ClearAllStoredPrivateKeys also removes.
            string? email = UserDatabase.GetCachedEmail();
            if (string.IsNullOrWhiteSpace(email))
                return "private_key_pem";
            byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()));
            return "private_key_" + Convert.ToHexString(hash).Substring(0, 12);
        }

        /// <summary>
        /// Returns NoServerKey for null info or a blank key; otherwise checks the incoming
        /// fingerprint against the one persisted for this user before caching and saving the new
        /// info.
        /// </summary>
        public EncryptionKeyStatus LoadServerInfo(LawyerEncryptionInfo info)
        {
            if (info is null || string.IsNullOrWhiteSpace(info.PublicKey))
                return EncryptionKeyStatus.NoServerKey;

            // Compare fingerprint against stored fingerprint
            string? storedFp = GetStoredFingerprint();
            // With no stored fingerprint (first run, or no user scope) any key is accepted; the
            // comparison is ordinal and case-sensitive, and a null incoming fingerprint against a
            // stored one also counts as a change.
            if (!string.IsNullOrWhiteSpace(storedFp) && storedFp != info.PublicKeyFingerprint)
            {
                // On a change nothing is saved, so the old fingerprint stays on disk and each
                // later call returns PublicKeyChanged until AcceptNewPublicKey,
                // LoadServerInfoAlways or a reset replaces it; a later GetReadiness reloads the
                // old persisted info because the cache is now null.
                _cachedInfo = null;
                return EncryptionKeyStatus.PublicKeyChanged;
            }

            _cachedInfo = info;

            // Persist public key info locally so next load can compare.
            SavePublicKeyInfo(info);

            return EncryptionKeyStatus.Ready;
        }

        /// <summary>
        /// Always load/Refresh cache regardless of fingerprint match (used by first-time
        /// registration and admin reset flows where a mismatch is expected).
        /// </summary>
        public void LoadServerInfoAlways(LawyerEncryptionInfo info)
        {
            // Same guard as LoadServerInfo, but it returns silently and leaves any existing cache
            // untouched.
            if (info is null || string.IsNullOrWhiteSpace(info.PublicKey))
                return;

            _cachedInfo = info;
            SavePublicKeyInfo(info);
        }

        public LawyerEncryptionInfo? GetServerInfo() => _cachedInfo;


        /// <summary>
        /// The algorithm is inferred only from a public key being present; KeyScheme is not
        /// consulted, so any non-blank key reports MlKem768 even if it later fails to decode.
        /// </summary>
        public EncryptionKeyAlgorithm GetCurrentKeyAlgorithm()
        {
            if (_cachedInfo is null || string.IsNullOrWhiteSpace(_cachedInfo.PublicKey))
                return EncryptionKeyAlgorithm.Unknown;
            return EncryptionKeyAlgorithm.MlKem768;
        }

        /// <summary>
        /// Decodes the cached text again on each call and throws InvalidOperationException when
        /// nothing is loaded or the text does not decode to 1184 bytes; callers such as seed
        /// recovery and encapsulation rely on this exception.
        /// </summary>
        public byte[] GetMlKem768PublicKeyBytes()
        {
            if (_cachedInfo is null || string.IsNullOrWhiteSpace(_cachedInfo.PublicKey))
                throw new InvalidOperationException("Server public key not loaded.");
            if (!TryDecodeMlKem768PublicKey(_cachedInfo.PublicKey, out byte[] key))
                throw new InvalidOperationException("Server public key is not a valid ML-KEM-768 public key.");
            return key;
        }

        /// <summary>
        /// Wraps the decoded bytes for the PQCrypto library at version V1_1; it throws whatever
        /// GetMlKem768PublicKeyBytes throws.
        /// </summary>
        public PQCrypto.IO.IKeyEncapsulationPublicKey GetMlKem768PublicKey()
            => new PQCrypto.IO.Internal.KeyEncapsulationPublicKey(
                PQCrypto.IO.KeyEncapsulationAlgorithm.MlKem768,
                PQCrypto.IO.LibVersion.V1_1,
                GetMlKem768PublicKeyBytes());

        public PQCrypto.IO.IKeyEncapsulationProvider GetMlKem768Provider()
            => new PQCrypto.IO.Internal.KeyEncapsulationProviderFactory().Create(
                PQCrypto.IO.KeyEncapsulationAlgorithm.MlKem768,
                PQCrypto.IO.LibVersion.V1_1);

        /// <summary>
        /// Produces a fresh ciphertext and shared secret against the cached public key; the secret
        /// is copied into a managed array by CopySharedSecret, and ValidateMlKem768PrivateKeyText
        /// uses this as one half of its round-trip check.
        /// </summary>
        public MlKemEncapsulationResult EncapsulateMlKem768()
        {
            PQCrypto.IO.IKeyEncapsulationProvider provider = GetMlKem768Provider();
            PQCrypto.IO.IKeyEncapsulationPublicKey publicKey = GetMlKem768PublicKey();
            PQCrypto.IO.IKeyEncapsulationResult encapsulation = provider.Encapsulation(ref publicKey);
            return new MlKemEncapsulationResult(
                encapsulation.KeyEncapsulationCiphertext.Value,
                CopySharedSecret(encapsulation.KeyEncapsulationSharedSecret));
        }

        public byte[] DecapsulateMlKem768(byte[] ciphertext)
        {
            // Throws InvalidOperationException when no valid key is stored; the finally block
            // zeroes the loaded key bytes even if decapsulation throws.
            byte[] privateKey = LoadMlKem768PrivateKeyBytes();
            try
            {
                return DecapsulateMlKem768(ciphertext, privateKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
        }

        /// <summary>
        /// This overload uses the caller's private key bytes and does not zero them, so the caller
        /// owns their cleanup; the shared secret is copied out before the using block disposes the
        /// protected buffer.
        /// </summary>
        private byte[] DecapsulateMlKem768(byte[] ciphertext, byte[] privateKey)
        {
            PQCrypto.IO.IKeyEncapsulationProvider provider = GetMlKem768Provider();
            using (PQCrypto.IO.MemorySafe protectedPrivateKey = PQCrypto.IO.ProtectMemoryManager.Rent(privateKey))
            {
                PQCrypto.IO.IKeyEncapsulationPrivateKey privateKeyParam = new PQCrypto.IO.Internal.KeyEncapsulationPrivateKey(
                    PQCrypto.IO.KeyEncapsulationAlgorithm.MlKem768,
                    PQCrypto.IO.LibVersion.V1_1,
                    protectedPrivateKey);
                PQCrypto.IO.IKeyEncapsulationCiphertext encoded = new PQCrypto.IO.Internal.KeyEncapsulationCiphertext(
                    PQCrypto.IO.KeyEncapsulationAlgorithm.MlKem768,
                    PQCrypto.IO.LibVersion.V1_1,
                    ciphertext);
                PQCrypto.IO.IKeyEncapsulationResult result = provider.Decapsulation(
                    ref encoded,
                    ref privateKeyParam);
                return CopySharedSecret(result.KeyEncapsulationSharedSecret);
            }
        }

        /// <summary>
        /// Imports an ML-KEM-768 private key from PEM-wrapped base64 text.
        /// </summary>
        public PrivateKeyImportResult ImportFromPem(string pemText)
        {
            // The text is normalized to PEM (accepting direct key text or a seed envelope),
            // validated against the cached public key, and only then written to the vault.
            if (string.IsNullOrWhiteSpace(pemText))
                return PrivateKeyImportResult.Fail("Private key text is empty.");

            string? mlKemPrivateText;
            try
            {
                // Normalization can throw, for example InvalidOperationException from
                // GetMlKem768PublicKeyBytes when a seed envelope is given before server info is
                // loaded; the catch turns that into a failure carrying the exception message.
                mlKemPrivateText = NormalizeMlKemPrivateKeyText(pemText, out string normalizeError);
                if (mlKemPrivateText is null)
                {
                    return PrivateKeyImportResult.Fail(normalizeError ?? "Invalid ML-KEM-768 private key format.");
                }
            }
            catch (Exception ex)
            {
                return PrivateKeyImportResult.Fail(ex.Message);
            }

            // Validation decodes the normalized text again and, when a public key is cached, runs
            // the seal-and-open round trip; nothing reaches the vault unless it passes.
            PrivateKeyImportResult precheck = ValidateMlKem768PrivateKeyText(mlKemPrivateText);
            if (!precheck.Success)
                return precheck;

            // Store as secure PasswordVault credential.
            SavePrivateKeySecure(mlKemPrivateText);

            return PrivateKeyImportResult.Ok();
        }

        /// <summary>
        /// Validates ML-KEM-768 private key PEM text format without importing it.
        /// </summary>
        public PrivateKeyImportResult ValidatePem(string pemText)
        {
            // Runs the same normalization and validation as ImportFromPem without storing, so a
            // seed envelope still needs the server public key to be loaded.
            if (string.IsNullOrWhiteSpace(pemText))
                return PrivateKeyImportResult.Fail("Private key text is empty.");

            try
            {
                string? normalized = NormalizeMlKemPrivateKeyText(pemText, out string error);
                return normalized is null
                    ? PrivateKeyImportResult.Fail(error ?? "Invalid ML-KEM-768 private key format.")
                    : ValidateMlKem768PrivateKeyText(normalized);
            }
            catch (Exception ex)
            {
                return PrivateKeyImportResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Imports a private key from the QR payload.
        /// Expected format:
        ///     MYLAWOFFICE:PRIVATEKEY:V1:{lawyer_email}:{created_at}:PKCS8-DER-BASE32:BASE32_PAYLOAD
        /// </summary>
        public PrivateKeyImportResult ImportFromQr(string qrPayload)
        {
            if (string.IsNullOrWhiteSpace(qrPayload))
                return PrivateKeyImportResult.Fail("QR payload is empty.");

            try
            {
                // Fewer than 7 colon-separated segments are rejected; more are allowed, and
                // everything from index 6 on is treated as payload.
                string[] segments = qrPayload.Trim().Split(':');
                if (segments.Length < 7)
                {
                    return PrivateKeyImportResult.Fail(
                        "Invalid QR format: expected 7 segments.");
                }

                // Prefix, type and version checks are ordinal and case-sensitive, so "mylawoffice"
                // or "v1" fail.
                if (segments[0] != "MYLAWOFFICE")
                    return PrivateKeyImportResult.Fail("Invalid QR format: missing MYLAWOFFICE prefix.");

                if (segments[1] != "PRIVATEKEY")
                    return PrivateKeyImportResult.Fail("Invalid QR format: segment 2 must be PRIVATEKEY.");

                if (segments[2] != "V1")
                    return PrivateKeyImportResult.Fail("Unsupported QR version: " + segments[2]);

                // segments[3] = lawyer_email, segments[4] = created_at (not needed for decode)

                string encoding = segments[5];
                if (encoding != "PKCS8-DER-BASE32")
                    return PrivateKeyImportResult.Fail("Unsupported encoding: " + encoding);

                // Re-assemble the base32 payload: everything after the 6th colon.
                string base32Payload = string.Join("", segments[6..]);

                byte[] der;
                try
                {
                    // Only FormatException from the decoder is handled here; the outer handler
                    // catches only CryptographicException, so any other exception reaches the
                    // caller.
                    der = Base32.Decode(base32Payload);
                }
                catch (FormatException bex)
                {
                    return PrivateKeyImportResult.Fail("Base32 decode error: " + bex.Message);
                }

                if (der.Length == 0)
                    return PrivateKeyImportResult.Fail("Decoded private key is empty.");

                // The decoded bytes are wrapped as PEM with base64 broken into 76-character lines,
                // the same form ToMlKemPrivateKeyPem produces; validation then requires them to be
                // exactly 2400 bytes.
                string mlKemPrivateText =
                    "-----BEGIN ML-KEM-768 PRIVATE KEY-----\n" +
                    Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) +
                    "\n-----END ML-KEM-768 PRIVATE KEY-----";

                PrivateKeyImportResult precheck = ValidateMlKem768PrivateKeyText(mlKemPrivateText);
                if (!precheck.Success)
                    return precheck;

                SavePrivateKeySecure(mlKemPrivateText);

                CryptographicOperations.ZeroMemory(der);

                return PrivateKeyImportResult.Ok();
            }
            catch (CryptographicException ex)
            {
                return PrivateKeyImportResult.Fail("Invalid private key: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if this device has any imported ML-KEM private key material stored.
        /// </summary>
        public bool HasLocalPrivateKey()
        {
            // True for any non-blank stored text without checking its format; vault errors read as
            // no key.
            return !string.IsNullOrWhiteSpace(LoadPrivateKeySecure());
        }

        /// <summary>
        /// Returns true when the stored ML-KEM-768 private key matches the cached server public key.
        /// </summary>
        public bool IsPrivateKeyValid()
        {
            // Needs cached server info; if that info has a blank public key, validation only
            // checks that the stored text decodes to 2400 bytes and skips the round trip.
            if (_cachedInfo is null)
                return false;
            string? privatePem = LoadPrivateKeySecure();
            if (string.IsNullOrWhiteSpace(privatePem))
                return false;
            return ValidateMlKem768PrivateKeyText(privatePem).Success;
        }

        /// <summary>
        /// Loads the stored ML-KEM-768 private key bytes for transit encapsulation.
        /// </summary>
        public byte[] LoadMlKem768PrivateKeyBytes()
        {
            // The returned array belongs to the caller, who should zero it after use as
            // DecapsulateMlKem768 does.
            string? privatePem = LoadPrivateKeySecure();
            if (string.IsNullOrWhiteSpace(privatePem))
                throw new InvalidOperationException("No private key stored locally.");
            if (!TryDecodeMlKem768PrivateKey(privatePem, out byte[] key))
                throw new InvalidOperationException("Stored private key is not a valid ML-KEM-768 private key.");
            return key;
        }

        public EncryptionReadiness GetReadiness()
        {
            // Falls back to the settings persisted by SavePublicKeyInfo so readiness can be
            // reported after a restart before the server is contacted again.
            if (_cachedInfo is null)
                TryLoadPersistedServerInfo();

            if (_cachedInfo is null)
                return new EncryptionReadiness(false, "Server encryption info not loaded.", null);

            if (string.IsNullOrWhiteSpace(_cachedInfo.PublicKey))
                return new EncryptionReadiness(false, "No server public key available.", null);

            // Checks run in order and the first failure wins; a SetupUrl is only returned when no
            // key is stored and the info marks the private key as pending.
            if (!HasLocalPrivateKey())
            {
                if (_cachedInfo.PrivateKeyPending)
                    return new EncryptionReadiness(false, "Private key setup required.", _cachedInfo.SetupUrl);

                return new EncryptionReadiness(false, "Private key not imported.", null);
            }

            // The private key and public key must match — no client-side scheme selection.
            if (!IsPrivateKeyValid())
                return new EncryptionReadiness(false, "Stored private key does not match the server public key.", null);

            return new EncryptionReadiness(true, "Ready", null);
        }

        // ── Private helpers ─────────────────────────────────────────

        private void SavePrivateKeySecure(string pem)
        {
            // The existing credential for this user is removed first so Add does not meet a
            // duplicate; every exception is swallowed, so a failed write leaves no key for this
            // user and HasLocalPrivateKey returns false.
            try
            {
                PasswordVault vault = new PasswordVault();
                string user = GetVaultPrivateKeyUser();
                TryRemovePrivateKey();

                PasswordCredential credential = new PasswordCredential(VaultResource, user, pem);
                vault.Add(credential);
            }
            catch
            {
                // PasswordVault unavailable, for example on some test hosts.
                // Degrade the key presence check to "no local key" so the user is prompted again.
            }
        }

        /// <summary>
        /// Any failure, including a missing credential, returns null, which callers treat as no key
        /// stored.
        /// </summary>
        private string? LoadPrivateKeySecure()
        {
            try
            {
                PasswordVault vault = new PasswordVault();
                string user = GetVaultPrivateKeyUser();
                PasswordCredential credential = vault.Retrieve(VaultResource, user);

                credential.RetrievePassword();
                return credential.Password;
            }
            catch
            {
                // Credential missing or locked.
                return null;
            }
        }

        /// <summary>
        /// A case-insensitive substring match, so a scheme such as "ml-kem-768+aes" or "Kyber768"
        /// counts as ML-KEM-768.
        /// </summary>
        private static bool IsMlKem768KeyScheme(string? keyScheme)
        {
            if (string.IsNullOrWhiteSpace(keyScheme))
                return false;
            return keyScheme.Contains("ML-KEM-768", StringComparison.OrdinalIgnoreCase)
                || keyScheme.Contains("MLKEM768", StringComparison.OrdinalIgnoreCase)
                || keyScheme.Contains("KYBER768", StringComparison.OrdinalIgnoreCase)
                || keyScheme.Contains("CRYSTALSKYBER768", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both wrappers share TryDecodeKeyBytes and differ only in the required byte length.
        /// </summary>
        private static bool TryDecodeMlKem768PublicKey(string? text, out byte[] keyBytes)
            => TryDecodeKeyBytes(text, MlKem768PublicKeyLength, out keyBytes);

        private static bool TryDecodeMlKem768PrivateKey(string? text, out byte[] keyBytes)
            => TryDecodeKeyBytes(text, MlKem768PrivateKeyLength, out keyBytes);

        /// <summary>
        /// Checks that the text holds a 2400-byte ML-KEM-768 private key and, when the server public key
        /// is loaded, that the key opens what that public key sealed.
        /// </summary>
        private PrivateKeyImportResult ValidateMlKem768PrivateKeyText(string privateKeyText)
        {
            // The finally block zeroes the decoded key in every path, including the early Ok when
            // no public key is loaded.
            if (!TryDecodeMlKem768PrivateKey(privateKeyText, out byte[] privateKey))
                return PrivateKeyImportResult.Fail("Invalid ML-KEM-768 private key format.");
            try
            {
                // Without a cached public key there is nothing to match against, so a correctly
                // sized key passes on format alone.
                if (GetCurrentKeyAlgorithm() != EncryptionKeyAlgorithm.MlKem768)
                    return PrivateKeyImportResult.Ok();

                // A random secret is sealed with the server public key and opened with the
                // candidate private key; FixedTimeEquals compares them, and any mismatch returns
                // "KeyMismatch".
                MlKemEncapsulationResult sealedSecret = EncapsulateMlKem768();
                byte[] openedSecret = DecapsulateMlKem768(sealedSecret.Ciphertext, privateKey);
                return CryptographicOperations.FixedTimeEquals(openedSecret, sealedSecret.SharedSecret)
                    ? PrivateKeyImportResult.Ok()
                    : PrivateKeyImportResult.Fail("KeyMismatch");
            }
            catch (Exception ex)
            {
                // Exceptions from either step, such as a cached public key that does not decode,
                // become a failure with the message appended.
                return PrivateKeyImportResult.Fail("Invalid private key: " + ex.Message);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
        }

        private string? NormalizeMlKemPrivateKeyText(string? text, out string error)
        {
            error = null;

            // Direct key text is returned trimmed but otherwise unchanged, so the stored form
            // keeps its original encoding rather than being re-wrapped as PEM.
            if (TryDecodeMlKem768PrivateKey(text, out byte[] existingPrivateKey))
            {
                return text.Trim();
            }

            if (!TryDecodeMlKemSeedEnvelope(text, out byte[] seedEnvelope))
            {
                error = "Invalid ML-KEM-768 private key format.";
                return null;
            }

            try
            {
                byte[] publicKeyBytes = GetMlKem768PublicKeyBytes();
                // Candidates are produced lazily and tried in order; the first whose derived
                // public key equals the server key byte for byte wins, and its private key is
                // re-encoded with ToMlKemPrivateKeyPem.
                foreach (byte[] seedCandidate in ExpandSeedCandidates(seedEnvelope))
                {
                    if (TryDeriveMlKem768KeyPair(seedCandidate, out byte[] derivedPublicKey, out byte[] derivedPrivateKey)
                        && derivedPublicKey.AsSpan().SequenceEqual(publicKeyBytes))
                    {
                        return ToMlKemPrivateKeyPem(derivedPrivateKey);
                    }
                }

                error = "The ML-KEM recovery seed does not match this user's public key.";
                return null;
            }
            finally
            {
                // Only the decoded envelope is zeroed here; the finally block runs on both the
                // match and no-match paths.
                CryptographicOperations.ZeroMemory(seedEnvelope);
            }
        }

        private static bool TryDecodeMlKemSeedEnvelope(string text, out byte[] seedBytes)
        {
            seedBytes = Array.Empty<byte>();
            string normalized = NormalizeSeedEnvelopeText(text);
            // Leading text before the prefix is ignored, so an envelope pasted inside a longer
            // message is still found.
            int seedIndex = normalized.IndexOf(MlKemSeedEnvelopePrefix, StringComparison.OrdinalIgnoreCase);
            if (seedIndex < 0)
            {
                return false;
            }

            int payloadStart = seedIndex + MlKemSeedEnvelopePrefix.Length;
            StringBuilder payload = new();
            // Collects base64url characters plus '=' and stops at the first other character, so a
            // trailing quote or period ends the payload.
            for (int i = payloadStart; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '=')
                {
                    break;
                }

                payload.Append(c);
            }

            if (payload.Length == 0)
            {
                return false;
            }

            string encoded = payload
                .ToString()
                .Replace('-', '+')
                .Replace('_', '/');
            // Pads to a multiple of 4: a 43-character payload gives 43 % 4 = 3 and (4 - 3) % 4 =
            // 1, so one '=' is added to make 44; a 44-character payload gets none.
            encoded = encoded.PadRight(encoded.Length + ((4 - encoded.Length % 4) % 4), '=');

            try
            {
                seedBytes = Convert.FromBase64String(encoded);
                // Only decoded lengths of 32, 35, 48 or 64 bytes are accepted; any other length is
                // rejected even though it decoded.
                return seedBytes.Length is 32 or 35 or 48 or 64;
            }
            catch
            {
                seedBytes = Array.Empty<byte>();
                return false;
            }
        }

        private static string NormalizeSeedEnvelopeText(string text)
        {
            StringBuilder normalized = new(text.Length);
            string trimmed = text.Trim();

            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Whitespace and Unicode format characters such as zero-width spaces are dropped,
                // so an envelope broken across lines or pasted from rich text still contains the
                // exact prefix.
                if (char.IsWhiteSpace(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format)
                {
                    continue;
                }

                // Dash and hyphen lookalikes map to '-' and the one-dot leader and fullwidth full
                // stop map to '.', so the ASCII prefix can still be found after text has been
                // auto-formatted.
                normalized.Append(c switch
                {
                    '‐' or '‑' or '‒' or '–' or '—' or '−' => '-',
                    '․' or '．' => '.',
                    _ => c,
                });
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Every candidate is 64 bytes, the only length TryDeriveMlKem768KeyPair accepts; with
        /// SHAKE256 supported a 32-byte envelope yields 18 candidates (SHA-512, SHAKE256, 4
        /// combinations, and 4 per label for 3 labels), a 64-byte one 15, and a 35- or 48-byte one
        /// 14, with 4 fewer of each when SHAKE256 is not supported.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<byte[]> ExpandSeedCandidates(byte[] seedEnvelope)
        {
            if (seedEnvelope.Length == 64)
            {
                yield return seedEnvelope;
            }

            yield return System.Security.Cryptography.SHA512.HashData(seedEnvelope);

            if (System.Security.Cryptography.Shake256.IsSupported)
            {
                byte[] shake256 = new byte[64];
                System.Security.Cryptography.Shake256.HashData(seedEnvelope, shake256);
                yield return shake256;
            }

            // For 32-byte envelopes four more layouts are tried: seed then SHA-256(seed),
            // SHA-256(seed) then seed, seed twice, and SHA-256(seed||0x00) then
            // SHA-256(seed||0x01).
            if (seedEnvelope.Length == 32)
            {
                byte[] sha256 = System.Security.Cryptography.SHA256.HashData(seedEnvelope);
                byte[] concatXorSha = new byte[64];
                System.Buffer.BlockCopy(seedEnvelope, 0, concatXorSha, 0, 32);
                System.Buffer.BlockCopy(sha256, 0, concatXorSha, 32, 32);
                yield return concatXorSha;

                byte[] concatShaXor = new byte[64];
                System.Buffer.BlockCopy(sha256, 0, concatShaXor, 0, 32);
                System.Buffer.BlockCopy(seedEnvelope, 0, concatShaXor, 32, 32);
                yield return concatShaXor;

                byte[] concatXorTwice = new byte[64];
                System.Buffer.BlockCopy(seedEnvelope, 0, concatXorTwice, 0, 32);
                System.Buffer.BlockCopy(seedEnvelope, 0, concatXorTwice, 32, 32);
                yield return concatXorTwice;

                byte[] sequential0 = new byte[33];
                System.Buffer.BlockCopy(seedEnvelope, 0, sequential0, 0, 32);
                sequential0[32] = 0;

                byte[] sequential1 = new byte[33];
                System.Buffer.BlockCopy(seedEnvelope, 0, sequential1, 0, 32);
                sequential1[32] = 1;

                byte[] reduced = new byte[64];
                System.Buffer.BlockCopy(
                    System.Security.Cryptography.SHA256.HashData(sequential0),
                    0,
                    reduced,
                    0,
                    32);
                System.Buffer.BlockCopy(
                    System.Security.Cryptography.SHA256.HashData(sequential1),
                    0,
                    reduced,
                    32,
                    32);
                yield return reduced;
            }

            string[] labels =
            {
                "MLO-MLKEM768-SEED-V2",
                "ML-KEM-768 recovery seed envelope v2",
                "ML-KEM-768",
            };

            // For each label, its UTF-8 bytes are prepended to the envelope for SHA-512 and
            // SHAKE256 and used as the HKDF info with no salt for both HKDF variants.
            foreach (string label in labels)
            {
                byte[] labelBytes = System.Text.Encoding.UTF8.GetBytes(label);
                byte[] prefixed = new byte[labelBytes.Length + seedEnvelope.Length];
                System.Buffer.BlockCopy(labelBytes, 0, prefixed, 0, labelBytes.Length);
                System.Buffer.BlockCopy(seedEnvelope, 0, prefixed, labelBytes.Length, seedEnvelope.Length);
                yield return System.Security.Cryptography.SHA512.HashData(prefixed);

                yield return System.Security.Cryptography.HKDF.DeriveKey(
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    seedEnvelope,
                    64,
                    salt: null,
                    info: labelBytes);

                yield return System.Security.Cryptography.HKDF.DeriveKey(
                    System.Security.Cryptography.HashAlgorithmName.SHA512,
                    seedEnvelope,
                    64,
                    salt: null,
                    info: labelBytes);

                if (System.Security.Cryptography.Shake256.IsSupported)
                {
                    byte[] shakeInput = new byte[labelBytes.Length + seedEnvelope.Length];
                    System.Buffer.BlockCopy(labelBytes, 0, shakeInput, 0, labelBytes.Length);
                    System.Buffer.BlockCopy(seedEnvelope, 0, shakeInput, labelBytes.Length, seedEnvelope.Length);
                    byte[] shake256 = new byte[64];
                    System.Security.Cryptography.Shake256.HashData(shakeInput, shake256);
                    yield return shake256;
                }
            }
        }

        private static bool TryDeriveMlKem768KeyPair(byte[] seed, out byte[] publicKey, out byte[] privateKey)
        {
            publicKey = Array.Empty<byte>();
            privateKey = Array.Empty<byte>();

            // Any other seed length returns false, leaving both outputs empty.
            if (seed.Length != 64)
            {
                return false;
            }

            IntPtr kem = IntPtr.Zero;
            try
            {
                // Any exception from the native layer, for example when the oqs library or an
                // entry point cannot be loaded, is caught below and returns false, so seed
                // recovery ends with the mismatch message rather than throwing.
                kem = OQS_KEM_new("ML-KEM-768");
                if (kem == IntPtr.Zero)
                {
                    return false;
                }

                publicKey = new byte[MlKem768PublicKeyLength];
                privateKey = new byte[MlKem768PrivateKeyLength];
                int result = OQS_KEM_keypair_derand(kem, publicKey, privateKey, seed);
                // The native call reports success as 0; any other status returns false with the
                // output buffers left allocated.
                return result == 0;
            }
            catch
            {
                publicKey = Array.Empty<byte>();
                privateKey = Array.Empty<byte>();
                return false;
            }
            finally
            {
                // The native KEM handle is freed in every path once it has been created.
                if (kem != IntPtr.Zero)
                {
                    OQS_KEM_free(kem);
                }
            }
        }

        /// <summary>
        /// Native entry points in the oqs library; the algorithm name is marshalled as an ANSI C
        /// string and the key buffers must be preallocated at the fixed lengths.
        /// </summary>
        [DllImport("oqs", CharSet = CharSet.Ansi, EntryPoint = "OQS_KEM_new")]
        private static extern IntPtr OQS_KEM_new([MarshalAs(UnmanagedType.LPStr)] string algorithmName);

        [DllImport("oqs", EntryPoint = "OQS_KEM_free")]
        private static extern void OQS_KEM_free(IntPtr kem);

        [DllImport("oqs", EntryPoint = "OQS_KEM_keypair_derand")]
        private static extern int OQS_KEM_keypair_derand(
            IntPtr kem,
            [Out] byte[] publicKey,
            [Out] byte[] secretKey,
            [In] byte[] seed);

        /// <summary>
        /// Produces the same PEM layout ImportFromQr builds, so stored keys from both paths look
        /// alike.
        /// </summary>
        private static string ToMlKemPrivateKeyPem(byte[] privateKeyBytes)
        {
            return "-----BEGIN ML-KEM-768 PRIVATE KEY-----\n" +
                   Convert.ToBase64String(privateKeyBytes, Base64FormattingOptions.InsertLineBreaks) +
                   "\n-----END ML-KEM-768 PRIVATE KEY-----";
        }

        private static bool TryDecodeKeyBytes(string? text, int expectedLength, out byte[] keyBytes)
        {
            keyBytes = Array.Empty<byte>();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Candidates are tried in order and base64 is tried before hex; the first decoding of
            // the expected length wins.
            foreach (string candidate in GetEncodedKeyCandidates(text))
            {
                // The first call only tests validity into a scratch buffer; base64 never decodes
                // to more bytes than it has characters, so a buffer of candidate.Length is always
                // large enough.
                if (Convert.TryFromBase64String(candidate, new byte[candidate.Length], out int _))
                {
                    keyBytes = new byte[candidate.Length];
                    if (!Convert.TryFromBase64String(candidate, keyBytes, out int written))
                        continue;

                    // Trims the buffer to the bytes actually written: a 1184-byte public key
                    // arrives as 1580 base64 characters and a 2400-byte private key as 3200.
                    Array.Resize(ref keyBytes, written);
                    if (keyBytes.Length == expectedLength)
                        return true;
                }

                // Hex digits are also valid base64, so a 4800-digit hex private key first decodes
                // as base64 to 3600 bytes, fails the length test, and is then accepted here as
                // 2400 bytes.
                if (TryDecodeHex(candidate, out keyBytes) && keyBytes.Length == expectedLength)
                    return true;
            }

            keyBytes = Array.Empty<byte>();
            return false;
        }

        private static IEnumerable<string> GetEncodedKeyCandidates(string text)
        {
            string trimmed = text.Trim();
            // Candidates are yielded lazily, so TryDecodeKeyBytes stops producing them once one
            // decodes to the right length.
            yield return RemoveWhitespace(trimmed);

            string compact = RemoveWhitespace(trimmed);
            if (compact.Contains('-') || compact.Contains('_'))
            {
                string urlSafe = compact.Replace('-', '+').Replace('_', '/');
                yield return urlSafe.PadRight(urlSafe.Length + ((4 - urlSafe.Length % 4) % 4), '=');
            }

            int dotIndex = compact.IndexOf('.');
            // For text that begins with "MLO-", the part after the first dot is tried both raw and
            // converted from base64url.
            if (dotIndex > 0 && compact.StartsWith("MLO-", StringComparison.OrdinalIgnoreCase))
            {
                string body = compact[(dotIndex + 1)..];
                if (!string.IsNullOrEmpty(body))
                {
                    yield return body;
                    string normalized = body.Replace('-', '+').Replace('_', '/');
                    yield return normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
                }
            }

            // The BEGIN and END labels are matched lazily and not checked, so any PEM-style header
            // is accepted; the body may contain base64, base64url and whitespace.
            MatchCollection pemMatches = Regex.Matches(
                trimmed,
                @"-----BEGIN .+?-----\s*(?<body>[A-Za-z0-9+/=_\-\r\n\t ]+)\s*-----END .+?-----",
                RegexOptions.IgnoreCase);

            foreach (Match match in pemMatches)
            {
                string body = RemoveWhitespace(match.Groups["body"].Value);
                yield return body;

                if (body.Contains('-') || body.Contains('_'))
                {
                    string urlSafe = body.Replace('-', '+').Replace('_', '/');
                    yield return urlSafe.PadRight(urlSafe.Length + ((4 - urlSafe.Length % 4) % 4), '=');
                }
            }
        }

        private static string RemoveWhitespace(string value)
        {
            StringBuilder builder = new(value.Length);
            foreach (char character in value)
            {
                if (!char.IsWhiteSpace(character))
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        private static bool TryDecodeHex(string value, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            string hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? value[2..]
                : value;
            // An optional "0x" prefix is removed; the rest must be non-empty, of even length and
            // made only of hex digits.
            if (hex.Length == 0 || hex.Length % 2 != 0 || hex.Any(ch => !Uri.IsHexDigit(ch)))
                return false;

            try
            {
                bytes = Convert.FromHexString(hex);
                return true;
            }
            catch
            {
                bytes = Array.Empty<byte>();
                return false;
            }
        }

        /// <summary>
        /// Removes only the current user's credential; a missing credential or vault error is
        /// ignored.
        /// </summary>
        private void TryRemovePrivateKey()
        {
            try
            {
                PasswordVault vault = new PasswordVault();
                string user = GetVaultPrivateKeyUser();
                PasswordCredential credential = vault.Retrieve(VaultResource, user);
                vault.Remove(credential);
            }
            catch
            {
                // Credential absent — no-op.
            }
        }

        /// <summary>
        /// Removes the credentials of every user under the resource, not only the current one.
        /// </summary>
        public void ClearAllStoredPrivateKeys()
        {
            // Remove ALL private keys in the vault (legacy "pem" + current "private_key_*")
            try
            {
                PasswordVault vault = new PasswordVault();
                IReadOnlyList<PasswordCredential> all;
                try
                {
                    all = vault.FindAllByResource(VaultResource);
                }
                catch
                {
                    // When listing the credentials fails, this return skips the cache reset below,
                    // so _cachedInfo keeps its value in that case.
                    return;
                }
                foreach (PasswordCredential cred in all)
                {
                    // "private_key_pem" also starts with "private_key_", so the prefix test alone
                    // already covers it.
                    if (cred.UserName == "private_key_pem" || cred.UserName.StartsWith("private_key_", StringComparison.Ordinal))
                    {
                        vault.Remove(cred);
                    }
                }
            }
            catch
            {
                // Ignore vault errors.
            }
            _cachedInfo = null;
        }

        private static byte[] CopySharedSecret(PQCrypto.IO.IKeyEncapsulationSharedSecret sharedSecret)
        {
            // The secret is copied while Acquire is held, and the returned array belongs to the
            // caller.
            byte[] output = new byte[sharedSecret.Value.Length];
            using (sharedSecret.Value.Acquire())
            {
                sharedSecret.Value.AsSpan().CopyTo(output);
            }

            return output;
        }

        // ── Key lifecycle & migration ──────────────────────────────

        /// <summary>
        /// Wipes all locally-stored key material (private key pem + plain fingerprint + scoped pub key/fingerprint/scheme)
        /// so a brand-new key pair can be loaded cleanly. Call BEFORE LoadServerInfoAlways.
        /// </summary>
        public void ResetForAlgorithmMigration()
        {
            // Private keys are cleared first, then the persisted public key info; the first call
            // also nulls the cache.
            ClearAllStoredPrivateKeys();
            ClearPersistedPublicKeyInfo();
        }

        /// <summary>
        /// Clears the imported private key without touching the persisted public key info.
        /// </summary>
        public void ClearPrivateKey()
        {
            // Nulling the cache means the next GetReadiness reloads the public key info still
            // persisted in settings.
            TryRemovePrivateKey();
            _cachedInfo = null;
        }

        /// <summary>
        /// Admin reset or key rotation accepted by the user - discards the local private key and takes the new public key.
        /// </summary>
        public void AcceptNewPublicKey(LawyerEncryptionInfo info)
        {
            // Unlike LoadServerInfoAlways, this first removes the current user's private key,
            // because the old key cannot match the new public key.
            if (info is null || string.IsNullOrWhiteSpace(info.PublicKey))
                return;

            TryRemovePrivateKey();
            _cachedInfo = info;
            SavePublicKeyInfo(info);
        }

        /// <summary>
        /// Clears the in-memory cached server info WITHOUT deleting any
        /// stored keys or public key fingerprints.  Called before re-fetching
        /// from the server so that the next LoadServerInfo comparison is against
        /// the FRESH key, not a stale disk fingerprint.
        /// </summary>
        public void ClearInMemoryCache()
        {
            _cachedInfo = null;
        }

        private void SavePublicKeyInfo(LawyerEncryptionInfo info)
        {
            LocalData.LocalSettingsProxy settings = LocalData.LocalSettings;

            // The fingerprint saved here is the value LoadServerInfo later compares against; all
            // four values sit under the user-scoped prefix.
            string scopedPrefix = UserDatabase.ScopedKey(PublicKeySettingsPrefix);
            settings.Values[scopedPrefix + "pubkey"] = info.PublicKey;
            settings.Values[scopedPrefix + "fingerprint"] = info.PublicKeyFingerprint;
            settings.Values[scopedPrefix + "scheme"] = info.KeyScheme;
            settings.Values[scopedPrefix + "file_scheme"] = info.FileEncryptionScheme;
        }

        private string? GetStoredFingerprint()
        {
            // Only the user-scoped key is compared.
            string scopedPrefix = UserDatabase.ScopedKey(PublicKeySettingsPrefix);
            // ScopedKey returning the prefix unchanged means there is no user scope; returning
            // null then makes LoadServerInfo accept any key.
            if (scopedPrefix == PublicKeySettingsPrefix)
                return null; // No user scoped, can't compare
            // A stored value that is not a string is treated as absent.
            if (LocalData.LocalSettings.Values.TryGetValue(scopedPrefix + "fingerprint", out object? scoped) && scoped is string s1)
                return s1;
            return null;
        }

        public void CleanupLegacyUnscopedData()
        {
            // ONLY remove unscoped pubkey/fingerprint/scheme/file_scheme (bare "enc_pubkey_x").
            LocalData.LocalSettingsProxy settings = LocalData.LocalSettings;
            // These names equal PublicKeySettingsPrefix plus each suffix; scoped entries and
            // "enc_fp_fingerprint" are left in place.
            string[] legacyKeys = { "enc_pubkey_pubkey", "enc_pubkey_fingerprint", "enc_pubkey_scheme", "enc_pubkey_file_scheme" };
            foreach (string key in legacyKeys)
                settings.Values.Remove(key);
        }

        /// <summary>
        /// Clears the unscoped names, the "enc_fp_fingerprint" entry, and the current user's scoped
        /// names; with no user scope the scoped names equal the unscoped ones, and removing them a
        /// second time has no further effect.
        /// </summary>
        private static void ClearPersistedPublicKeyInfo()
        {
            LocalData.LocalSettingsProxy settings = LocalData.LocalSettings;
            // Clear ALL keys: older unscoped and newer scoped formats.
            foreach (string key in new[]
            {
                "enc_pubkey_pubkey", "enc_pubkey_fingerprint", "enc_pubkey_scheme",
                "enc_pubkey_file_scheme", "enc_fp_fingerprint"
            })
            {
                settings.Values.Remove(key);
            }
            string scopedPrefix = UserDatabase.ScopedKey(PublicKeySettingsPrefix);
            foreach (string key in new[] { scopedPrefix + "pubkey", scopedPrefix + "fingerprint", scopedPrefix + "scheme", scopedPrefix + "file_scheme" })
                settings.Values.Remove(key);
        }

        public bool TryLoadPersistedServerInfo()
        {
            // Returns true without reading settings when info is already cached, so it never
            // overwrites server-loaded info.
            if (_cachedInfo is not null)
                return true;

            LocalData.LocalSettingsProxy settings = LocalData.LocalSettings;
            string scopedPrefix = UserDatabase.ScopedKey(PublicKeySettingsPrefix);

            if (!settings.Values.TryGetValue(scopedPrefix + "pubkey", out object? pubObj)
                || pubObj is not string pub
                || string.IsNullOrWhiteSpace(pub))
            {
                return false;
            }

            string? fp = settings.Values.TryGetValue(scopedPrefix + "fingerprint", out object? fpObj) ? fpObj as string : null;
            string? scheme = settings.Values.TryGetValue(scopedPrefix + "scheme", out object? schemeObj) ? schemeObj as string : null;
            string? fileScheme = settings.Values.TryGetValue(scopedPrefix + "file_scheme", out object? fileObj) ? fileObj as string : null;

            // Missing fingerprint, scheme or file scheme become empty strings; PrivateKeyPending
            // is false and SetupUrl is left unset, so readiness built on persisted info never
            // offers a setup URL.
            _cachedInfo = new LawyerEncryptionInfo
            {
                PublicKey = pub,
                PublicKeyFingerprint = fp ?? "",
                KeyScheme = scheme ?? "",
                FileEncryptionScheme = fileScheme ?? "",
                PrivateKeyPending = false
            };
            return true;
        }
    }
}
