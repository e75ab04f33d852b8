/*
 * Runs the settings page: it switches the UI language, changes the account password or email, and
 * turns two-factor authentication on or off. Each action is a chain of ContentDialogs built in
 * code. A prompt method shows the same dialog again until the input passes local checks or the
 * user cancels. A flow method then calls AccountService or TwoFactorService and reports the
 * outcome through ShowErrorAsync or ShowInfoAsync. The two-factor ToggleSwitch flips first and the
 * flow then confirms the change; a cancel or failure snaps it back through RevertToggle, and
 * _suppressToggle keeps those programmatic changes from re-entering the handler. A local settings
 * flag stores the last confirmed two-factor state and sets the switch at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using alteNor.Helpers;
using alteNor.Localization;

namespace alteNor.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// False while the constructor runs; the event handlers return early until it is set, so
        /// the SelectedIndex and toggle assignments made during construction do not trigger
        /// language switches or server calls.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Local settings key holding the last confirmed two-factor state as a bool; read at
        /// construction, written true after a successful enable and false after a successful
        /// disable.
        /// </summary>
        private const string TwoFactorEnabledKey = "TwoFactorEnabled";
        /// <summary>
        /// Raised only around programmatic IsOn changes so TwoFactorToggle_Toggled treats those
        /// changes as not coming from the user.
        /// </summary>
        private bool _suppressToggle;

        /// <summary>
        /// Shorthand for the shared localized string table; each property read goes through
        /// AppStrings.Instance at that moment, so texts follow whatever language is current.
        /// </summary>
        private static AppStrings S => AppStrings.Instance;

        public SettingsPage()
        {
            this.InitializeComponent();
            // Fills all texts before the two-factor state is read; the status line it writes
            // reflects the toggle's default state and is overwritten by InitializeTwoFactorState
            // right after.
            this.ApplyLanguage();
            this.AppVersionText.Text = "v" + UpdateService.CurrentVersion;
            // Index 1 is picked only for "el"; any other current language selects index 0.
            // Assigning SelectedIndex here can raise SelectionChanged, which the still-false
            // _loaded flag ignores.
            this.LanguageCombo.SelectedIndex = AppStrings.CurrentLanguage == "el" ? 1 : 0;
            this.InitializeTwoFactorState();
            // Set last so only changes made after construction reach the handlers.
            this._loaded = true;
        }

        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this._loaded) return;
            if (this.LanguageCombo.SelectedItem is not ComboBoxItem item) return;
            // A missing Tag falls back to "en"; re-selecting the active language returns early so
            // nothing is refreshed needlessly.
            var tag = item.Tag?.ToString() ?? "en";
            if (tag == AppStrings.CurrentLanguage) return;

            // Changes the language globally first, then rewrites this page's own texts.
            AppStrings.SetLanguage(tag);
            this.ApplyLanguage();

            // Refresh dashboard + main window so every page updates.
            FrameworkElement? p = this.Frame?.Parent as FrameworkElement;
            // Walks up the visual parents from the hosting Frame and refreshes only the first
            // DashboardPage found; if none encloses the frame, the loop ends at the root without
            // refreshing any dashboard.
            while (p is not null)
            {
                if (p is DashboardPage dash) { dash.RefreshLanguage(); break; }
                p = p.Parent as FrameworkElement;
            }
            // The main window is refreshed whether or not a dashboard was found.
            if (App.MainWindow is MainWindow mw)
                mw.RefreshLanguage();
        }

        // -----------------------------------------------------------------
        // Two-Factor Authentication
        // -----------------------------------------------------------------

        private void ApplyLanguage()
        {
            this.PageTitle.Text              = S.Settings;
            // The subtitle is chosen inline rather than from the string table: "el" gets the Greek
            // text and every other language gets the English one.
            this.PageSubtitle.Text           = AppStrings.CurrentLanguage == "el"
                ? "Διαχειριστείτε τις προτιμήσεις και την ασφάλεια του λογαριασμού σας"
                : "Manage your preferences and account security";
            this.LanguageSectionTitle.Text   = S.Language;
            this.LanguageDescription.Text    = S.LanguageDescription;
            this.LanguageLabel.Text          = S.SelectLanguage;

            // Two-factor.
            this.SecuritySectionTitle.Text   = S.SecuritySection;
            this.TwoFactorSettingTitle.Text  = S.TwoFactorSettingTitle;
            this.TwoFactorSettingDesc.Text   = S.TwoFactorSettingDesc;
            // Reads the toggle's current state, so a language switch keeps the on/off status text
            // in step.
            this.TwoFactorStatusText.Text    = this.TwoFactorToggle.IsOn ? S.TwoFactorOn : S.TwoFactorOff;

            // Account (password / email change).
            this.AccountSectionTitle.Text    = S.AccountSection;
            this.AccountSectionDesc.Text     = S.AccountSectionDesc;
            this.ChangePasswordTitle.Text    = S.ChangePasswordTitle;
            this.ChangePasswordDesc.Text     = S.ChangePasswordDesc;
            this.ChangePasswordButton.Content = S.ChangePasswordButton;
            this.ChangeEmailTitle.Text       = S.ChangeEmailTitle;
            this.ChangeEmailDesc.Text        = S.ChangeEmailDesc;
            this.ChangeEmailButton.Content   = S.ChangeEmailButton;
        }

        /// <summary>
        /// Initialise the toggle state from the locally stored 2FA flag.
        /// </summary>
        private void InitializeTwoFactorState()
        {
            // Defaults to off when the key is absent, holds a non-bool value, or reading local
            // settings throws.
            bool on = false;
            try
            {
                if (LocalData.LocalSettings.Values.TryGetValue(TwoFactorEnabledKey, out var v) && v is bool b)
                    on = b;
            }
            catch { }

            // Suppression keeps the Toggled handler from starting an enable or disable flow for
            // this seeding change; the handler would also return early here because _loaded is
            // still false.
            this._suppressToggle = true;
            this.TwoFactorToggle.IsOn = on;
            this._suppressToggle = false;
            // Status text is written directly because the suppressed Toggled handler does not
            // update it.
            this.TwoFactorStatusText.Text = on ? S.TwoFactorOn : S.TwoFactorOff;
        }

        // -----------------------------------------------------------------
        // Account: change password / change email
        // -----------------------------------------------------------------

        private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this._loaded) return;
            // The button stays disabled for the whole flow so a second click cannot open another
            // dialog while one is active; finally re-enables it even after an exception.
            this.ChangePasswordButton.IsEnabled = false;
            try { await this.ChangePasswordFlowAsync(); }
            catch (Exception ex)
            {
                try
                {
                    // A short pause lets any dialog the flow had open finish closing before the
                    // error dialog opens; failures while showing the error are swallowed so
                    // nothing escapes this async void handler.
                    await Task.Delay(50);
                    await this.ShowErrorAsync(ex.Message);
                }
                catch { }
            }
            finally { this.ChangePasswordButton.IsEnabled = true; }
        }

        private async Task ChangePasswordFlowAsync()
        {
            var input = await this.PromptChangePasswordAsync();
            // Null means the user cancelled the prompt, so nothing is sent.
            if (input is null) return;

            var svc = new AccountService(ApiClient.Http);
            // Called only after local validation passed; a failed result shows the server's error
            // text, or the generic unknown-error string when none is given.
            var result = await svc.ChangePasswordAsync(input.Value.Current, input.Value.New);
            if (!result.Success)
            {
                await this.ShowErrorAsync(result.Error ?? S.UnknownError);
                return;
            }
            await this.ShowInfoAsync(S.PasswordChangedMsg);
        }

        private async Task<(string Current, string New)?> PromptChangePasswordAsync()
        {
            // The three boxes and the validation line are created once and reused each time the
            // dialog is shown again, so typed values and the last error stay visible when it
            // reopens.
            var current = new PasswordBox
            {
                PlaceholderText = S.CurrentPasswordPlaceholder,
                Height = 40
            };
            var @new = new PasswordBox
            {
                PlaceholderText = S.NewPasswordPlaceholder,
                Height = 40
            };
            var confirm = new PasswordBox
            {
                PlaceholderText = S.ConfirmNewPasswordPlaceholder,
                Height = 40
            };
            var validation = new TextBlock
            {
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Crimson),
                FontSize = 12,
                Visibility = Visibility.Collapsed,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            };

            var panel = new StackPanel
            {
                Spacing = 10,
                Width = 340,
                Children =
                {
                    current, @new, confirm, validation
                }
            };

            var d = new ContentDialog
            {
                Title = S.ChangePasswordDialogTitle,
                Content = panel,
                PrimaryButtonText = S.Continue,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            // ShowAsync is awaited again on the same dialog after each failed check; only a cancel
            // (any non-Primary result) or valid input leaves the loop.
            while (true)
            {
                var result = await d.ShowAsync();
                if (result != ContentDialogResult.Primary) return null;

                // Null passwords are treated as empty so the checks below never see null.
                var cur = current.Password ?? string.Empty;
                var nw  = @new.Password ?? string.Empty;
                var cf  = confirm.Password ?? string.Empty;

                string? err = null;
                // Checks run in order and only the first failure is shown: any empty field, then a
                // new password under 8 characters, then a mismatch with the confirmation, then
                // reuse of the current password. For example, new "abcd1234" (8 characters) with
                // confirm "abcd123" passes the length check and fails as a mismatch.
                if (string.IsNullOrEmpty(cur) || string.IsNullOrEmpty(nw) || string.IsNullOrEmpty(cf))
                    err = S.PasswordRequired;
                else if (nw.Length < 8)
                    err = S.NewPasswordTooShort;
                else if (nw != cf)
                    err = S.PasswordsDoNotMatch;
                else if (nw == cur)
                    err = S.NewPasswordSameAsCurrent;

                // The tuple carries the current and new passwords exactly as typed, without
                // trimming.
                if (err is null) return (cur, nw);

                validation.Text = err;
                validation.Visibility = Visibility.Visible;
            }
        }

        private async void ChangeEmailButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this._loaded) return;
            // Same pattern as the password button: disabled during the flow, errors shown after a
            // short pause, and re-enabled in finally.
            this.ChangeEmailButton.IsEnabled = false;
            try { await this.ChangeEmailFlowAsync(); }
            catch (Exception ex)
            {
                try
                {
                    await Task.Delay(50);
                    await this.ShowErrorAsync(ex.Message);
                }
                catch { }
            }
            finally { this.ChangeEmailButton.IsEnabled = true; }
        }

        private async Task ChangeEmailFlowAsync()
        {
            var input = await this.PromptChangeEmailAsync();
            // Null means the user cancelled.
            if (input is null) return;

            var svc = new AccountService(ApiClient.Http);
            // The new address and the password go to the server together; success only shows the
            // pending-change message and leaves local state untouched.
            var result = await svc.RequestEmailChangeAsync(input.Value.NewEmail, input.Value.Password);
            if (!result.Success)
            {
                await this.ShowErrorAsync(result.Error ?? S.UnknownError);
                return;
            }
            await this.ShowInfoAsync(S.EmailChangePendingMsg);
        }

        private async Task<(string NewEmail, string Password)?> PromptChangeEmailAsync()
        {
            // The email input scope only hints the on-screen keyboard layout; it does not restrict
            // what can be typed.
            var email = new TextBox
            {
                PlaceholderText = S.NewEmailPlaceholder,
                Height = 40,
                InputScope = new Microsoft.UI.Xaml.Input.InputScope
                {
                    Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) }
                }
            };
            var password = new PasswordBox
            {
                PlaceholderText = S.PasswordPlaceholder,
                Height = 40
            };
            var validation = new TextBlock
            {
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Crimson),
                FontSize = 12,
                Visibility = Visibility.Collapsed,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            };

            var panel = new StackPanel
            {
                Spacing = 10,
                Width = 340,
                Children =
                {
                    new TextBlock
                    {
                        Text = S.ChangeEmailDialogBody,
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                    },
                    email,
                    password,
                    validation
                }
            };

            var d = new ContentDialog
            {
                Title = S.ChangeEmailDialogTitle,
                Content = panel,
                PrimaryButtonText = S.Continue,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            while (true)
            {
                var result = await d.ShowAsync();
                if (result != ContentDialogResult.Primary) return null;

                var em = (email.Text ?? string.Empty).Trim().ToLowerInvariant();
                var pw = password.Password ?? string.Empty;

                string? err = null;
                // The first failure wins: empty address, then a format IsValidEmail rejects, then
                // an empty password. The password is not trimmed.
                if (string.IsNullOrEmpty(em))
                    err = S.EmailRequired;
                else if (!IsValidEmail(em))
                    err = S.InvalidEmail;
                else if (string.IsNullOrEmpty(pw))
                    err = S.PasswordRequired;

                if (err is null) return (em, pw);

                validation.Text = err;
                validation.Visibility = Visibility.Visible;
            }
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                // MailAddress throws FormatException on text it cannot parse, which the catch
                // turns into false.
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch { return false; }
        }

        /// <summary>Prompt the user for their password (re-auth for disable).</summary>
        private async Task<string?> PromptPasswordAsync()
        {
            var passwordBox = new PasswordBox
            {
                PlaceholderText = S.PasswordPlaceholder,
                Height = 40
            };

            var validation = new TextBlock
            {
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Crimson),
                FontSize = 12,
                Visibility = Visibility.Collapsed,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            };

            var panel = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = S.ConfirmPasswordBody, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap },
                    passwordBox,
                    validation
                }
            };

            var d = new ContentDialog
            {
                Title = S.ConfirmPasswordTitle,
                Content = panel,
                PrimaryButtonText = S.Continue,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            // Shows the same dialog again until a non-empty password is given or the user cancels;
            // cancel returns null, which both two-factor flows treat as giving up and answer by
            // reverting the switch.
            while (true)
            {
                var result = await d.ShowAsync();
                if (result != ContentDialogResult.Primary) return null;

                // Only emptiness is checked here; the password is returned untrimmed, and whether
                // it is correct is left to the server calls that receive it.
                if (!string.IsNullOrEmpty(passwordBox.Password))
                    return passwordBox.Password;

                validation.Text = S.PasswordRequired;
                validation.Visibility = Visibility.Visible;
                // loop to re-prompt
            }
        }

        /// <summary>Prompt the user to enter the code from their authenticator app.</summary>
        private async Task<(bool Confirmed, string? Code)> PromptEnableConfirmAsync(string? secret, string? otpauthUrl, string? qrSvg = null)
        {
            // MaxLength 8 caps the code length; the Number input scope only hints the keyboard, so
            // other characters can still be typed and are passed on after trimming.
            var codeBox = new TextBox
            {
                PlaceholderText = "123456",
                MaxLength = 8,
                Height = 40,
                FontSize = 18,
                InputScope = new Microsoft.UI.Xaml.Input.InputScope
                {
                    Names = { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) }
                }
            };

            var validation = new TextBlock
            {
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Crimson),
                FontSize = 12,
                Visibility = Visibility.Collapsed,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            };

            // Build a vertical stack with the QR (if any), the manual secret, and
            // the verification-code input.
            var inner = new StackPanel { Spacing = 10 };
            inner.Children.Add(new TextBlock
            {
                Text = S.Enable2FABody,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            });

            // The QR and the link appear only when a non-blank otpauth URL was supplied; without
            // one, only the secret (if any) is offered for manual entry.
            if (!string.IsNullOrWhiteSpace(otpauthUrl))
            {
                // Render a real, scannable QR; if rendering fails only the
                // otpauth link below is shown.
                var qrImage = await SettingsPage.TryBuildQrImageAsync(otpauthUrl);
                if (qrImage is not null)
                {
                    // Overrides the 220-pixel size set by TryBuildQrImageAsync so the QR fits the
                    // 360-wide dialog with the other content.
                    qrImage.Width  = 180;
                    qrImage.Height = 180;
                    inner.Children.Add(new TextBlock
                    {
                        Text = S.ScanQrLabel,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                        FontSize   = 12
                    });
                    inner.Children.Add(qrImage);
                }

                // The link text is always the raw URL string; NavigateUri comes from TryUri, so a
                // string that is not an absolute URI still appears as text.
                var otpLink = new Microsoft.UI.Xaml.Controls.HyperlinkButton
                {
                    Content          = otpauthUrl,
                    NavigateUri      = SettingsPage.TryUri(otpauthUrl),
                    FontSize         = 11,
                };
                inner.Children.Add(otpLink);
            }

            if (!string.IsNullOrWhiteSpace(secret))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = S.SecretLabel,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    FontSize = 12
                });
                // A read-only TextBox rather than a TextBlock lets the secret be selected and
                // copied.
                inner.Children.Add(new TextBox
                {
                    Text = secret,
                    IsReadOnly = true,
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas")
                });
            }

            // The code label, box and validation line sit outside the scroll area, so they stay
            // reachable however tall the QR section grows.
            var codePanel = new StackPanel { Spacing = 6 };
            codePanel.Children.Add(new TextBlock
            {
                Text = S.TwoFactorCodeLabel,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 12
            });
            codePanel.Children.Add(codeBox);
            codePanel.Children.Add(validation);

            // The QR + secret can be tall enough to push the OK button off
            // the bottom of the dialog on smaller windows. Wrap the inner
            // stack in a scrollable viewer so the verification-code input
            // and Cancel button always stay visible.
            var content = new Microsoft.UI.Xaml.Controls.Grid
            {
                RowSpacing = 12,
                Width = 360
            };
            // Row 0 takes the remaining height for the scroll viewer, which its MaxHeight of 380
            // caps; row 1 sizes to the code panel.
            content.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            content.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

            var scroll = new Microsoft.UI.Xaml.Controls.ScrollViewer
            {
                Content = inner,
                VerticalScrollBarVisibility   = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
                MaxHeight = 380
            };
            Microsoft.UI.Xaml.Controls.Grid.SetRow(scroll, 0);
            Microsoft.UI.Xaml.Controls.Grid.SetRow(codePanel, 1);
            content.Children.Add(scroll);
            content.Children.Add(codePanel);

            var d = new ContentDialog
            {
                Title = S.Enable2FATitle,
                Content = content,
                PrimaryButtonText = S.Verify,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            // Focus the code box as soon as the dialog opens so typing
            // works without a click.
            d.Opened += (_, _) => codeBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);

            // Cancel returns (false, null); a blank code shows the dialog again with a hint; any
            // non-blank code is returned trimmed, with no check of digits or length, leaving
            // validity to EnableConfirmAsync.
            while (true)
            {
                var result = await d.ShowAsync();
                if (result != ContentDialogResult.Primary)
                    return (false, null);

                var code = codeBox.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(code))
                    return (true, code);

                validation.Text = S.EnterVerificationCode;
                validation.Visibility = Visibility.Visible;
            }
        }

        private async Task ShowErrorAsync(string message)
        {
            // Plain dialogs with only a close button; WinUI needs the page's XamlRoot to show a
            // ContentDialog.
            var d = new ContentDialog
            {
                Title = S.Error,
                Content = message,
                CloseButtonText = S.OK,
                XamlRoot = this.XamlRoot
            };
            await d.ShowAsync();
        }

        private async Task ShowInfoAsync(string message)
        {
            var d = new ContentDialog
            {
                Title = S.Info,
                Content = message,
                CloseButtonText = S.OK,
                XamlRoot = this.XamlRoot
            };
            await d.ShowAsync();
        }

        /// <summary>
        /// Show a one-shot dialog with the supplied recovery codes. The user can copy
        /// them all to the clipboard, but otherwise the codes vanish when the dialog
        /// closes.
        /// </summary>
        private async Task ShowRecoveryCodesAsync(IReadOnlyList<string> codes)
        {
            // Joined with the platform newline so the clipboard copy holds one code per line.
            var joined = string.Join(Environment.NewLine, codes);

            var copyButton = new Button
            {
                Content = S.Copy
            };
            // Copies the whole list at once; a clipboard failure is swallowed, leaving the dialog
            // open and each code still selectable on screen.
            copyButton.Click += (_, _) =>
            {
                try
                {
                    var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    data.SetText(joined);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
                }
                catch { }
            };

            var codesPanel = new StackPanel { Spacing = 4 };
            // Each code gets a right-aligned two-character index: i = 0 gives " 1. " and i = 9
            // gives "10. ", so lists of up to 99 codes line up in the monospaced font.
            for (int i = 0; i < codes.Count; i++)
            {
                codesPanel.Children.Add(new TextBlock
                {
                    Text = $"{i + 1,2}. {codes[i]}",
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                    FontSize = 14,
                    IsTextSelectionEnabled = true
                });
            }

            // Framed, lightly tinted box around the codes.
            var codesBorder = new Microsoft.UI.Xaml.Controls.Border
            {
                Padding = new Microsoft.UI.Xaml.Thickness(10),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(0x10, 0x80, 0x80, 0x80)),
                Child = codesPanel
            };

            var content = new StackPanel
            {
                Spacing = 10,
                Width = 360,
                Children =
                {
                    new TextBlock
                    {
                        Text = S.RecoveryCodesIntro,
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                    },
                    codesBorder,
                    copyButton
                }
            };

            // The scroll viewer caps the dialog body at 460 pixels so a long list does not push
            // the OK button out of view.
            var d = new ContentDialog
            {
                Title = S.RecoveryCodesTitle,
                Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
                {
                    Content = content,
                    MaxHeight = 460
                },
                CloseButtonText = S.OK,
                XamlRoot = this.XamlRoot
            };
            // Awaited so the enable flow ends only after the user closes this dialog.
            await d.ShowAsync();
        }

        private async void TwoFactorToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by RevertToggle or InitializeTwoFactorState, and anything that
            // happens before construction finishes.
            if (this._suppressToggle || !this._loaded)
                return;

            // IsOn has already flipped when this runs, so desired is the state the user asked for;
            // the flows try to reach it on the server and revert the switch if they do not
            // complete.
            bool desired = this.TwoFactorToggle.IsOn;
            // Disable the toggle for the duration of the network round-trip so the
            // user can't double-fire it.
            this.TwoFactorToggle.IsEnabled = false;
            try
            {
                if (desired)
                    await this.EnableTwoFactorFlowAsync();
                else
                    await this.DisableTwoFactorFlowAsync();
            }
            catch (Exception ex)
            {
                // Revert on any exception so the UI matches the server.
                this.RevertToggle(to: !desired);
                try
                {
                    // Delayed like the button handlers so any dialog the failed flow left open can
                    // close first.
                    await Task.Delay(50);
                    await this.ShowErrorAsync(ex.Message);
                }
                catch { }
            }
            finally
            {
                // Runs after every outcome, including normal returns from flows that already
                // reverted the switch, so the status text matches the final IsOn value; the flows
                // themselves never set it.
                this.TwoFactorToggle.IsEnabled = true;
                this.TwoFactorStatusText.Text = this.TwoFactorToggle.IsOn ? S.TwoFactorOn : S.TwoFactorOff;
            }
        }

        private async Task EnableTwoFactorFlowAsync()
        {
            // 1) Re-auth.
            var password = await this.PromptPasswordAsync();
            // Cancelling the password prompt puts the switch back to off; every later early exit
            // in this flow does the same.
            if (password is null)
            {
                this.RevertToggle(to: false); // user cancelled — restore the switch
                return;
            }

            // Pre-check the password BEFORE the heavier TOTP-setup round-trip
            // so a wrong password gets a friendly "Invalid password".
            var twoFactorSvc = new TwoFactorService(ApiClient.Http);
            var loginEmail = await TryGetCurrentEmailAsync();
            if (string.IsNullOrWhiteSpace(loginEmail))
            {
                // Defensive: without an email the pre-check cannot run, so
                // surface the generic error instead.
                await ShowErrorAsync(S.UnknownError);
                RevertToggle(to: false);
                return;
            }
            // The password is checked on its own first, using the session email; a false result
            // shows the invalid-password message after a short pause so the password dialog has
            // closed.
            var pwOk = await twoFactorSvc.VerifyPasswordAsync(loginEmail, password);
            if (!pwOk)
            {
                await Task.Delay(50);
                await ShowErrorAsync(S.InvalidPassword);
                RevertToggle(to: false);
                return;
            }

            // 2) Ask the server to generate a fresh TOTP secret + setup token
            var enableStart = await twoFactorSvc.EnableStartAsync(password);
            // A setup token is required as well as Success because it is passed to
            // EnableConfirmAsync with the code; Secret and OtpauthUrl may be blank and only change
            // what the next dialog shows.
            if (!enableStart.Success || string.IsNullOrWhiteSpace(enableStart.SetupToken))
            {
                await this.ShowErrorAsync(enableStart.Error ?? S.UnknownError);
                RevertToggle(to: false);
                return;
            }

            // 3) Yield once and wait briefly before showing the next dialog so
            //    the previous dialog and the toggle press have fully settled.
            await Task.Yield();
            await Task.Delay(50);

            var (confirmed, code) = await this.PromptEnableConfirmAsync(
                enableStart.Secret, enableStart.OtpauthUrl, enableStart.QrSvg);
            // Cancelling or giving an empty code abandons the setup and reverts the switch;
            // nothing is sent for confirmation.
            if (!confirmed || string.IsNullOrWhiteSpace(code))
            {
                this.RevertToggle(to: false);
                return;
            }

            // 4) Verify the code with the server; the response carries the
            //    recovery codes.
            var confirmResult = await twoFactorSvc.EnableConfirmAsync(enableStart.SetupToken, code);
            // Only a successful confirmation writes the local flag, so a failed verification
            // leaves the stored state unchanged.
            if (!confirmResult.Success)
            {
                await this.ShowErrorAsync(confirmResult.Error ?? S.UnknownError);
                RevertToggle(to: false);
                return;
            }

            // Persist the local hint that 2FA is now on for this device.
            try { LocalData.LocalSettings.Values[TwoFactorEnabledKey] = true; } catch { }

            // Show the recovery codes ONCE — they live in memory only. Wait
            // briefly first so the verification-code prompt has fully
            // dismissed.
            await Task.Delay(50);
            // A non-null list with at least one code opens the codes dialog; a null or empty list
            // falls back to a plain enabled message.
            if (confirmResult.RecoveryCodes is { Count: > 0 })
                await this.ShowRecoveryCodesAsync(confirmResult.RecoveryCodes);
            else
                await this.ShowInfoAsync(S.TwoFactorEnabledMsg);
        }

        // Helper used above; pulls the user's email from the session profile
        // for the VerifyPassword pre-check. Returns null if unavailable so
        // the caller can fall back gracefully.
        private static async Task<string?> TryGetCurrentEmailAsync()
        {
            try
            {
                // An exception from the session store, a null profile and a null email all come
                // back as null, which the enable flow answers with the generic error.
                var profile = await SecureSessionStore.GetProfileAsync();
                return profile?.Email;
            }
            catch
            {
                return null;
            }
        }

        private async Task DisableTwoFactorFlowAsync()
        {
            // Turning the switch off asks for confirmation first; declining here or cancelling any
            // later step sets the switch back to on.
            var confirm = new ContentDialog
            {
                Title = S.Disable2FATitle,
                Content = S.Disable2FABody,
                PrimaryButtonText = S.Continue,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            var r = await confirm.ShowAsync();
            if (r != ContentDialogResult.Primary)
            {
                this.RevertToggle(to: true);
                return;
            }

            var password = await this.PromptPasswordAsync();
            if (password is null)
            {
                this.RevertToggle(to: true);
                return;
            }

            var svc = new TwoFactorService(ApiClient.Http);
            // The password from the prompt goes straight to the disable call, and that call's
            // result alone decides whether the switch stays off.
            var result = await svc.DisableAsync(password);
            if (!result.Success)
            {
                await this.ShowErrorAsync(result.Error ?? S.UnknownError);
                this.RevertToggle(to: true);
                return;
            }

            // The local flag is cleared only after the server call succeeded; a failure to write
            // it is ignored and the success message is still shown.
            try { LocalData.LocalSettings.Values[TwoFactorEnabledKey] = false; } catch { }
            await this.ShowInfoAsync(S.TwoFactorDisabledMsg);
        }

        private void RevertToggle(bool to)
        {
            // Toggled is raised as IsOn changes, so the flag must be set around the assignment;
            // without it, reverting would start the opposite enable or disable flow. The status
            // text is left to the caller's finally block.
            this._suppressToggle = true;
            this.TwoFactorToggle.IsOn = to;
            this._suppressToggle = false;
        }

        // -----------------------------------------------------------------
        // QR rendering
        // -----------------------------------------------------------------

        /// <summary>
        /// Best-effort: parse an absolute URI, return null instead of throwing on
        /// any string the server might hand back in `otpauthUrl`. The HyperlinkButton
        /// shows the URL either way, so a null URI just disables the click-through.
        /// </summary>
        private static Uri? TryUri(string s)
        {
            // Relative paths and unparsable strings fail TryCreate and yield null.
            if (Uri.TryCreate(s, UriKind.Absolute, out var u)) return u;
            return null;
        }

        /// <summary>
        /// Build a WinUI <see cref="Image"/> control containing a rendered QR of
        /// <paramref name="payload"/>. Returns null if rendering fails.
        /// </summary>
        private static async Task<Microsoft.UI.Xaml.Controls.Image?> TryBuildQrImageAsync(string payload)
        {
            try
            {
                byte[] png;
                // Error-correction level Q lets the symbol survive roughly a quarter of its
                // modules being damaged, at the cost of a denser code.
                using (var gen = new QRCoder.QRCodeGenerator())
                using (var data = gen.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q))
                using (var qr = new QRCoder.PngByteQRCode(data))
                {
                    // Each QR module becomes an 8-by-8 pixel block in the PNG, so a 29-module
                    // symbol is 232 pixels across plus any border the renderer adds, before the
                    // Image scales it.
                    png = qr.GetGraphic(pixelsPerModule: 8);
                }

                var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                // The writer targets the stream's output at position 0; StoreAsync commits the
                // bytes, and DetachStream releases the stream so disposing the writer leaves ms
                // open for reading.
                using (var writer = new Windows.Storage.Streams.DataWriter(ms.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(png);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    writer.DetachStream();
                }
                // Seeks to the start so BitmapImage reads the PNG from its first byte.
                ms.Seek(0);
                await bmp.SetSourceAsync(ms);

                // The 220-pixel default is overridden by the enable dialog; Uniform stretch keeps
                // the square from being distorted at either size.
                return new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = bmp,
                    Width = 220,
                    Height = 220,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
                };
            }
            catch
            {
                // A failure while encoding the QR or decoding the PNG yields null, so the caller
                // shows only the otpauth link.
                return null;
            }
        }
    }
}
