/*
 * Checks account sign-in flows against the shared test server. A password sign-in returns a token
 * and the server's ML-KEM-768 public key. Enabling two-factor turns later sign-ins into a TOTP
 * challenge that also takes single-use recovery codes. A password change governs the next sign-in
 * and the email change. The two later tests change the fixture's lawyer and put it back, one by
 * disabling two-factor and the other by restoring the password in a finally.
 */
using alteNor.Helpers;
using ApiServer;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class AuthTests
{
    private readonly ServerFixture _server;

    public AuthTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task SignInGivesTokenAndServerPublicKeyAndRefusesAWrongPassword()
    {
        var auth = new AuthService(ApiClient.Http);
        bool signedOut = false;
        Action onUnauthorized = () => signedOut = true;
        // A static handler is watched to prove that a refused password comes back as a failed
        // result, not as an expired session; it is removed in the finally so other tests don't
        // keep it.
        UnauthorizedHandler.OnUnauthorized += onUnauthorized;
        try
        {
            var ok = await auth.LoginAsync(ServerFixture.Email, _server.Lawyer.Password);
            Assert.True(ok.Success, ok.Error);
            Assert.False(string.IsNullOrEmpty(ok.Token));
            // 1184 bytes is the size of an encoded ML-KEM-768 public key.
            Assert.Equal(1184, Convert.FromBase64String(ok.EncryptionInfo!.PublicKey).Length);
            Assert.Equal("ML-KEM-768", ok.EncryptionInfo.KeyScheme);

            var wrong = await auth.LoginAsync(ServerFixture.Email, "not-the-password");
            Assert.False(wrong.Success);
            Assert.Null(wrong.Token);
            Assert.False(signedOut, "a wrong password must not look like an expired session");
        }
        finally
        {
            UnauthorizedHandler.OnUnauthorized -= onUnauthorized;
        }
    }

    [Fact]
    public async Task TwoFactorEnabledInSettingsAsksForATotpCodeAtSignIn()
    {
        await _server.SignInAsync(importPrivateKey: false);
        var twoFactor = new TwoFactorService(ApiClient.Http);
        var password = _server.Lawyer.Password;

        Assert.False((await twoFactor.EnableStartAsync("wrong")).Success);
        var start = await twoFactor.EnableStartAsync(password);
        Assert.True(start.Success, start.Error);
        Assert.StartsWith("otpauth://totp/", start.OtpauthUrl);
        // Builds a code that always differs from the current one by adding half the code range
        // modulo one million, so 123456 becomes 623456 and 700000 becomes 200000, padded to six
        // digits.
        var wrongCode = ((int.Parse(Totp.Compute(start.Secret!, DateTimeOffset.UtcNow)) + 500_000) % 1_000_000).ToString("D6");
        Assert.False((await twoFactor.EnableConfirmAsync(start.SetupToken!, wrongCode)).Success);
        var confirm = await twoFactor.EnableConfirmAsync(start.SetupToken!, Totp.Compute(start.Secret!, DateTimeOffset.UtcNow));
        Assert.True(confirm.Success, confirm.Error);
        Assert.Equal(8, confirm.RecoveryCodes.Count);

        var auth = new AuthService(ApiClient.Http);
        var challenge = await auth.LoginAsync(ServerFixture.Email, password);
        Assert.True(challenge.TwoFactorRequired);
        Assert.Null(challenge.Token);
        Assert.False((await auth.VerifyTwoFactorAsync(challenge.ChallengeId!, "12345x", true, ServerFixture.Email)).Success);
        var verified = await auth.VerifyTwoFactorAsync(challenge.ChallengeId!, Totp.Compute(start.Secret!, DateTimeOffset.UtcNow), true, ServerFixture.Email);
        Assert.True(verified.Success, verified.Error);
        // The verified token is installed so the later two-factor calls made through
        // ApiClient.Http act for this session.
        ApiClient.SetBearer(verified.Token!);

        // A recovery code stands in for the authenticator once.
        var second = await auth.LoginAsync(ServerFixture.Email, password);
        Assert.True((await auth.VerifyTwoFactorAsync(second.ChallengeId!, confirm.RecoveryCodes[0], false, ServerFixture.Email)).Success);
        var third = await auth.LoginAsync(ServerFixture.Email, password);
        // Reusing the same recovery code on a new challenge must fail.
        Assert.False((await auth.VerifyTwoFactorAsync(third.ChallengeId!, confirm.RecoveryCodes[0], false, ServerFixture.Email)).Success);

        Assert.True(await twoFactor.VerifyPasswordAsync(ServerFixture.Email, password));
        Assert.False((await twoFactor.DisableAsync("wrong")).Success);
        Assert.True((await twoFactor.DisableAsync(password)).Success);
        // With two-factor disabled, sign-in succeeds without a challenge, leaving the lawyer as
        // the other tests expect.
        Assert.True((await auth.LoginAsync(ServerFixture.Email, password)).Success);
    }

    [Fact]
    public async Task PasswordChangeTakesEffectAtTheNextSignIn()
    {
        await _server.SignInAsync(importPrivateKey: false);
        var account = new AccountService(ApiClient.Http);
        var oldPassword = _server.Lawyer.Password;
        var newPassword = oldPassword + "-new";

        var refused = await account.ChangePasswordAsync("wrong", newPassword);
        Assert.False(refused.Success);
        // The refusal must name the current password in its error text.
        Assert.Contains("current password", refused.Error);

        Assert.True((await account.ChangePasswordAsync(oldPassword, newPassword)).Success);
        try
        {
            var auth = new AuthService(ApiClient.AnonymousHttp);
            Assert.False((await auth.LoginAsync(ServerFixture.Email, oldPassword)).Success);
            Assert.True((await auth.LoginAsync(ServerFixture.Email, newPassword)).Success);

            // After the change only the new password authorises an email change, which the server
            // then holds as pending.
            Assert.False((await account.RequestEmailChangeAsync("new@example.com", oldPassword)).Success);
            Assert.True((await account.RequestEmailChangeAsync("new@example.com", newPassword)).Success);
            Assert.Equal("new@example.com", _server.Lawyer.PendingEmail);
        }
        finally
        {
            // The server-side password is set back even if an assertion fails, since the other
            // tests sign in with Lawyer.Password.
            _server.Lawyer.Password = oldPassword;
        }
    }
}
