/*
 * Finds LibreOffice's soffice.exe and, when it is absent, walks the user through installing it.
 * FindSofficeExe checks two fixed install paths, then the machine-wide uninstall registry entries
 * in the native and WOW6432Node views. EnsureLibreOfficeAsync loops over dialogs: the user can
 * open the download page in a browser, or have the MSI downloaded and msiexec launched elevated.
 * After the user clicks Retry it runs FindSofficeExe again. The MSI link is found by
 * regex-scraping the download page, its URL prefix is checked against two domains, and it is
 * streamed to the temp folder with percentage callbacks that drive the dialog's progress bar.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace alteNor.Helpers
{
    public static class LibreOfficeInstallService
    {
        /// <summary>
        /// The same page is opened in the browser by the Secondary button and fetched as HTML by
        /// ResolveLatestWindowsX64MsiUrlAsync to find the MSI link.
        /// </summary>
        private const string DownloadPageUrl =
"https://www.libreoffice.org/download/download-libreoffice/";

        // ---------------------------------------------------------
        // 1) ΒΡΕΣΕ ΤΟ SOFFICE.EXE
        // ---------------------------------------------------------
        public static string? FindSofficeExe()
        {
            // Default install locations are checked first. A hit here skips the registry scan
            // entirely.
            string[] candidates =
            {
                @"C:\Program Files\LibreOffice\program\soffice.exe",
                @"C:\Program Files (x86)\LibreOffice\program\soffice.exe"
            };

            foreach (var c in candidates)
                if (File.Exists(c))
                    return c;

            // Because of ??, the WOW6432Node view is searched only when the native uninstall view
            // yields nothing.
            var found =
                TryFindFromUninstallKey(
                    Microsoft.Win32.Registry.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")

                ?? TryFindFromUninstallKey(
                    Microsoft.Win32.Registry.LocalMachine,
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");

            // The caller receives either null or a path to a file that exists at the time of the
            // check.
            if (!string.IsNullOrWhiteSpace(found) && File.Exists(found!))
                return found;

            return null;
        }

        /// <summary>
        /// Returns the first uninstall subkey match, in GetSubKeyNames order, whose DisplayName
        /// contains "LibreOffice" in any case. It tries InstallLocation\program\soffice.exe first,
        /// then the file named by DisplayIcon. Any exception, such as a registry access error, is
        /// swallowed and yields null, so the caller falls through to the next view.
        /// </summary>
        private static string? TryFindFromUninstallKey(
            Microsoft.Win32.RegistryKey root,
            string subPath)
        {
            try
            {
                using var key = root.OpenSubKey(subPath);
                if (key == null)
                    return null;

                foreach (var name in key.GetSubKeyNames())
                {
                    using var sub = key.OpenSubKey(name);
                    if (sub == null)
                        continue;

                    // A missing or non-string DisplayName becomes an empty string, so that entry
                    // is skipped rather than throwing.
                    if (!((sub.GetValue("DisplayName") as string) ?? "")
                        .Contains("LibreOffice", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var installLocation =
                        (sub.GetValue("InstallLocation") as string) ?? "";

                    if (!string.IsNullOrWhiteSpace(installLocation))
                    {
                        var candidate =
                            Path.Combine(
                                installLocation,
                                "program",
                                "soffice.exe");

                        if (File.Exists(candidate))
                            return candidate;
                    }

                    // DisplayIcon is the fallback when InstallLocation is empty or has no
                    // program\soffice.exe under it. The icon file itself is returned if it exists.
                    var iconPath =
                        (sub.GetValue("DisplayIcon") as string) ?? "";

                    if (!string.IsNullOrWhiteSpace(iconPath))
                    {
                        // Icon values may carry a resource index after a comma. For example,
                        // "C:\LO\program\soffice.exe,0" becomes "C:\LO\program\soffice.exe".
                        var cleaned =
                            iconPath.Split(',')[0].Trim();

                        if (File.Exists(cleaned))
                            return cleaned;
                    }
                }
            }
            catch
            {
            }

            return null;
        }


        // ---------------------------------------------------------
        // 2) ΔΟΕΣ PROMPT ΕΓΚΑΤΑΣΤΑΣΗΣ
        // ---------------------------------------------------------
        public static async Task<string?> EnsureLibreOfficeAsync(XamlRoot xamlRoot)
        {
            // If LibreOffice is already installed, no dialog is shown.
            var found = FindSofficeExe();
            if (found != null)
                return found;

            // The loop re-shows the main dialog when the browser route or the installer route
            // still fails to detect soffice.exe. It ends only by returning a path, or null on
            // cancel or error.
            while (true)
            {
                var infoText = new TextBlock
                {
                    Text =
"LibreOffice is required to export real .docx files.\n\nYou can install it now, then retry."
                };

                infoText.Opacity = 0.85;
                infoText.TextWrapping = TextWrapping.Wrap;

                // The progress bar stays hidden until a download starts. Its 0–100 range matches
                // the percentages reported by DownloadLatestMsiToTempAsync.
                var progress = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0,
                    Visibility = Visibility.Collapsed,
                    Height = 6
                };

                var status = new TextBlock
                {
                    Text = ""
                };

                status.Opacity = 0.7;
                status.TextWrapping = TextWrapping.Wrap;

                // New controls and a new dialog are built on every pass, so no state carries over
                // from an earlier attempt.
                var dialog = new ContentDialog
                {
                    Title = "LibreOffice not found",
                    Content = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            infoText,
                            progress,
                            status
                        }
                    },
                    PrimaryButtonText = "Download & Install",
                    SecondaryButtonText = "Open download page",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = xamlRoot
                };

                var choice = await dialog.ShowAsync();

                // Secondary opens the browser and then waits for the user to confirm the install
                // has finished before detecting again.
                if (choice ==
                    ContentDialogResult.Secondary)
                {
                    await Windows.System.Launcher
                        .LaunchUriAsync(
                            new Uri(DownloadPageUrl));

                    var retry = new ContentDialog
                    {
                        Title = "After installing LibreOffice",
                        Content =
                            "When installation finishes, click Retry.",

                        PrimaryButtonText = "Retry",
                        CloseButtonText = "Cancel",

                        DefaultButton =
                            ContentDialogButton.Primary,

                        XamlRoot = xamlRoot
                    };

                    var r = await retry.ShowAsync();

                    // Cancel, Escape or any non-Retry close ends the whole flow with null.
                    if (r != ContentDialogResult.Primary)
                        return null;

                    var foundAfterDownloadPage =
                        FindSofficeExe();

                    if (foundAfterDownloadPage != null)
                        return foundAfterDownloadPage;

                    // Not detected yet: back to the top of the loop to offer both routes again.
                    continue;
                }

                // Close or None (Cancel or Escape) ends the flow. Only Primary continues to the
                // download.
                if (choice != ContentDialogResult.Primary)
                    return null;

                try
                {
                    progress.Visibility =
                        Visibility.Visible;

                    status.Text =
                        "Downloading LibreOffice installer…";

                    // The callback fires after each chunk the download loop writes. "{pct:0}"
                    // rounds to a whole number, so 42.7 shows as "43%".
                    string msiPath =
                        await DownloadLatestMsiToTempAsync(
                            pct =>
                            {
                                progress.Value = pct;

                                status.Text =
                                    $"Downloading… {pct:0}%";
                            });

                    status.Text =
                        "Launching installer… (Windows may ask for admin permission)";

                    // msiexec is started but not waited for, which is why the user must click
                    // Retry after finishing the installer.
                    LaunchMsiInstaller(msiPath);

                    var afterInstall =
                        new ContentDialog
                        {
                            Title = "Installer started",

                            Content =
                                "Finish the LibreOffice installation, then click Retry.",

                            PrimaryButtonText = "Retry",
                            CloseButtonText = "Cancel",

                            DefaultButton =
                                ContentDialogButton.Primary,

                            XamlRoot = xamlRoot
                        };

                    var r = await afterInstall.ShowAsync();

                    if (r != ContentDialogResult.Primary)
                        return null;

                    var foundAfter =
                        FindSofficeExe();

                    if (foundAfter != null)
                        return foundAfter;

                    // When detection still fails, this notice is shown and the loop then returns
                    // to the main dialog.
                    var stillMissing =
                        new ContentDialog
                        {
                            Title = "Still not detected",

                            Content =
                                "LibreOffice is still not detected. Make sure installation finished successfully, then try again.",

                            CloseButtonText = "OK",
                            XamlRoot = xamlRoot
                        };

                    await stillMissing.ShowAsync();
                }
                catch (Exception ex)
                {
                    // Errors from resolving the link, the domain check, HTTP, writing the file or
                    // starting msiexec all end up here. A declined elevation prompt makes
                    // Process.Start throw, for example. The message is shown and the flow returns
                    // null without retrying.
                    var err =
                        new ContentDialog
                        {
                            Title = "Download / install failed",
                            Content = ex.Message,
                            CloseButtonText = "OK",
                            XamlRoot = xamlRoot
                        };

                    await err.ShowAsync();

                    return null;
                }
            }
        }


        // ---------------------------------------------------------
        // 3) ΕΓΚΑΤΑΣΤΑΣΗ MSI
        // ---------------------------------------------------------
        private static void LaunchMsiInstaller(string msiPath)
        {
            // The "runas" verb needs UseShellExecute = true and requests elevation. The path is
            // quoted so temp folders containing spaces reach msiexec as one argument.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{msiPath}\"",
                    UseShellExecute = true,
                    Verb = "runas"
                });
        }


        // ---------------------------------------------------------
        // 4) DOWNLOAD ΕΠΙΣΗΜΟΥ INSTALLER
        // ---------------------------------------------------------
        private static async Task<string>
            DownloadLatestMsiToTempAsync(
                Action<double> onProgress)
        {
            // Throws if the page has no matching link. EnsureLibreOfficeAsync catches that and
            // reports it.
            string url =
                await ResolveLatestWindowsX64MsiUrlAsync();

            // Only a URL starting with one of these two prefixes is downloaded. Anything else
            // throws before any request is made.
            if (!url.StartsWith(
                    "https://www.libreoffice.org/",
                    StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith(
                    "https://download.documentfoundation.org/",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Installer URL is not an official LibreOffice/DocumentFoundation domain.");
            }

            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10)
            };

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // below and progress can be reported instead of waiting for a full buffer.
            using var resp =
                await http.GetAsync(
                    url,
                    HttpCompletionOption
                        .ResponseHeadersRead);

            resp.EnsureSuccessStatusCode();

            // A value of -1 marks a missing Content-Length. In that case the loop reports nothing
            // and only the final 100 is sent.
            long total =
                resp.Content.Headers
                    .ContentLength ?? -1L;

            // The last URL path segment becomes the file name, e.g.
            // ".../LibreOffice_X_Win_x86-64.msi". The fallback covers a path that ends in a slash.
            string fileName =
                Path.GetFileName(new Uri(url).AbsolutePath);

            if (string.IsNullOrWhiteSpace(fileName))
                fileName =
                    "LibreOfficeInstaller.msi";

            // File.Create overwrites any earlier download of the same name in the temp folder.
            string outPath =
                Path.Combine(
                    Path.GetTempPath(),
                    fileName);

            await using var inStream =
                await resp.Content.ReadAsStreamAsync();

            await using var outStream =
                File.Create(outPath);

            byte[] buffer =
                new byte[81920];

            long read = 0;

            int n;

            while ((n =
                    await inStream.ReadAsync(
                        buffer,
                        0,
                        buffer.Length)) > 0)
            {
                await outStream.WriteAsync(
                    buffer,
                    0,
                    n);

                read += n;

                if (total > 0)
                {
                    // For example, 40,960,000 bytes read of 327,680,000 gives 12.5. Math.Min caps
                    // the value at 100 if more bytes arrive than the header announced.
                    double pct =
                        (read * 100.0) / total;

                    onProgress(
                        Math.Min(100.0, pct));
                }
            }

            // Sends 100 even when no size was known, so the bar always ends full.
            onProgress(100);

            // The await using declarations close both streams as the method exits, before the
            // caller hands the file to msiexec.
            return outPath;
        }


        /// <summary>
        /// Fetches the download page HTML and looks for an x86-64 MSI link, first in the donate/dl
        /// form and then as a direct documentfoundation link. The lazy quantifiers and the excluded
        /// quote characters keep each match inside a single attribute value.
        /// </summary>
        private static async Task<string>
            ResolveLatestWindowsX64MsiUrlAsync()
        {
            using var http =
                new HttpClient
                {
                    Timeout =
                        TimeSpan.FromSeconds(30)
                };

            string html =
                await http.GetStringAsync(
                    DownloadPageUrl);

            var match1 =
                System.Text.RegularExpressions.Regex.Match(
                    html,
                    @"https://www\.libreoffice\.org/donate/dl/win-x86_64/[^""']+?LibreOffice_[^""']+?_Win_x86-64\.msi",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            var match2 =
                System.Text.RegularExpressions.Regex.Match(
                    html,
                    @"https://download\.documentfoundation\.org/[^""']+?LibreOffice_[^""']+?_Win_x86-64\.msi",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // A donate-page link wins when both patterns match. Otherwise the documentfoundation
            // match, or the failed match, is used.
            var match =
                match1.Success
                ? match1
                : match2;

            if (!match.Success)
                throw new InvalidOperationException(
                    "Could not locate the LibreOffice MSI link. Please use 'Open download page' instead.");

            return match.Value;
        }
    }
}
