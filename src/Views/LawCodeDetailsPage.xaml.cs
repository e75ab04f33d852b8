/*
 * Shows one law-code article passed as the navigation parameter. OnNavigatedTo fills the header
 * texts from the article and picks status pill brushes from application resources by status code.
 * It then starts loading the article's HTML into a WebView2 without waiting for it, so navigation
 * is not held up. The HTML is wrapped in a styled page, and every instance of the page shares one
 * static WebView2 environment.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;

namespace alteNor.Views;

public sealed partial class LawCodeDetailsPage : Page
{
    /// <summary>
    /// Set again on each navigation; it stays null when the parameter is not a LawCodeArticle.
    /// </summary>
    private LawCodeArticle _article;
    /// <summary>
    /// Static, so it is created by the first render in the process and reused by every later page
    /// instance, all sharing one WebView2 user data folder.
    /// </summary>
    private static Microsoft.Web.WebView2.Core.CoreWebView2Environment _webViewEnvironment;

    private static AppStrings S => AppStrings.Instance;

    public LawCodeDetailsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // A missing or differently typed parameter ends the method early, leaving the XAML's
        // default texts and no rendered body.
        _article = e.Parameter as LawCodeArticle;
        if (_article == null)
        {
            return;
        }

        StatusText.Text = _article.StatusLabel;
        ApplyStatusPillStyle(_article.Status);
        TitleText.Text = _article.ArticleTitle;
        MetaText.Text = _article.CodeName;
        // The localized label and the number are joined with one space, so number 12 gives the
        // label followed by " 12".
        ArticleNumberText.Text = S.Article + " " + _article.ArticleNumber;

        // The task is discarded; RenderHtmlAsync catches its own exceptions, so none of them reach
        // this caller.
        _ = RenderHtmlAsync(_article.ArticleText);
    }

    /// <summary>
    /// Tints the status pill according to the article status code.
    /// </summary>
    private void ApplyStatusPillStyle(int status)
    {
        string bgKey, borderKey, fgKey;
        // Status 1 picks the success shades, 2 and 3 warning, 4, 5 and 7 error, and 6 gray; any
        // other value, including 0 or a negative, falls back to the primary shades.
        switch (status)
        {
            case 1: bgKey = "Success100Brush"; borderKey = "Success300Brush"; fgKey = "Success700Brush"; break;
            case 2:
            case 3: bgKey = "Warning100Brush"; borderKey = "Warning200Brush"; fgKey = "Warning700Brush"; break;
            case 4:
            case 5:
            case 7: bgKey = "Error100Brush"; borderKey = "Error200Brush"; fgKey = "Error700Brush"; break;
            case 6: bgKey = "Gray200Brush"; borderKey = "Gray300Brush"; fgKey = "Gray700Brush"; break;
            default: bgKey = "Primary50Brush"; borderKey = "Primary100Brush"; fgKey = "Primary700Brush"; break;
        }

        // Each brush is set only when its key exists and holds a Brush; otherwise that property
        // keeps its current value.
        if (Application.Current.Resources.TryGetValue(bgKey, out object bg) && bg is Brush bgBrush)
        {
            StatusPill.Background = bgBrush;
        }
        if (Application.Current.Resources.TryGetValue(borderKey, out object border) && border is Brush borderBrush)
        {
            StatusPill.BorderBrush = borderBrush;
        }
        if (Application.Current.Resources.TryGetValue(fgKey, out object fg) && fg is Brush fgBrush)
        {
            StatusText.Foreground = fgBrush;
        }
    }

    private async System.Threading.Tasks.Task RenderHtmlAsync(string htmlBody)
    {
        try
        {
            // Only the first render creates the environment; later calls skip straight to
            // attaching it.
            if (_webViewEnvironment == null)
            {
                // Persist WebView2 runtime artifacts under the app's local data folder.
                string webViewDataFolder = Path.Combine(LocalData.LocalFolderPath, "WebView2");
                // Creating a folder that already exists does nothing, so this is harmless on later
                // runs.
                Directory.CreateDirectory(webViewDataFolder);

                var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions();
                // A null browser folder makes WebView2 use the installed runtime, and the default
                // options are used as they are.
                _webViewEnvironment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateWithOptionsAsync(null, webViewDataFolder, options);
            }

            // The core must be ready before NavigateToString, which needs an initialized
            // CoreWebView2.
            await HtmlView.EnsureCoreWebView2Async(_webViewEnvironment);
            HtmlView.NavigateToString(BuildHtmlDocument(htmlBody));
        }
        catch
        {
            // Fallback: if WebView2 isn't present or fails to initialize, hide the web view.
            try
            {
                // An exception raised while hiding the view is also ignored.
                HtmlView.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // With no back history the click does nothing.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    private static string BuildHtmlDocument(string raw)
    {
        // A null body becomes empty, giving a blank but styled page.
        string body = raw ?? "";

        // The body is inserted without escaping, so its markup renders as HTML under these styles
        // for text, headings, links, lists, quotes, tables and scrollbars.
        return "\r\n<!doctype html>\r\n<html>\r\n<head>\r\n  <meta charset='utf-8'>\r\n  <meta name='viewport' content='width=device-width, initial-scale=1'>\r\n  <style>\r\n    html, body {\r\n      background: #FFFFFF;\r\n    }\r\n    body {\r\n      font-family: 'Manrope', 'Segoe UI', Arial, sans-serif;\r\n      margin: 24px 28px;\r\n      color: #101828;\r\n      font-size: 14px;\r\n      line-height: 1.65;\r\n      -webkit-font-smoothing: antialiased;\r\n    }\r\n    p { margin: 0 0 12px 0; }\r\n    h1, h2, h3, h4 {\r\n      color: #101828;\r\n      font-weight: 600;\r\n      line-height: 1.3;\r\n      margin: 18px 0 8px 0;\r\n    }\r\n    h1 { font-size: 20px; }\r\n    h2 { font-size: 17px; }\r\n    h3 { font-size: 15px; }\r\n    a { color: #0047AB; text-decoration: none; }\r\n    a:hover { text-decoration: underline; }\r\n    strong, b { color: #101828; font-weight: 600; }\r\n    em, i { color: #414651; }\r\n    ul, ol { margin: 0 0 12px 22px; padding: 0; }\r\n    li { margin: 0 0 6px 0; }\r\n    blockquote {\r\n      margin: 12px 0;\r\n      padding: 10px 14px;\r\n      border-left: 3px solid #D1ECFF;\r\n      background: #F6F8F9;\r\n      color: #414651;\r\n      border-radius: 6px;\r\n    }\r\n    hr {\r\n      border: 0;\r\n      border-top: 1px solid #E9EAEB;\r\n      margin: 18px 0;\r\n    }\r\n    table {\r\n      border-collapse: collapse;\r\n      width: 100%;\r\n      margin: 12px 0;\r\n    }\r\n    th, td {\r\n      border: 1px solid #E9EAEB;\r\n      padding: 8px 10px;\r\n      text-align: left;\r\n    }\r\n    th {\r\n      background: #F6F8F9;\r\n      color: #414651;\r\n      font-weight: 600;\r\n    }\r\n    ::-webkit-scrollbar { width: 10px; height: 10px; }\r\n    ::-webkit-scrollbar-thumb { background: #D5D7DA; border-radius: 8px; }\r\n    ::-webkit-scrollbar-thumb:hover { background: #A4A7AE; }\r\n    ::-webkit-scrollbar-track { background: transparent; }\r\n  </style>\r\n</head>\r\n<body>\r\n  " + body + "\r\n</body>\r\n</html>";
    }
}
