/*
 * Holds a client's identity, contact, tax, identity-document and family details together with sync
 * state. Only IsSelectedInList raises PropertyChanged; every other property is a plain
 * auto-property or a computed getter, so bound views are told only about selection changes.
 * NeedsSync and SyncIconTooltip are both derived from SyncStatus, which starts at 1 for a new
 * instance.
 */
namespace alteNor.Models;

public sealed class Client : System.ComponentModel.INotifyPropertyChanged
{
    public int Id { get; set; }

    public int? RemoteId { get; set; }
    public string Uid { get; set; } = "";

    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public int Gender { get; set; }
    public DateTimeOffset? DateOfBirth { get; set; }
    public string PlaceOfBirth { get; set; } = "";
    public string Nationality { get; set; } = "";

    public string PhoneNumber { get; set; } = "";
    public string Email { get; set; } = "";
    public string CountryOfResidence { get; set; } = "";
    public string City { get; set; } = "";
    public string StreetAddress { get; set; } = "";
    public string PostalCode { get; set; } = "";

    public string VatNumber { get; set; } = "";
    public string TaxOffice { get; set; } = "";
    public string Occupation { get; set; } = "";
    public string Amka { get; set; } = "";

    public int DocumentType { get; set; }
    public string DocumentNumber { get; set; } = "";
    public DateTimeOffset? DocumentIssueDate { get; set; }
    public DateTimeOffset? DocumentExpiryDate { get; set; }
    public string IssuingAuthority { get; set; } = "";

    public int MaritalStatus { get; set; }

    // Father
    public string FatherFirstName { get; set; } = "";
    public string FatherLastName { get; set; } = "";

    // Mother
    public string MotherFirstName { get; set; } = "";
    public string MotherLastName { get; set; } = "";

    // Spouse
    public string SpouseFirstName { get; set; } = "";
    public string SpouseLastName { get; set; } = "";

    public DateTimeOffset? DeletedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// 1 = pending upload; 0 = matches server.
    /// </summary>
    public int SyncStatus { get; set; } = 1;

    /// <summary>
    /// Surname comes first, then given name; Trim drops the joining space when either part is
    /// empty, e.g. LastName "B" with FirstName "" gives "B", not "B ".
    /// </summary>
    public string FullName => $"{LastName} {FirstName}".Trim();
    /// <summary>
    /// Falls back to FullName alone when the phone is null, empty or whitespace, so no empty
    /// parentheses are shown.
    /// </summary>
    public string FullNameWithPhone =>
        string.IsNullOrWhiteSpace(PhoneNumber) ? FullName : $"{FullName} ({PhoneNumber})";
    /// <summary>
    /// Any status other than 0 counts as pending, not only the documented value 1.
    /// </summary>
    public bool NeedsSync => SyncStatus != 0;

    /// <summary>
    /// Read from AppStrings.Instance on each access rather than stored in the object.
    /// </summary>
    public string SyncIconTooltip => NeedsSync
        ? Localization.AppStrings.Instance.NeedsSync
        : Localization.AppStrings.Instance.Uploaded;

    private bool _isSelectedInList;
    public bool IsSelectedInList
    {
        get => _isSelectedInList;
        set
        {
            // Returning early on an unchanged value keeps no-op sets from raising PropertyChanged.
            if (_isSelectedInList == value) return;
            _isSelectedInList = value;
            OnPropertyChanged();
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the IsSelectedInList setter raises
    /// the event for "IsSelectedInList" without passing it.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
