/*
 * Holds the data for printing login cards: one entry per candidate, the subject title, and layout
 * options.
 */
namespace PelbeTec.Server.App.Reports;

/// <summary>Một thẻ đăng nhập.</summary>
public sealed class EntryCard
{
    public string FullName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string RoomName { get; set; } = "";
    public string SlotName { get; set; } = "";
}

/// <summary>Tuỳ chọn riêng cho thẻ đăng nhập.</summary>
public sealed class EntryCardOptions
{
    /// <summary>
    /// Defaults to two cards per row, including only cards that have a password.
    /// </summary>
    public bool Landscape { get; set; }
    public int CardsPerRow { get; set; } = 2;
    public bool OnlyWithPassword { get; set; } = true;
}

public sealed class EntryCardData
{
    /// <summary>
    /// One entry per card to print; SubjectTitle is shared by all of them.
    /// </summary>
    public List<EntryCard> Cards { get; } = new();
    public string SubjectTitle { get; set; } = "";
}
