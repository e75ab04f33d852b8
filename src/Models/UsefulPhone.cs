namespace alteNor.Models;

/// <summary>
/// Local cache row for an entry in "Useful phones".
/// </summary>
public sealed class UsefulPhone
{
    public int Id { get; set; }
    /// <summary>
    /// The row carries RemoteKey and Uuid alongside the local Id.
    /// </summary>
    public string RemoteKey { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
