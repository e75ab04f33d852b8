using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using WinRT.Interop;

namespace alteNor.Views;

public sealed partial class PrivateKeyImportPage : Page
{
    private readonly EncryptionKeyService _keyService;
    private LawyerEncryptionInfo? _encryptionInfo;
    private bool _suppressLiveValidation;
    private bool _suppressLangEvent;

    private static AppStrings S => AppStrings.Instance;

    public PrivateKeyImportPage()
    {
        InitializeComponent();
        _keyService = App.EncryptionKeyService;
        ApplyLanguage();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        SyncGate.Block();
        OnlineSyncRetryService.Stop();

        if (e.Parameter is LawyerEncryptionInfo info)
        {
            _encryptionInfo = info;
            _keyService.LoadServerInfoAlways(info);
        }

        _ = LoadStoredPqcPublicKeyFallbackAsync();
    }

    private async Task LoadStoredPqcPublicKeyFallbackAsync()
    {
        if (EnsureUserPublicKeyLoaded())
            return;

        var publicKey = await SecureSessionStore.GetPqcPublicKeyAsync();

        if (string.IsNullOrWhiteSpace(publicKey))
            return;

        _encryptionInfo = new LawyerEncryptionInfo
        {
            PublicKey = publicKey
        };

        _keyService.LoadServerInfoAlways(_encryptionInfo);
        ValidatePemInput(false);
    }

    private void ApplyLanguage()
    {
        SetText("PrivateKeyBrandTitleText", S.PrivateKeyBrandTitle);
        SetText("PrivateKeyBrandSubtitleText", S.PrivateKeyBrandSubtitle);
        SetText("PrivateKeyRequiredBadgeText", S.PrivateKeyRequiredBadge);
        PageTitle.Text = S.PrivateKeySetup;
        PageSubtitle.Text = S.PrivateKeySubtitle;
        PemInput.PlaceholderText = S.PemPlaceholder;
        PrivateKeyInputLabel.Text = IsEl() ? "Ιδιωτικό κλειδί" : "Private key";
        ImportButton.Content = S.ImportKey;
        LogoutButton.Content = S.Logout;
        NeedHelpText.Text = IsEl() ? "Θέλετε να χρησιμοποιήσετε άλλο λογαριασμό;" : "Use a different account?";
        if (FindName("PdfDropTitle") is TextBlock pdfTitle)
            pdfTitle.Text = IsEl() ? "Σύρετε εδώ το PDF με το ιδιωτικό κλειδί" : "Drop your private-key PDF here";
        if (FindName("PdfDropSubtitle") is TextBlock pdfSubtitle)
            pdfSubtitle.Text = IsEl() ? "ή επιλέξτε το PDF για αυτόματη συμπλήρωση" : "or select the PDF to fill the key automatically";
        if (FindName("SelectPdfButton") is Button pdfButton)
            pdfButton.Content = IsEl() ? "Επιλογή PDF" : "Select PDF";
        UpdateLanguageSwitcher();
    }

    private void SetText(string name, string text)
    {
        if (FindName(name) is TextBlock tb) tb.Text = text;
    }

    private void UpdateLanguageSwitcher()
    {
        _suppressLangEvent = true;
        LanguageCombo.SelectedIndex = AppStrings.CurrentLanguage == "el" ? 0 : 1;
        _suppressLangEvent = false;
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLangEvent) return;
        if (LanguageCombo.SelectedItem is ComboBoxItem item)
        {
            var lang = item.Tag?.ToString() ?? "el";
            SwitchLanguage(lang);
        }
    }

    private void SwitchLanguage(string lang)
    {
        if (lang == AppStrings.CurrentLanguage) return;
        AppStrings.SetLanguage(lang);
        ApplyLanguage();
        if (App.MainWindow is MainWindow mw) mw.RefreshLanguage();
    }

    private bool IsEl()
        => string.Equals(System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName, "el", StringComparison.OrdinalIgnoreCase);

    private async void SelectPdf_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add(".pdf");
        if (App.MainWindow is not null)
        {
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            InitializeWithWindow.Initialize(picker, hwnd);
        }

        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        await ImportPemFromPdfAsync(file);
    }

    private void PdfDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    private async void PdfDropZone_Drop(object sender, DragEventArgs e)
    {
        var defer = e.GetDeferral();
        try
        {
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
                return;

            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                if (item is Windows.Storage.StorageFile file &&
                    string.Equals(file.FileType, ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    await ImportPemFromPdfAsync(file);
                    return;
                }
            }

            ShowError(IsEl() ? "Επιλέξτε αρχείο PDF." : "Please select a PDF file.");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            defer.Complete();
        }
    }

    private async Task ImportPemFromPdfAsync(Windows.Storage.StorageFile file)
    {
        StatusBar.IsOpen = false;
        ShowStatus(IsEl() ? "Ανάγνωση PDF" : "Reading PDF", IsEl() ? "Παρακαλώ περιμένετε..." : "Please wait...", InfoBarSeverity.Informational);
        if (FindName("SelectPdfButton") is Button selectPdfButton)
            selectPdfButton.IsEnabled = false;
        try
        {
            var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);
            var bytes = buffer.ToArray();
            var pem = await Task.Run(() => ExtractPrivateKeyPemFromPdfBytes(bytes));
            if (string.IsNullOrWhiteSpace(pem))
            {
                ShowError(IsEl() ? "Δεν βρέθηκε ιδιωτικό κλειδί στο PDF." : "No private key was found in the PDF.");
                return;
            }

            _suppressLiveValidation = true;
            PemInput.Text = pem;
            _suppressLiveValidation = false;
            ValidatePemInput(true);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            if (FindName("SelectPdfButton") is Button selectPdfButton2)
                selectPdfButton2.IsEnabled = true;
        }
    }

    private static string? ExtractPrivateKeyPemFromPdfBytes(byte[] bytes)
    {
        var directPem = ExtractPrivateKeyPemFromRawPdfBytes(bytes);
        if (!string.IsNullOrWhiteSpace(directPem)) return directPem;

        var vaultTextDirect = ExtractMlKemSeedEnvelope(Encoding.GetEncoding("ISO-8859-1").GetString(bytes));
        if (!string.IsNullOrWhiteSpace(vaultTextDirect)) return vaultTextDirect;

        var rawText = ExtractRawPdfLiteralText(bytes);
        var directPemFromRawText = ExtractPrivateKeyPem(rawText);
        if (!string.IsNullOrWhiteSpace(directPemFromRawText)) return directPemFromRawText;

        var vaultTextFromRaw = ExtractMlKemSeedEnvelope(rawText);
        if (!string.IsNullOrWhiteSpace(vaultTextFromRaw)) return vaultTextFromRaw;

        var pageText = ExtractPdfPageText(bytes);
        var pem = ExtractPrivateKeyPem(pageText);
        if (!string.IsNullOrWhiteSpace(pem)) return pem;

        var vaultText = ExtractMlKemSeedEnvelope(pageText);
        if (!string.IsNullOrWhiteSpace(vaultText)) return vaultText;

        return ExtractRawMlKemPrivateKeyBase64(pageText);
    }

    private static string? ExtractRawMlKemPrivateKeyBase64(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var compact = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch))
                compact.Append(ch);
        }

        var value = compact.ToString();
        const string PrivateKeyLabel = "Privatekey";
        const int MlKemPrivateKeyBytes = 2400;
        const int Base64PrivateKeyChars = 3200;

        int start = 0;
        while (start < value.Length)
        {
            int labelIndex = value.IndexOf(PrivateKeyLabel, start, StringComparison.OrdinalIgnoreCase);
            int searchStart = labelIndex >= 0 ? labelIndex + PrivateKeyLabel.Length : start;

            for (int i = searchStart; i + Base64PrivateKeyChars <= value.Length; i++)
            {
                if (!IsBase64Char(value[i])) continue;

                int runLength = 0;
                while (i + runLength < value.Length && runLength < Base64PrivateKeyChars && IsBase64Char(value[i + runLength]))
                    runLength++;

                if (runLength < Base64PrivateKeyChars)
                {
                    i += runLength;
                    continue;
                }

                var candidate = value.Substring(i, Base64PrivateKeyChars);
                try
                {
                    if (Convert.FromBase64String(candidate).Length == MlKemPrivateKeyBytes)
                        return candidate;
                }
                catch
                {
                    // Keep scanning.
                }

                i += runLength;
            }

            if (labelIndex < 0) break;
            start = labelIndex + PrivateKeyLabel.Length;
        }

        return null;
    }

    private static bool IsBase64Char(char ch) =>
        (ch >= 'A' && ch <= 'Z') ||
        (ch >= 'a' && ch <= 'z') ||
        (ch >= '0' && ch <= '9') ||
        ch == '+' ||
        ch == '/';

    private static string ExtractPdfPageText(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            using var document = UglyToad.PdfPig.PdfDocument.Open(ms);
            var sb = new StringBuilder();
            foreach (var page in document.GetPages())
                sb.AppendLine(page.Text);
            return sb.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string? ExtractPrivateKeyPemFromRawPdfBytes(byte[] bytes)
    {
        var raw = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
        var beginIndex = raw.IndexOf("-----BEGIN", StringComparison.OrdinalIgnoreCase);
        if (beginIndex < 0) return null;

        var endIndex = raw.IndexOf("-----END", beginIndex, StringComparison.OrdinalIgnoreCase);
        if (endIndex < 0) return null;

        var footerEnd = raw.IndexOf("-----", endIndex + "-----END".Length, StringComparison.OrdinalIgnoreCase);
        if (footerEnd < 0) return null;
        footerEnd += "-----".Length;

        var literalStart = raw.LastIndexOf('(', beginIndex);
        if (literalStart < 0) literalStart = beginIndex;

        var literalEnd = raw.IndexOf(")", footerEnd, StringComparison.Ordinal);
        if (literalEnd < 0) literalEnd = footerEnd;
        else literalEnd += 1;

        var pem = ExtractPrivateKeyPem(ExtractPdfLiteralText(raw, literalStart, literalEnd));
        if (!string.IsNullOrWhiteSpace(pem)) return pem;

        return null;
    }

    private static string ExtractRawPdfLiteralText(byte[] bytes)
    {
        var raw = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
        return ExtractPdfLiteralText(raw, 0, raw.Length);
    }

    private static string ExtractPdfLiteralText(string raw, int start, int end)
    {
        var sb = new StringBuilder();
        start = Math.Max(0, start);
        end = Math.Min(raw.Length, Math.Max(start, end));

        for (int i = start; i < end; i++)
        {
            if (raw[i] != '(') continue;

            int j = i + 1;
            bool escaped = false;
            int close = -1;
            for (; j < end; j++)
            {
                var ch = raw[j];
                if (escaped) { escaped = false; continue; }
                if (ch == '\\') { escaped = true; continue; }
                if (ch == ')') { close = j; break; }
            }
            if (close < 0) break;

            var literal = DecodePdfLiteralString(raw[(i + 1)..close]);
            var trimmed = literal.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed)) sb.AppendLine(trimmed);
            i = close;
        }

        return sb.ToString();
    }

    private static string DecodePdfLiteralString(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch != '\\' || i + 1 >= value.Length)
            {
                sb.Append(ch);
                continue;
            }

            var next = value[++i];
            sb.Append(next switch
            {
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                'b' => '\b',
                'f' => '\f',
                '(' => '(',
                ')' => ')',
                '\\' => '\\',
                _ => next
            });
        }

        return sb.ToString();
    }

    private static string? ExtractPrivateKeyPem(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var normalized = text.Replace("\r", "");
        var beginNeedle = "-----BEGIN";
        var privateKeyNeedle = "PRIVATE KEY";

        var begin = normalized.IndexOf(beginNeedle, StringComparison.OrdinalIgnoreCase);
        while (begin >= 0)
        {
            var endOfBegin = normalized.IndexOf('\n', begin);
            if (endOfBegin < 0) break;

            var beginLine = normalized[begin..endOfBegin].Trim();
            if (!beginLine.Contains(privateKeyNeedle, StringComparison.OrdinalIgnoreCase) &&
                !beginLine.Contains("ML-KEM", StringComparison.OrdinalIgnoreCase) &&
                !beginLine.Contains("KYBER", StringComparison.OrdinalIgnoreCase))
            {
                begin = normalized.IndexOf(beginNeedle, endOfBegin + 1, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            var expectedEnd = beginLine.Replace("BEGIN", "END", StringComparison.OrdinalIgnoreCase);
            var endMarker = normalized.IndexOf(expectedEnd, endOfBegin, StringComparison.OrdinalIgnoreCase);
            if (endMarker < 0)
            {
                begin = normalized.IndexOf(beginNeedle, endOfBegin + 1, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            var endOfEnd = normalized.IndexOf('\n', endMarker);
            if (endOfEnd < 0) endOfEnd = normalized.Length;

            return NormalizePem(normalized[begin..endOfEnd]);
        }

        return null;
    }

    private static string? ExtractMlKemSeedEnvelope(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var normalized = NormalizeSeedEnvelopeText(text);
        var match = Regex.Match(normalized, @"MLO-MLKEM768-SEED-V2\.[A-Za-z0-9_\-=]+", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        return match.Value.Trim();
    }

    private static string NormalizeSeedEnvelopeText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            if (char.IsWhiteSpace(ch) || char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Format)
                continue;

            sb.Append(ch switch
            {
                '‐' or '‑' or '‒' or '–' or '—' or '−' => '-',
                '․' or '．' => '.',
                _ => ch
            });
        }

        return sb.ToString();
    }

    private static string NormalizePem(string pem)
    {
        var lines = pem
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        if (lines.Count <= 2) return string.Join('\n', lines);

        var header = lines.First();
        var footer = lines.Last();
        var body = string.Concat(lines.Skip(1).Take(lines.Count - 2)).Replace(" ", "");
        var builder = new StringBuilder();
        builder.AppendLine(header);
        for (int i = 0; i < body.Length; i += 64)
        {
            builder.AppendLine(body.Substring(i, Math.Min(64, body.Length - i)));
        }
        builder.Append(footer);
        return builder.ToString();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        StatusBar.IsOpen = false;
        ImportButton.IsEnabled = false;
        ImportButton.Content = S.ImportingKey;

        try
        {
            if (!EnsureUserPublicKeyLoaded())
            {
                ShowError(S.PublicKeyMissingError);
                return;
            }

            var pem = PemInput.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(pem))
            {
                ShowError(S.MissingInformation);
                return;
            }

            var result = _keyService.ImportFromPem(pem);

            if (!result.Success)
            {
                if (result.Error == "KeyMismatch")
                    ShowError(S.KeyMismatchError);
                else
                    ShowError(result.Error ?? S.UnknownError);
                return;
            }

            if (!_keyService.IsPrivateKeyValid())
            {
                ShowError(S.KeyMismatchError);
                return;
            }

            StatusBar.Title = S.KeyImportSuccess;
            StatusBar.Message = "";
            StatusBar.Severity = InfoBarSeverity.Success;
            if (FindName("StatusDetailText") is TextBlock statusDetailTextSuccess)
            {
                statusDetailTextSuccess.Text = string.Empty;
                statusDetailTextSuccess.Visibility = Visibility.Collapsed;
            }
            StatusBar.IsOpen = true;

            PemInput.Text = "";

            await Task.Delay(1500);
            Frame?.Navigate(typeof(DashboardPage));
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            ImportButton.IsEnabled = true;
            ImportButton.Content = S.ImportKey;
        }
    }

    private void PemInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressLiveValidation) return;
        ValidatePemInput(false);
    }

    private void ValidatePemInput(bool showIncomplete)
    {
        var pem = PemInput.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(pem))
        {
            StatusBar.IsOpen = false;
            return;
        }
        if (!EnsureUserPublicKeyLoaded())
        {
            ShowStatus(S.KeyImportFailed, S.PublicKeyMissingError, InfoBarSeverity.Warning);
            return;
        }

        var result = _keyService.ValidatePem(pem);
        if (result.Success)
        {
            ShowStatus(S.Success, S.KeyValidationSuccess, InfoBarSeverity.Success);
            return;
        }

        if (result.Error == "KeyMismatch")
        {
            ShowStatus(S.KeyStatusMismatch, S.KeyValidationMismatch, InfoBarSeverity.Warning);
            return;
        }

        if (showIncomplete || pem.Contains("-----END", StringComparison.OrdinalIgnoreCase) || LooksLikeSeedEnvelope(pem))
        {
            ShowStatus(S.KeyImportFailed, result.Error ?? S.UnknownError, InfoBarSeverity.Warning);
            return;
        }

        StatusBar.IsOpen = false;
    }

    private static bool LooksLikeSeedEnvelope(string text)
    {
        var normalized = NormalizeSeedEnvelopeText(text);
        var marker = "MLO-MLKEM768-SEED-V2.";
        var markerIndex = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0) return false;

        var payloadStart = markerIndex + marker.Length;
        var payloadLength = 0;
        for (var i = payloadStart; i < normalized.Length; i++)
        {
            var ch = normalized[i];
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '=') break;
            payloadLength++;
        }

        return payloadLength >= 16;
    }

    private bool EnsureUserPublicKeyLoaded()
    {
        var info = _keyService.GetServerInfo();
        if (info is not null && !string.IsNullOrWhiteSpace(info.PublicKey)) return true;

        return _keyService.TryLoadPersistedServerInfo();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        SecureSessionStore.ClearAll();
        new EncryptionKeyService().ClearPrivateKey();
        ApiClient.ClearBearer();
        Frame.Navigate(typeof(LoginPage));
    }

    private void ShowError(string message)
    {
        ShowStatus(S.KeyImportFailed, message, InfoBarSeverity.Warning);
    }

    private void ShowStatus(string title, string message, InfoBarSeverity severity)
    {
        StatusBar.Severity = severity;
        StatusBar.Title = title;
        var statusDetailText = FindName("StatusDetailText") as TextBlock;
        if (severity == InfoBarSeverity.Warning)
        {
            StatusBar.Message = string.Empty;
            if (statusDetailText is not null)
            {
                statusDetailText.Text = message ?? string.Empty;
                statusDetailText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        else
        {
            StatusBar.Message = message ?? string.Empty;
            if (statusDetailText is not null)
            {
                statusDetailText.Text = string.Empty;
                statusDetailText.Visibility = Visibility.Collapsed;
            }
        }
        StatusBar.IsOpen = true;
    }
}
