using System.ComponentModel;
using Avalonia.Threading;
using PelbeTec.Shared;

namespace PelbeTec.Hosting.Localization;

/// <summary>
/// Singleton XAML binding source. Use in Axaml as
///   {Binding Source={x:Static loc:LocSource.Instance}, Path=[IDS_KEY]}
/// Re-raises Indexer PropertyChanged on Loc.Changed → Avalonia updates all bindings live.
/// </summary>
public sealed class LocSource : INotifyPropertyChanged
{
    public static LocSource Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    private int _revision;

    private LocSource()
    {
        Loc.Changed += Update;
    }

    public string this[string key] => PelbeTec.Shared.Loc.T(key);

    public int Revision => _revision;

    private void Update()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Loc.Changed may fire off the UI thread; re-running Update there keeps
            // PropertyChanged on the UI thread.
            Dispatcher.UIThread.Post(Update);
            return;
        }
        _revision++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
        // "Item[]" is the name indexer bindings listen for, so every [key] binding re-reads its
        // text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
