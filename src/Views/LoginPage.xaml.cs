/*
 * Runs a two-step sign-in page. Entered credentials are checked locally and sent to AuthService;
 * the result either completes the login or switches the view to a verification-code panel, which
 * keeps the server's challenge id and the email in fields until Verify or Back. Both paths end in
 * CompleteLoginAsync, which installs and stores the token and profile, loads encryption info, and
 * navigates to the dashboard or to private-key import. All visible text comes from the shared
 * AppStrings instance and is re-applied when the language combo changes. Failures and timeouts are
 * reported through one InfoBar.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using alteNor.Helpers;
using alteNor.Localization;
using System;
using System.Threading.Tasks;
using Windows.System;

namespace alteNor.Views
{
    public sealed partial class LoginPage : Page
    {
        // ── Two-step auth state ───────────────────────────────────────────────
        private string? _pendingChallengeId;
        /// <summary>
        /// Set together with the challenge id only when LoginAsync reports TwoFactorRequired, and
        /// both are cleared by ShowCredentialsPanel. Verify_Click refuses to submit while the
        /// challenge id is empty, and this email serves as the fallback profile email after
        /// verification.
        /// </summary>
        private string? _pendingEmail;

        /// <summary>
        /// Each access returns AppStrings.Instance, so reads made after SetLanguage pick up strings
        /// for the new language.
        /// </summary>
        private static AppStrings S => AppStrings.Instance;

        // ── Init ──────────────────────────────────────────────────────────────

        public LoginPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because ApplyLanguage writes to named controls that
            // only exist once the XAML is loaded.
            ApplyLanguage();
        }

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // User is signing in (possibly as a different/new account) — reset the
            // post-login sync gate and stop any in-flight background retry so nothing
            // from a previous session can run against the token once it changes.
            SyncGate.Block();
            OnlineSyncRetryService.Stop();
        }

        private void ApplyLanguage()
        {
            // SetText resolves these elements by name at runtime and silently skips any that are
            // not TextBlocks. The controls below are written directly through their generated
            // fields.
            SetText("LoginBrandTitleText", S.LoginBrandTitle);
            SetText("LoginBrandSubtitleText", S.LoginBrandSubtitle);
            SetText("SecureAccessBadgeText", S.SecureAccessBadge);
            SignInTitle.Text = S.SignIn;
            SignInSubtitleText.Text = S.SignInSubtitle;
            EmailLabel.Text = S.Email;
            EmailBox.PlaceholderText = S.EmailPlaceholder;
            PasswordLabel.Text = S.Password;
            ForgotPasswordLink.Content = S.ForgotPassword;
            SignInButton.Content = S.SignIn;
            NewToSuiteText.Text = S.NewToSuite;
            RequestAccessLink.Content = S.RequestAccess;
            // ShowError overwrites this title each time it runs; this only sets the text shown
            // before any error.
            ErrorBar.Title = S.SignInFailedInfoBar;

            TwoFactorTitle.Text = S.TwoFactorTitle;
            SetText("ExtraProtectionBadgeText", S.ExtraProtectionBadge);
            TwoFactorSubtitle.Text = S.TwoFactorSubtitle;
            TwoFactorCodeLabel.Text = S.TwoFactorCodeLabel;
            TrustDeviceText.Text = S.TrustDeviceFor30Days;
            VerifyButton.Content = S.Verify;
            BackToSignInLink.Content = S.BackToSignIn;

            // Keeps the combo selection in line with the language just applied, without
            // re-triggering SwitchLanguage.
            UpdateLanguageSwitcher();
        }

        private void SetText(string name, string text)
        {
            // A missing element or one of another type leaves the page unchanged.
            if (FindName(name) is TextBlock tb)
                tb.Text = text;
        }

        private void ShowError(string title, string serverResponse)
        {
            ErrorBar.Severity = InfoBarSeverity.Error;
            ErrorBar.Title = title;
            // The message is cleared so that server text appears only in the optional detail block
            // below.
            ErrorBar.Message = string.Empty;

            // A null or whitespace response yields no detail: for example, "  " trims to "", the
            // block gets empty text and collapses.
            var detail = serverResponse?.Trim();
            if (FindName("ErrorDetailText") is TextBlock errorDetail)
            {
                errorDetail.Text = detail ?? string.Empty;
                errorDetail.Visibility = string.IsNullOrWhiteSpace(detail)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            ErrorBar.IsOpen = true;
        }

        /// <summary>
        /// True only while UpdateLanguageSwitcher sets SelectedIndex, so that programmatic
        /// selection is not treated as a user switch.
        /// </summary>
        private bool _suppressLangEvent;

        private void UpdateLanguageSwitcher()
        {
            _suppressLangEvent = true;
            // Index 0 is taken to be Greek, and every other language maps to index 1.
            LanguageCombo.SelectedIndex = AppStrings.CurrentLanguage == "el" ? 0 : 1;
            _suppressLangEvent = false;
        }

        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressLangEvent) return;
            if (LanguageCombo.SelectedItem is not ComboBoxItem item) return;
            // An item without a Tag falls back to "el".
            var lang = item.Tag?.ToString() ?? "el";
            SwitchLanguage(lang);
        }

        private void SwitchLanguage(string lang)
        {
            // Re-selecting the current language does nothing, which avoids re-applying all text
            // and refreshing the main window.
            if (lang == AppStrings.CurrentLanguage) return;
            AppStrings.SetLanguage(lang);
            ApplyLanguage();
            // The main window's own text is refreshed only when App.MainWindow is a MainWindow.
            if (App.MainWindow is MainWindow mw)
                mw.RefreshLanguage();
        }

        // ── Sign In ───────────────────────────────────────────────────────────

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            ErrorBar.IsOpen = false;
            // Resets severity in case the bar was last shown with another severity.
            ErrorBar.Severity = InfoBarSeverity.Error;

            var email = EmailBox.Text?.Trim();
            // The password is used as typed, while the email is trimmed, so surrounding spaces in
            // a password are sent.
            var password = PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ShowError(S.MissingInformation, S.EnterEmailAndPassword);
                return;
            }

            // Disabling the button blocks a second submission while the request is awaited. The
            // finally block restores it on every path, including the early 2FA and failure
            // returns.
            SignInButton.IsEnabled = false;
            SignInButton.Content = S.SigningIn;

            try
            {
                var auth = new AuthService(ApiClient.Http);
                var result = await auth.LoginAsync(email, password);

                // Checked before Success, so a challenge response moves to the code panel whatever
                // its Success value.
                if (result.TwoFactorRequired)
                {
                    // Step 2: show 2FA panel
                    _pendingChallengeId = result.ChallengeId;
                    _pendingEmail = email;
                    ShowTwoFactorPanel(result.EmailDelivery, result.EmailHint);
                    return;
                }

                if (!result.Success)
                {
                    ShowError(S.SignInFailed, result.Error ?? S.UnknownError);
                    return;
                }

                await CompleteLoginAsync(result, email);
            }
            catch (TaskCanceledException)
            {
                // Must come before the general catch, since TaskCanceledException derives from
                // Exception and C# rejects a more specific catch placed after a broader one.
                ShowError(S.Timeout, S.TimeoutMessage);
            }
            catch (Exception ex)
            {
                ShowError(S.Error, ex.Message);
            }
            finally
            {
                SignInButton.IsEnabled = true;
                SignInButton.Content = S.SignIn;
            }
        }

        private async Task CompleteLoginAsync(LoginResult result, string fallbackEmail)
        {
            // Assumes any result that reaches here carries a token. The header is set on the
            // shared client before the token and profile are persisted.
            ApiClient.SetBearer(result.Token!);
            SecureSessionStore.SaveToken(result.Token!);
            await SecureSessionStore.SaveProfileAsync(new SessionProfile
            {
                TokenType = "Bearer",
                FirstName = result.FirstName,
                LastName = result.LastName,
                Email = result.Email ?? fallbackEmail,
                PqcPublicKey = result.PqcPublicKey
            });

            // Store encryption info — load always so LocalDb is initialised even if
            // the stored AUTH key fingerprint no longer matches the server (after
            // key rotation). In that scenario HasLocalPrivateKey() returns false
            // and the import page opens automatically.
            if (result.EncryptionInfo is not null)
                App.EncryptionKeyService.LoadServerInfoAlways(result.EncryptionInfo);

            // Check if private key needs to be imported
            if (App.EncryptionKeyService.HasLocalPrivateKey() && App.EncryptionKeyService.IsPrivateKeyValid())
            {
                // The dashboard is reached only when a local private key exists and validates.
                // Otherwise the import page receives EncryptionInfo, which may be null.
                Frame.Navigate(typeof(DashboardPage));
                return;
            }

            // Need to prompt for private key import — pass encryption info for server recovery
            Frame.Navigate(typeof(PrivateKeyImportPage), result.EncryptionInfo);
        }

        // ── 2FA helpers ───────────────────────────────────────────────────────

        private void ShowTwoFactorPanel(bool emailDelivery = false, string? emailHint = null)
        {
            CredentialsPanel.Visibility = Visibility.Collapsed;
            TwoFactorPanel.Visibility = Visibility.Visible;
            TwoFactorCodeBox.Text = string.Empty;
            // Trusting the device is pre-selected each time the panel opens.
            TrustDeviceCheck.IsChecked = true;

            if (emailDelivery)
            {
                // With email delivery, a non-blank hint is inserted into the formatted subtitle;
                // otherwise the generic email subtitle is used.
                TwoFactorSubtitle.Text = string.IsNullOrWhiteSpace(emailHint)
                    ? S.TwoFactorEmailSubtitle
                    : string.Format(S.TwoFactorEmailSubtitleHint, emailHint);
            }
            else
            {
                TwoFactorSubtitle.Text = S.TwoFactorSubtitle;
            }

            // Focus goes to the code box so the user can type at once, and Enter there submits
            // through TwoFactor_KeyDown.
            TwoFactorCodeBox.Focus(FocusState.Programmatic);
        }

        private void ShowCredentialsPanel()
        {
            TwoFactorPanel.Visibility = Visibility.Collapsed;
            CredentialsPanel.Visibility = Visibility.Visible;
            // Clearing the challenge means a later Verify_Click shows the missing-information
            // error instead of calling the server.
            _pendingChallengeId = null;
            _pendingEmail = null;
            ErrorBar.IsOpen = false;
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            ErrorBar.IsOpen = false;

            var code = TwoFactorCodeBox.Text?.Trim();
            // A lost challenge id shows the same prompt as an empty code.
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(_pendingChallengeId))
            {
                ShowError(S.MissingInformation, S.EnterVerificationCode);
                return;
            }

            VerifyButton.IsEnabled = false;
            VerifyButton.Content = S.Verifying;

            try
            {
                var auth = new AuthService(ApiClient.Http);
                var result = await auth.VerifyTwoFactorAsync(
                    _pendingChallengeId,
                    code,
                    TrustDeviceCheck.IsChecked == true,
                    _pendingEmail ?? string.Empty);

                if (!result.Success)
                {
                    ShowError(S.SignInFailed, result.Error ?? S.UnknownError);
                    return;
                }

                // An empty string is passed when no pending email is held, so CompleteLoginAsync
                // then stores result.Email or an empty email.
                await CompleteLoginAsync(result, _pendingEmail ?? string.Empty);
            }
            catch (TaskCanceledException)
            {
                ShowError(S.Timeout, S.TimeoutMessage);
            }
            catch (Exception ex)
            {
                ShowError(S.Error, ex.Message);
            }
            finally
            {
                VerifyButton.IsEnabled = true;
                VerifyButton.Content = S.Verify;
            }
        }

        private void BackToSignIn_Click(object sender, RoutedEventArgs e) =>
            ShowCredentialsPanel();

        private void TwoFactor_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Calls the click handler directly; the handler ignores its sender and event
            // arguments.
            if (e.Key == VirtualKey.Enter)
                Verify_Click(this, new RoutedEventArgs());
        }

        // ── Misc ──────────────────────────────────────────────────────────────

        private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            // The path is appended to the base address's string form, so a base ending in a slash
            // gives base + "password/forgot?lang=el" when Greek is active.
            var url = $"{ApiClient.Http.BaseAddress}password/forgot?lang={AppStrings.CurrentLanguage}";
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }

        private async void RequestAccess_Click(object sender, RoutedEventArgs e)
        {
            // Built the same way as the forgot-password link, with the current language passed as
            // the lang parameter.
            var url = $"{ApiClient.Http.BaseAddress}register?lang={AppStrings.CurrentLanguage}";
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }

        private void Input_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter in either credential field submits like the Sign In button, with the same
            // validation and button disabling.
            if (e.Key == VirtualKey.Enter)
                SignIn_Click(this, new RoutedEventArgs());
        }
    }
}
