/*
 * Defines the tag tokens that templates can contain and the values they stand for with a given
 * client. All builds a new list on each read, giving every token a display label: Greek when the
 * current language is "el", English otherwise. BuildMap maps the same tokens to the client's
 * fields, formats dates, and takes gender, document type and marital status from ClientEnums label
 * helpers. Missing strings become empty. Both hold the same 28 tokens, so every tag offered to the
 * user has a replacement value.
 */
using System;
using System.Collections.Generic;
using alteNor.Localization;

namespace alteNor.Helpers;

/// <summary>
/// Label is shown to the user; Token is the literal text searched for in a template.
/// </summary>
public sealed record PrototypeTag(string Label, string Token);

public static class PrototypeTags
{
    /// <summary>
    /// Rebuilt on each access, so it follows a language change. A list a caller already holds keeps
    /// its old labels.
    /// </summary>
    public static IReadOnlyList<PrototypeTag> All => BuildAll();

    private static IReadOnlyList<PrototypeTag> BuildAll()
    {
        // Only the labels change with language; the tokens are the same in both.
        bool isGr = Localization.AppStrings.CurrentLanguage == "el";
        return new List<PrototypeTag>
        {
            new(isGr ? "Όνομα" : "First Name", "[first_name]"),
            new(isGr ? "Επώνυμο" : "Last Name", "[last_name]"),
            new(isGr ? "Φύλο" : "Gender", "[gender]"),
            new(isGr ? "Ημερομηνία Γέννησης" : "Date of Birth", "[date_of_birth]"),
            new(isGr ? "Τόπος Γέννησης" : "Place of Birth", "[place_of_birth]"),
            new(isGr ? "Εθνικότητα" : "Nationality", "[nationality]"),
            new(isGr ? "Τηλέφωνο" : "Phone", "[phone]"),
            new("Email", "[email]"),
            new(isGr ? "Χώρα Διαμονής" : "Country of Residence", "[country_of_residence]"),
            new(isGr ? "Πόλη" : "City", "[city]"),
            new(isGr ? "Οδός" : "Street Address", "[street_address]"),
            new(isGr ? "Τ.Κ." : "Postal Code", "[postal_code]"),
            new(isGr ? "ΑΦΜ" : "VAT Number", "[vat_number]"),
            new(isGr ? "Εφορία" : "Tax Office", "[tax_office]"),
            new(isGr ? "Επάγγελμα" : "Occupation", "[occupation]"),
            new("AMKA", "[amka]"),
            new(isGr ? "Τύπος Εγγράφου" : "Document Type", "[document_type]"),
            new(isGr ? "Αριθμός Εγγράφου" : "Document Number", "[document_number]"),
            new(isGr ? "Ημερομηνία Έκδοσης" : "Document Issue Date", "[document_issue_date]"),
            new(isGr ? "Ημερομηνία Λήξης" : "Document Expiry Date", "[document_expiry_date]"),
            new(isGr ? "Εκδούσα Αρχή" : "Issuing Authority", "[issuing_authority]"),
            new(isGr ? "Όνομα Πατέρα" : "Father First Name", "[father_first_name]"),
            new(isGr ? "Επώνυμο Πατέρα" : "Father Last Name", "[father_last_name]"),
            new(isGr ? "Όνομα Μητέρας" : "Mother First Name", "[mother_first_name]"),
            new(isGr ? "Επώνυμο Μητέρας" : "Mother Last Name", "[mother_last_name]"),
            new(isGr ? "Οικογενειακή Κατάσταση" : "Marital Status", "[marital_status]"),
            new(isGr ? "Όνομα Συζύγου" : "Spouse First Name", "[spouse_first_name]"),
            new(isGr ? "Επώνυμο Συζύγου" : "Spouse Last Name", "[spouse_last_name]"),
        };
    }

    public static Dictionary<string, string> BuildMap(alteNor.Models.Client c)
    {
        // Gives day/month/year with two-digit day and month, or "" for null. For example, 5 March
        // 1990 gives "05/03/1990" when the current culture's date separator is '/', since '/' in a
        // custom format takes the culture's separator.
        string D(DateTimeOffset? d) => d.HasValue ? d.Value.ToString("dd/MM/yyyy") : "";

        // The case-insensitive comparer makes lookups such as "[FIRST_NAME]" find the same entry.
        return new(StringComparer.OrdinalIgnoreCase)
        {
            ["[first_name]"] = c.FirstName ?? "",
            ["[last_name]"] = c.LastName ?? "",
            ["[gender]"] = ClientEnums.GenderLabel(c.Gender),
            ["[date_of_birth]"] = D(c.DateOfBirth),
            ["[place_of_birth]"] = c.PlaceOfBirth ?? "",
            ["[nationality]"] = c.Nationality ?? "",
            ["[phone]"] = c.PhoneNumber ?? "",
            ["[email]"] = c.Email ?? "",
            ["[country_of_residence]"] = c.CountryOfResidence ?? "",
            ["[city]"] = c.City ?? "",
            ["[street_address]"] = c.StreetAddress ?? "",
            ["[postal_code]"] = c.PostalCode ?? "",
            ["[vat_number]"] = c.VatNumber ?? "",
            ["[tax_office]"] = c.TaxOffice ?? "",
            ["[occupation]"] = c.Occupation ?? "",
            ["[amka]"] = c.Amka ?? "",
            ["[document_type]"] = ClientEnums.DocumentTypeLabel(c.DocumentType),
            ["[document_number]"] = c.DocumentNumber ?? "",
            ["[document_issue_date]"] = D(c.DocumentIssueDate),
            ["[document_expiry_date]"] = D(c.DocumentExpiryDate),
            ["[issuing_authority]"] = c.IssuingAuthority ?? "",
            ["[father_first_name]"] = c.FatherFirstName ?? "",
            ["[father_last_name]"] = c.FatherLastName ?? "",
            ["[mother_first_name]"] = c.MotherFirstName ?? "",
            ["[mother_last_name]"] = c.MotherLastName ?? "",
            ["[marital_status]"] = ClientEnums.MaritalStatusLabel(c.MaritalStatus),
            ["[spouse_first_name]"] = c.SpouseFirstName ?? "",
            ["[spouse_last_name]"] = c.SpouseLastName ?? "",
        };
    }
}
