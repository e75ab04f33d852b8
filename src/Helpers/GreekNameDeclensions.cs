using System;
using System.Collections.Generic;

namespace alteNor.Helpers;

/// <summary>
/// The case forms (nominative, genitive, accusative, vocative) of a Greek first or last name,
/// by its ending, so that a declined name in a drafted document can be put back as its tag.
/// </summary>
internal static class GreekNameDeclensions
{
    // Nominative ending -> the endings of the other cases. Indeclinable names (e.g. -ου) have none.
    private static readonly (string Nominative, string[] Others)[] Endings =
    {
        ("ος", new[] { "ου", "ο", "ε" }),   // Γιώργος, Γιώργου, Γιώργο, Γιώργε
        ("ός", new[] { "ού", "ό", "έ" }),
        ("ης", new[] { "η" }),              // Γιάννης, Γιάννη
        ("ής", new[] { "ή" }),
        ("ας", new[] { "α" }),              // Ανδρέας, Ανδρέα
        ("άς", new[] { "ά" }),
        ("α", new[] { "ας" }),              // Μαρία, Μαρίας
        ("ά", new[] { "άς" }),
        ("η", new[] { "ης" }),              // Ελένη, Ελένης
        ("ή", new[] { "ής" }),
        ("ω", new[] { "ως" }),              // Φρόσω, Φρόσως
        ("ώ", new[] { "ώς" }),
    };

    public static IEnumerable<string> GetVariants(string name)
    {
        var variants = new List<string>();
        var nominative = (name ?? "").Trim();
        if (nominative.Length == 0) return variants;

        variants.Add(nominative);
        foreach (var (ending, others) in Endings)
        {
            if (!nominative.EndsWith(ending, StringComparison.OrdinalIgnoreCase)) continue;
            var stem = nominative[..^ending.Length];
            foreach (var other in others)
                variants.Add(stem + other);
            break;
        }
        return variants;
    }
}
