/*
 * Seals short text values and whole files with AES-GCM, using the shared secret from an ML-KEM-768
 * encapsulation as the AES key, with EncryptionKeyService supplying the keys and KEM operations.
 * For text fields, Encrypt packs the KEM ciphertext, nonce, tag and sealed UTF-8 bytes into a
 * base64 string, and Decrypt takes it apart again. Decrypt returns any plain, malformed or
 * undecryptable input unchanged, and TryDecrypt turns that fallback into an explicit failure flag.
 * For files, the envelope starts with the MLOF magic bytes, a version byte and a length-prefixed
 * JSON MlofHeader, followed by the same KEM/nonce/tag/ciphertext layout. ParseHeader is the shared
 * entry point that Decrypt and TryValidateEnvelope both use to read that header;
 * TryGetOriginalFileName reads the header straight from disk without any key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PQCrypto.IO.Internal;

namespace alteNor.Helpers;

/// <summary>
/// Outcome of a private-key import: Ok() sets Success with a null Error, and Fail(error) clears
/// Success and carries the message.
/// </summary>
internal sealed record PrivateKeyImportResult(bool Success, string? Error)
{
    public static PrivateKeyImportResult Ok() => new(true, null);
    public static PrivateKeyImportResult Fail(string error) => new(false, error);
}

/// <summary>
/// Pair returned by EncapsulateMlKem768: the KEM ciphertext to store, and the shared secret used as
/// the AES key, which the caller zeroes after use.
/// </summary>
internal sealed record MlKemEncapsulationResult(byte[] Ciphertext, byte[] SharedSecret);

internal sealed record EncryptionReadiness(bool IsReady, string Message, string? SetupUrl = null);

/// <summary>
/// Text-field encryption built on the server's ML-KEM key pair. Every public method degrades to
/// returning its input rather than throwing, so callers can pass mixed plain and encrypted values
/// through it.
/// </summary>
internal abstract class FieldEncryptionServiceBase
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// ML-KEM-768 always produces a 1088-byte ciphertext; Decrypt rejects any envelope whose length
    /// prefix differs from this.
    /// </summary>
    private const int MlKem768CiphertextLength = 1088;
    private readonly EncryptionKeyService _keyService;

    protected FieldEncryptionServiceBase(EncryptionKeyService keyService)
    {
        _keyService = keyService;
    }

    /// <summary>
    /// Any exception while loading server info counts as "cannot encrypt", so Encrypt falls back to
    /// plaintext instead of failing.
    /// </summary>
    public bool CanEncrypt()
    {
        try
        {
            var info = _keyService.GetServerInfo();
            return info != null && !string.IsNullOrWhiteSpace(info.PublicKey);
        }
        catch
        {
            return false;
        }
    }

    public bool CanDecrypt()
    {
        return _keyService.IsPrivateKeyValid();
    }

    /// <summary>
    /// Null and empty inputs come back as "" and never gain an envelope, which keeps them
    /// consistent with Decrypt's minimum of one ciphertext byte.
    /// </summary>
    public string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            return plaintext ?? "";

        // Without a public key the value is returned unencrypted, so a caller that needs to know
        // whether encryption happened must check CanEncrypt first.
        if (!CanEncrypt())
            return plaintext;

        byte[]? sharedSecret = null;
        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plaintext);
            var nonce = new byte[NonceSize];
            RandomNumberGenerator.Fill(nonce);

            // A fresh encapsulation per call gives every value its own AES key, so reusing the
            // random 12-byte nonce across calls never pairs with the same key.
            var encapsulation = _keyService.EncapsulateMlKem768();
            var ciphertext = encapsulation.Ciphertext;
            sharedSecret = encapsulation.SharedSecret;

            var cipherBytes = new byte[plainBytes.Length];
            var tag = new byte[TagSize];

            using (var aesGcm = new AesGcm(sharedSecret, TagSize))
            {
                aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
            }

            // Layout is length(4) | KEM ciphertext | nonce(12) | tag(16) | ciphertext. For the
            // 5-byte input "hello" that is 4+1088+12+16+5 = 1125 bytes, which becomes a
            // 1500-character base64 string.
            var envelope = new byte[4 + ciphertext.Length + NonceSize + TagSize + cipherBytes.Length];
            var offset = 0;
            // The length uses BitConverter's native byte order, and Decrypt reads it back with
            // BitConverter.ToInt32, so both sides must run with the same endianness.
            BitConverter.TryWriteBytes(envelope.AsSpan(offset, 4), ciphertext.Length);
            offset += 4;
            Buffer.BlockCopy(ciphertext, 0, envelope, offset, ciphertext.Length);
            offset += ciphertext.Length;
            Buffer.BlockCopy(nonce, 0, envelope, offset, NonceSize);
            offset += NonceSize;
            Buffer.BlockCopy(tag, 0, envelope, offset, TagSize);
            offset += TagSize;
            Buffer.BlockCopy(cipherBytes, 0, envelope, offset, cipherBytes.Length);

            return Convert.ToBase64String(envelope);
        }
        finally
        {
            // Zeroed in finally so the AES key is wiped even when AesGcm or the KEM call throws.
            if (sharedSecret != null)
                CryptographicOperations.ZeroMemory(sharedSecret);
        }
    }

    /// <summary>
    /// The checks run cheapest first: a character scan, then key availability, then base64
    /// decoding. Every failure path returns the input unchanged instead of throwing.
    /// </summary>
    public string Decrypt(string encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
            return encryptedBase64 ?? "";

        if (!IsLikelyEncrypted(encryptedBase64))
            return encryptedBase64;

        if (!CanDecrypt())
            return encryptedBase64;

        byte[]? sharedSecret = null;
        try
        {
            byte[] combined;
            try
            {
                combined = Convert.FromBase64String(encryptedBase64);
            }
            catch (FormatException)
            {
                return encryptedBase64;
            }

            // Minimum envelope: 4 + 1088 + 12 + 16 + 1 = 1121 bytes
            if (combined.Length < 1121)
                return encryptedBase64;

            var offset = 0;
            var ciphertextLength = BitConverter.ToInt32(combined, offset);
            offset += 4;

            // Checking that the fixed parts fit before copying keeps the BlockCopy calls below in
            // bounds; any length other than 1088 is treated as not an envelope.
            if (ciphertextLength != MlKem768CiphertextLength || offset + ciphertextLength + NonceSize + TagSize > combined.Length)
                return encryptedBase64;

            var ciphertext = new byte[ciphertextLength];
            Buffer.BlockCopy(combined, offset, ciphertext, 0, ciphertextLength);
            offset += ciphertextLength;

            var nonce = new byte[NonceSize];
            Buffer.BlockCopy(combined, offset, nonce, 0, NonceSize);
            offset += NonceSize;

            var tag = new byte[TagSize];
            Buffer.BlockCopy(combined, offset, tag, 0, TagSize);
            offset += TagSize;

            // Everything after the tag is AES-GCM ciphertext, and GCM preserves length, so the
            // plaintext buffer is the same size.
            var cipherLength = combined.Length - offset;
            var cipherBytes = new byte[cipherLength];
            Buffer.BlockCopy(combined, offset, cipherBytes, 0, cipherLength);

            sharedSecret = _keyService.DecapsulateMlKem768(ciphertext);

            var plainBytes = new byte[cipherLength];
            using (var aesGcm = new AesGcm(sharedSecret, TagSize))
            {
                // Throws on a tag mismatch from a wrong key, altered bytes or a wrong nonce; the
                // catch below turns that into returning the input.
                aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
            }

            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception)
        {
            return encryptedBase64;
        }
        finally
        {
            if (sharedSecret != null)
                CryptographicOperations.ZeroMemory(sharedSecret);
        }
    }

    /// <summary>
    /// A cheap heuristic with no decoding. The smallest valid envelope of 1121 bytes encodes to
    /// ceil(1121/3)*4 = 1496 base64 characters, so the 1400 cutoff never rejects a real envelope,
    /// while shorter text is treated as plaintext.
    /// </summary>
    public static bool IsLikelyEncrypted(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (value.Length < 1400)
            return false;

        foreach (var c in value)
        {
            // Only the standard base64 alphabet passes; char.IsLetterOrDigit also accepts
            // non-ASCII letters, which then fail decoding in Decrypt and are returned unchanged.
            if (!char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '=')
                return false;
        }

        // Don't decode here — the subsequent Decrypt() call will validate the envelope.
        return true;
    }

    /// <summary>
    /// Tries to decrypt, verifying every claim of success.
    /// </summary>
    public (string? value, bool success) TryDecrypt(string encryptedBase64)
    {
        // Empty / null is a legitimate result.
        if (string.IsNullOrEmpty(encryptedBase64))
            return (encryptedBase64 ?? "", true);

        // Plaintext in an encrypted column — returned as-is.
        if (!IsLikelyEncrypted(encryptedBase64))
            return (encryptedBase64, true);

        // Ciphertext but we have no private key — cannot decrypt.
        if (!CanDecrypt())
            return (null, false);

        // By this point the value looks like ciphertext and a private key is present, so any
        // fallback from Decrypt means a real failure.
        var decrypted = Decrypt(encryptedBase64);

        // Decrypt() falls back to returning the input unchanged on any failure
        // (bad nonce, truncated data, wrong key, tampering, ...). Detect that here so a
        // failed decryption can never be mistaken for a successful one.
        if (decrypted == encryptedBase64)
            return (null, false);

        // If the "decrypted" result still looks like an encrypted
        // envelope, we did not recover a real value.
        if (IsLikelyEncrypted(decrypted))
            return (null, false);

        // Reached only when Decrypt produced a different string that no longer looks like an
        // envelope.
        return (decrypted, true);
    }
}

/// <summary>
/// Thrown when a file was encrypted with an older, broken format that did not store
/// the random content key. The file cannot be decrypted and must be re-uploaded.
/// </summary>
internal sealed class LegacyFileEncryptionException : CryptographicException
{
    /// <summary>
    /// Because this derives from CryptographicException, handlers that catch CryptographicException
    /// also catch it; catch this type first to tell the two cases apart.
    /// </summary>
    public LegacyFileEncryptionException(string message) : base(message) { }
}

/// <summary>
/// File encryption with a self-describing binary envelope; the JSON header records the lengths and
/// metadata that Decrypt and TryValidateEnvelope rely on.
/// </summary>
internal sealed class FileEncryptionService
{
    /// <summary>
    /// The four ASCII bytes M, L, O, F. TryGetOriginalFileName and IsEncryptedEnvelope compare
    /// against the same values written as hex literals.
    /// </summary>
    private static readonly byte[] MagicBytes = "MLOF"u8.ToArray();
    private const byte EnvelopeVersion = 1;
    private const int AesKeySize = 32; // 256-bit AES
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string MlKemScheme = "ML-KEM-768 + AES-256-GCM";
    private const string MlKemKeyScheme = "ML-KEM-768";
    private readonly EncryptionKeyService _keyService;

    public FileEncryptionService(EncryptionKeyService keyService)
    {
        _keyService = keyService;
    }

    /// <summary>
    /// Throws if server info is missing, rather than falling back to plaintext as the field service
    /// does, so a file is never stored unencrypted by this method.
    /// </summary>
    public byte[] Encrypt(byte[] plaintext, string caseUid, string fileUid, string originalFileName, string? originalContentType = null)
    {
        var info = _keyService.GetServerInfo()
            ?? throw new InvalidOperationException("Server encryption info not loaded.");

        // Derive the AES key from an ML-KEM encapsulation and encrypt with AES-GCM
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);

        var mlKemProvider = _keyService.GetMlKem768Provider();
        var mlKemPublicKey = _keyService.GetMlKem768PublicKey();
        // The encapsulation yields the KEM ciphertext stored in the envelope and the shared secret
        // used directly as the AES-256 key.
        var mlKemEncapsulation = mlKemProvider.Encapsulation(ref mlKemPublicKey);
        var mlKemCiphertext = mlKemEncapsulation.KeyEncapsulationCiphertext.Value;
        var aesKey = CopySharedSecret(mlKemEncapsulation.KeyEncapsulationSharedSecret);
        // AES-256 needs exactly 32 bytes, so any other shared-secret length is rejected before
        // AesGcm is built.
        if (aesKey.Length != AesKeySize)
        {
            throw new CryptographicException($"Unexpected ML-KEM shared secret length: {aesKey.Length}");
        }

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using (var aesGcm = new AesGcm(aesKey, TagSize))
        {
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }

        // The key is wiped as soon as sealing ends; only the KEM ciphertext, which needs the
        // private key to reopen, goes into the envelope.
        CryptographicOperations.ZeroMemory(aesKey);

        // Build header JSON
        var header = new MlofHeader
        {
            Version = EnvelopeVersion,
            Scheme = MlKemScheme,
            KeyScheme = MlKemKeyScheme,
            PublicKeyFingerprint = info.PublicKeyFingerprint,
            CaseUid = caseUid,
            FileUid = fileUid,
            OriginalFileName = originalFileName,
            OriginalContentType = originalContentType ?? "application/octet-stream",
            OriginalSize = plaintext.Length,
            EncryptedAtUtc = DateTime.UtcNow.ToString("O"),
            WrappedKeyLength = mlKemCiphertext.Length,
            IvLength = NonceSize,
            TagLength = TagSize,
            KeyDerivation = "mlkem-shared-secret"
        };

        // The header travels in clear text, so the file name, content type and size can be read
        // without the private key.
        var headerJson = JsonSerializer.SerializeToUtf8Bytes(header);

        // Build envelope: MAGIC | VERSION | HEADER_LEN(4) | HEADER_JSON | ML-KEM_CT | NONCE | TAG | CIPHERTEXT
        var envelope = new byte[4 + 1 + 4 + headerJson.Length + mlKemCiphertext.Length + NonceSize + TagSize + ciphertext.Length];
        var offset = 0;

        Buffer.BlockCopy(MagicBytes, 0, envelope, offset, 4); offset += 4;
        envelope[offset] = EnvelopeVersion; offset += 1;
        BitConverter.TryWriteBytes(envelope.AsSpan(offset, 4), headerJson.Length); offset += 4;
        Buffer.BlockCopy(headerJson, 0, envelope, offset, headerJson.Length); offset += headerJson.Length;
        Buffer.BlockCopy(mlKemCiphertext, 0, envelope, offset, mlKemCiphertext.Length); offset += mlKemCiphertext.Length;
        Buffer.BlockCopy(nonce, 0, envelope, offset, NonceSize); offset += NonceSize;
        Buffer.BlockCopy(tag, 0, envelope, offset, TagSize); offset += TagSize;
        Buffer.BlockCopy(ciphertext, 0, envelope, offset, ciphertext.Length);

        return envelope;
    }

    /// <summary>
    /// Trusts the header's length fields to locate the KEM ciphertext, nonce and tag;
    /// TryValidateEnvelope checks those fields against the actual buffer size.
    /// </summary>
    public DecryptedFile Decrypt(byte[] envelope)
    {
        var header = ParseHeader(envelope, out var dataOffset);

        if (header.Version != EnvelopeVersion)
            throw new CryptographicException($"Unsupported envelope version: {header.Version}");

        // The scheme must match exactly, while the key scheme is compared ignoring case.
        if (header.Scheme != MlKemScheme || !string.Equals(header.KeyScheme, MlKemKeyScheme, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException($"Unsupported encryption scheme: {header.Scheme}");

        var pos = dataOffset;
        var wrappedKey = new byte[header.WrappedKeyLength];
        Buffer.BlockCopy(envelope, pos, wrappedKey, 0, header.WrappedKeyLength);
        pos += header.WrappedKeyLength;

        var nonce = new byte[header.IvLength];
        Buffer.BlockCopy(envelope, pos, nonce, 0, header.IvLength);
        pos += header.IvLength;

        var tag = new byte[header.TagLength];
        Buffer.BlockCopy(envelope, pos, tag, 0, header.TagLength);
        pos += header.TagLength;

        var encryptedData = envelope.Length - pos;
        var cipherText = new byte[encryptedData];
        Buffer.BlockCopy(envelope, pos, cipherText, 0, encryptedData);

        byte[] aesKey;
        try
        {
            var mlKemProvider = _keyService.GetMlKem768Provider();
            var secretKeyBytes = _keyService.LoadMlKem768PrivateKeyBytes();
            // The private key bytes are wrapped in memory rented from the library's
            // protected-memory manager for the lifetime of the decapsulation.
            using var secretKeySafe = PQCrypto.IO.ProtectMemoryManager.Rent(secretKeyBytes);
            PQCrypto.IO.IKeyEncapsulationPrivateKey mlKemPrivateKey = new KeyEncapsulationPrivateKey(
                PQCrypto.IO.KeyEncapsulationAlgorithm.MlKem768,
                PQCrypto.IO.LibVersion.RELEASE,
                secretKeySafe);
            PQCrypto.IO.IKeyEncapsulationCiphertext mlKemCiphertext = new KeyEncapsulationCiphertext(
                PQCrypto.IO.KeyEncapsulationAlgorithm.MlKem768,
                PQCrypto.IO.LibVersion.RELEASE,
                wrappedKey);

            aesKey = CopySharedSecret(mlKemProvider.Decapsulation(ref mlKemCiphertext, ref mlKemPrivateKey).KeyEncapsulationSharedSecret);
            CryptographicOperations.ZeroMemory(secretKeyBytes);
        }
        catch (CryptographicException)
        {
            // Rethrown as-is so library crypto errors keep their own type and message.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures, such as a key that cannot be loaded or parsed, become
            // CryptographicException, so callers handle a single exception type.
            throw new CryptographicException("Failed to decapsulate ML-KEM key. Private key may not match. " + ex.Message);
        }

        var plaintext = new byte[encryptedData];
        try
        {
            using var aesGcm = new AesGcm(aesKey, TagSize);
            aesGcm.Decrypt(nonce, cipherText, tag, plaintext);
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(aesKey);
            CryptographicOperations.ZeroMemory(plaintext);

            // The authentication failure is classified by the header: an empty KeyDerivation,
            // which is also the default when the JSON lacks the property, raises
            // LegacyFileEncryptionException, and anything else is reported as corruption or
            // tampering.
            if (string.IsNullOrWhiteSpace(header.KeyDerivation))
            {
                throw new LegacyFileEncryptionException(
                    "This file was encrypted with an older broken file-encryption format. " +
                    "The file cannot be decrypted because the original content key was not stored. " +
                    "Please re-upload the original file.");
            }

            throw new CryptographicException("GCM authentication failed. File may be corrupted or tampered with.");
        }
        finally
        {
            // The finally block zeroes the AES key on the success path as well, because the catch
            // above handles only failures.
            CryptographicOperations.ZeroMemory(aesKey);
        }

        return new DecryptedFile(header, plaintext);
    }

    /// <summary>
    /// Reads the 9-byte prefix (magic 4, version 1, header length 4). dataOffset = 9 +
    /// headerLength, so a 300-byte header puts the KEM ciphertext at byte 309.
    /// </summary>
    public static MlofHeader ParseHeader(byte[] envelope, out int dataOffset)
    {
        if (envelope.Length < 9)
            throw new CryptographicException("Envelope too short to be valid.");

        if (envelope[0] != MagicBytes[0] || envelope[1] != MagicBytes[1] ||
            envelope[2] != MagicBytes[2] || envelope[3] != MagicBytes[3])
            throw new CryptographicException("Invalid envelope: missing MLOF magic bytes.");

        var version = envelope[4];
        if (version != EnvelopeVersion) // Version 1 only
            throw new CryptographicException($"Unsupported envelope version: {version}");

        var headerLength = BitConverter.ToInt32(envelope, 5);
        // This bounds check keeps the header slice inside the buffer; zero or negative lengths are
        // rejected as well.
        if (headerLength <= 0 || 9 + headerLength > envelope.Length)
            throw new CryptographicException("Invalid envelope: bad header length.");

        var header = JsonSerializer.Deserialize<MlofHeader>(envelope.AsSpan(9, headerLength));
        if (header == null)
            throw new CryptographicException("Invalid envelope: could not parse header.");

        dataOffset = 9 + headerLength;
        return header;
    }

    /// <summary>
    /// Copies the secret into a plain managed array inside the scope returned by Acquire(), so the
    /// caller owns bytes it can pass to AesGcm and zero afterwards.
    /// </summary>
    private static byte[] CopySharedSecret(PQCrypto.IO.IKeyEncapsulationSharedSecret sharedSecret)
    {
        var bytes = new byte[sharedSecret.Value.Length];
        using (sharedSecret.Value.Acquire())
        {
            sharedSecret.Value.AsSpan().CopyTo(bytes);
        }
        return bytes;
    }

    /// <summary>
    /// Reads only the 9-byte prefix and the header from disk, without loading the payload or
    /// needing a key; any error or a non-matching file yields null.
    /// </summary>
    public static string? TryGetOriginalFileName(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return null;

            using var fs = File.OpenRead(filePath);
            if (fs.Length < 9) return null;

            var header = new byte[9];
            fs.Read(header, 0, 9);

            // Check MLOF magic
            if (header[0] != 0x4D || header[1] != 0x4C || header[2] != 0x4F || header[3] != 0x46)
                return null;

            var headerLen = BitConverter.ToInt32(header, 5);
            // The 1,000,000-byte cap stops a corrupt length field from allocating a huge buffer.
            if (headerLen <= 0 || headerLen > 1_000_000) return null;

            var headerBytes = new byte[headerLen];
            fs.Read(headerBytes, 0, headerLen);

            var parsed = JsonSerializer.Deserialize<MlofHeader>(headerBytes);
            return parsed?.OriginalFileName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks only the four magic bytes; the version and header are not examined.
    /// </summary>
    public static bool IsEncryptedEnvelope(byte[] data)
    {
        return data.Length >= 4 && data[0] == 0x4D && data[1] == 0x4C && data[2] == 0x4F && data[3] == 0x46;
    }

    /// <summary>
    /// Checks structure without decrypting. expectedFileUid is skipped when null or blank, and
    /// expectedOriginalSize is skipped when null.
    /// </summary>
    public static bool TryValidateEnvelope(byte[] envelope, string? expectedFileUid, long? expectedOriginalSize, out string? error)
    {
        error = null;
        try
        {
            var header = ParseHeader(envelope, out var headerOffset);
            if (header.WrappedKeyLength <= 0)
            {
                error = "Invalid wrapped key length.";
                return false;
            }

            if (header.IvLength != NonceSize)
            {
                error = "Invalid nonce length.";
                return false;
            }

            if (header.TagLength != TagSize)
            {
                error = "Invalid authentication tag length.";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedFileUid) && !string.Equals(header.FileUid, expectedFileUid, StringComparison.Ordinal))
            {
                error = "Envelope file id does not match metadata.";
                return false;
            }

            if (expectedOriginalSize.HasValue && header.OriginalSize != expectedOriginalSize.Value)
            {
                error = "Envelope original size does not match metadata.";
                return false;
            }

            var minimumLength = headerOffset + header.WrappedKeyLength + header.IvLength + header.TagLength;
            if (minimumLength > envelope.Length)
            {
                error = "Envelope payload is truncated.";
                return false;
            }

            // GCM adds no padding, so the payload must equal OriginalSize exactly. A 1000-byte
            // file with a 300-byte header must total 309+1088+12+16+1000 = 2425 bytes.
            if (envelope.Length - minimumLength != header.OriginalSize)
            {
                error = "Ciphertext length does not match original size.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException)
        {
            error = ex.Message;
            return false;
        }
    }
}

/// <summary>
/// The JSON header embedded in every file envelope. The property initializers act as defaults for
/// any field absent from the JSON, which is how a header without keyDerivation ends up with an
/// empty KeyDerivation.
/// </summary>
internal sealed class MlofHeader
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [System.Text.Json.Serialization.JsonPropertyName("scheme")]
    public string Scheme { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("keyScheme")]
    public string KeyScheme { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("publicKeyFingerprint")]
    public string PublicKeyFingerprint { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("caseUid")]
    public string CaseUid { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("fileUid")]
    public string FileUid { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("originalFileName")]
    public string OriginalFileName { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("originalContentType")]
    public string OriginalContentType { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("originalSize")]
    public long OriginalSize { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("encryptedAtUtc")]
    public string EncryptedAtUtc { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("wrappedKeyLength")]
    public int WrappedKeyLength { get; set; }

    /// <summary>
    /// The defaults match the NonceSize and TagSize constants that TryValidateEnvelope enforces.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ivLength")]
    public int IvLength { get; set; } = 12;

    [System.Text.Json.Serialization.JsonPropertyName("tagLength")]
    public int TagLength { get; set; } = 16;

    /// <summary>
    /// How the file key is derived. "mlkem-shared-secret" = file content encrypted with the ML-KEM-768 shared secret.
    /// Empty/missing = legacy scheme that had no per-file key and cannot be decrypted.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("keyDerivation")]
    public string KeyDerivation { get; set; } = "";
}
