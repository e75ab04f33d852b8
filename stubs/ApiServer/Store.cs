// Replacement for the office API server's storage: lawyers, tokens, 2FA challenges and every lawyer's
// synced rows, kept in memory while the server runs.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ApiServer;

public sealed class Lawyer
{
    public required string Email { get; set; }
    public required string Password { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public required byte[] PublicKey { get; init; }
    public required byte[] PrivateKey { get; init; }
    public required byte[] Seed { get; init; }
    public string? TotpSecret { get; set; }
    public string? PendingTotpSecret { get; set; }
    public string? PendingSetupToken { get; set; }
    public List<string> RecoveryCodes { get; } = new();
    public string? PendingEmail { get; set; }
    public int AiRequests { get; set; }

    /// <summary>entity -> uuid -> row</summary>
    public Dictionary<string, Dictionary<string, JsonObject>> Rows { get; } = new();
    public Dictionary<string, byte[]> FileBlobs { get; } = new();

    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey);
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(PublicKey)).ToLowerInvariant();

    /// <summary>The private key in the PEM form PrivateKeyImportPage accepts.</summary>
    public string PrivateKeyPem =>
        "-----BEGIN ML-KEM-768 PRIVATE KEY-----\n" +
        Convert.ToBase64String(PrivateKey, Base64FormattingOptions.InsertLineBreaks) +
        "\n-----END ML-KEM-768 PRIVATE KEY-----\n";

    /// <summary>The recovery seed line of the recovery kit, which PrivateKeyImportPage accepts too.</summary>
    public string RecoverySeed => "MLO-MLKEM768-SEED-V2." + Base64Url.EncodeToString(Seed);
}

public sealed class Store
{
    private readonly object _gate = new();
    private readonly List<Lawyer> _lawyers = new();
    private readonly Dictionary<string, Lawyer> _tokens = new();
    private readonly Dictionary<string, Lawyer> _challenges = new();
    private DateTimeOffset _lastStamp = DateTimeOffset.MinValue;

    public object Gate => _gate;

    public Lawyer AddLawyer(string email, string password, string firstName, string lastName)
    {
        var seed = RandomNumberGenerator.GetBytes(64);
        var privateKey = MLKemPrivateKeyParameters.FromSeed(MLKemParameters.ml_kem_768, seed);
        var lawyer = new Lawyer
        {
            Email = email,
            Password = password,
            FirstName = firstName,
            LastName = lastName,
            PublicKey = privateKey.GetPublicKeyEncoded(),
            PrivateKey = privateKey.GetEncoded(),
            Seed = seed
        };
        lock (_gate) _lawyers.Add(lawyer);
        return lawyer;
    }

    public Lawyer? FindByCredentials(string? email, string? password)
    {
        lock (_gate)
            return _lawyers.FirstOrDefault(l =>
                string.Equals(l.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase) && l.Password == password);
    }

    public Lawyer? FindByToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_gate) return _tokens.GetValueOrDefault(token);
    }

    public string IssueToken(Lawyer lawyer) => Issue(_tokens, lawyer);

    public string IssueChallenge(Lawyer lawyer) => Issue(_challenges, lawyer);

    public Lawyer? FindChallenge(string? challengeId)
    {
        if (string.IsNullOrEmpty(challengeId)) return null;
        lock (_gate) return _challenges.GetValueOrDefault(challengeId);
    }

    public void EndChallenge(string challengeId)
    {
        lock (_gate) _challenges.Remove(challengeId);
    }

    private string Issue(Dictionary<string, Lawyer> map, Lawyer lawyer)
    {
        var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        lock (_gate) map[value] = lawyer;
        return value;
    }

    /// <summary>A strictly increasing UTC time: every write gets its own, so "changed after the cursor" misses nothing.</summary>
    public DateTimeOffset NextStamp()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
            return _lastStamp;
        }
    }

    public DateTimeOffset CurrentStamp()
    {
        lock (_gate) return _lastStamp > DateTimeOffset.UtcNow ? _lastStamp : DateTimeOffset.UtcNow;
    }

    public static string Format(DateTimeOffset stamp) => stamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");
}
