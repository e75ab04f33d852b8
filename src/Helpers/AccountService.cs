using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace alteNor.Helpers
{
    /// <summary>
    /// Client for the account endpoints under <c>/api/lawyers/*</c> that the
    /// Settings page uses: change password and request an email change.
    /// Like <see cref="TwoFactorService"/> it uses the injected (bearer)
    /// client and returns a status record instead of throwing on a refusal.
    /// </summary>
    internal sealed class AccountService
    {
        private readonly HttpClient _http;

        public AccountService(HttpClient http)
        {
            _http = http;
        }

        /// <summary>
        /// The anonymous object's member names are the JSON keys sent, so renaming them changes the
        /// request.
        /// </summary>
        public Task<TwoFactorActionResult> ChangePasswordAsync(string currentPassword, string newPassword)
            => PostAsync("api/lawyers/password/change", new { current_password = currentPassword, new_password = newPassword });

        /// <summary>
        /// Asks the server to change the sign-in email; the change takes
        /// effect once the new address is confirmed.
        /// </summary>
        public Task<TwoFactorActionResult> RequestEmailChangeAsync(string newEmail, string password)
            => PostAsync("api/lawyers/email/change", new { new_email = newEmail, password });

        /// <summary>
        /// Only non-success statuses become a failed result, with the server's message or, when
        /// none can be extracted, e.g. "HTTP 403". Exceptions thrown while sending the request are
        /// not caught here.
        /// </summary>
        private async Task<TwoFactorActionResult> PostAsync(string path, object payload)
        {
            var resp = await _http.PostAsJsonAsync(path, payload);
            if (resp.IsSuccessStatusCode)
                return TwoFactorActionResult.Ok();
            var body = await TwoFactorService.SafeReadAsync(resp);
            return TwoFactorActionResult.Fail(
                TwoFactorService.ExtractMessage(body) ?? $"HTTP {(int)resp.StatusCode}");
        }
    }
}
