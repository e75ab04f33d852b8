/*
 * Cached article of an installed law code, keyed by RemoteKey and Uuid, with an integer Status
 * whose constants map to localized labels through StatusLabel.
 */
using alteNor.Localization;

namespace alteNor.Models;

/// <summary>
/// Local cache row for an article of an installed law code.
/// </summary>
public sealed class LawCodeArticle
{
    /// <summary>
    /// Status codes run from 1 to 7; StatusLabel translates each one, and any other value,
    /// including the default 0, is shown as its number.
    /// </summary>
    public const int StatusActive = 1;
    public const int StatusPartiallyActive = 2;
    public const int StatusNotYetActive = 3;
    public const int StatusRepealed = 4;
    public const int StatusReplaced = 5;
    public const int StatusSuspended = 6;
    public const int StatusExpired = 7;

    public int Id { get; set; }

    public string RemoteKey { get; set; } = "";
    public string Uuid { get; set; } = "";

    public string CodeName { get; set; } = "";
    public string ArticleNumber { get; set; } = "";
    public string ArticleTitle { get; set; } = "";
    public string ArticleText { get; set; } = "";

    public int Status { get; set; }
    /// <summary>
    /// Switches on the constants above; e.g. Status 4 yields AppStrings.Instance.StatusRepealed,
    /// while an unknown 9 yields the text "9".
    /// </summary>
    public string StatusLabel =>
        Status switch
        {
            StatusActive => AppStrings.Instance.StatusActive,
            StatusPartiallyActive => AppStrings.Instance.StatusPartiallyActive,
            StatusNotYetActive => AppStrings.Instance.StatusNotYetActive,
            StatusRepealed => AppStrings.Instance.StatusRepealed,
            StatusReplaced => AppStrings.Instance.StatusReplaced,
            StatusSuspended => AppStrings.Instance.StatusSuspended,
            StatusExpired => AppStrings.Instance.StatusExpired,
            _ => Status.ToString()
        };
    public DateTimeOffset UpdatedAt { get; set; }
}
