/*
 * Wraps one discovered server offer with display strings for a list row and an observable expanded
 * flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared.Discovery;

namespace PelbeTec.Client.App.ViewModels;

/// <summary>A server found on the LAN; clicking it expands the remember/connect row.</summary>
public sealed partial class ServerItemViewModel(ServerOffer offer) : ObservableObject
{
    public ServerOffer Offer { get; } = offer;
    /// <summary>
    /// An exam name "Math" on server "Room 3" shows "Math — Room 3"; a blank exam name shows only
    /// the server name.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Offer.ExamName) ? Offer.Name : $"{Offer.ExamName} — {Offer.Name}";
    public string Address => $"{Offer.Host}:{Offer.Port}";
    public string Version => Offer.Version;
    public bool HasVersion => !string.IsNullOrEmpty(Offer.Version);

    [ObservableProperty]
    private bool _isExpanded;
}
