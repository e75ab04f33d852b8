/*
 * Holds a login outcome in one of three shapes built by the factory methods: success with a token
 * and profile, failure with only an error, or a pending second factor with a challenge and an
 * email.
 */
using alteNor.Models;

namespace alteNor.Helpers;

internal sealed record LoginResult(
    bool Success,
    string? Token,
    string? FirstName,
    string? LastName,
    string? Email,
    string? PqcPublicKey,
    LawyerEncryptionInfo? EncryptionInfo,
    string? Error,
    bool TwoFactorRequired = false,
    string? ChallengeId = null,
    bool EmailDelivery = false,
    string? EmailHint = null)
{
    public static LoginResult Ok(string token, string firstName, string lastName, string email, string pqcPublicKey, LawyerEncryptionInfo encryptionInfo) =>
        new(true, token, firstName, lastName, email, pqcPublicKey, encryptionInfo, null);
    public static LoginResult Fail(string error) => new(false, null, null, null, null, null, null, error);
    /// <summary>
    /// Success stays false here, so callers must check TwoFactorRequired before treating the result
    /// as a failure.
    /// </summary>
    public static LoginResult TwoFactor(string challengeId, string email, bool emailDelivery = false, string? emailHint = null) =>
        new(false, null, null, null, email, null, null, null, true, challengeId, emailDelivery, emailHint);
}
