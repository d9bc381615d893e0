using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalleLia.Models;

namespace TalleLia.ViewModels;

/// <summary>
/// What the window shows; InstallerService sets every member through the dispatcher.
/// </summary>
internal sealed class MainViewModel : INotifyPropertyChanged
{
    private InstallerState _state;
    private string _statusText = "";
    private string _statusSubText = "";
    private int _percent;
    private string _bytesText = "";
    private string _speedText = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public InstallerState State { get => _state; set => Set(ref _state, value); }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public string StatusSubText { get => _statusSubText; set => Set(ref _statusSubText, value); }
    public int Percent { get => _percent; set => Set(ref _percent, value); }
    public string BytesText { get => _bytesText; set => Set(ref _bytesText, value); }
    public string SpeedText { get => _speedText; set => Set(ref _speedText, value); }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, such as "Percent", which is the name
    /// bindings listen for.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises no event, so repeated snapshots with the same percent cause no
        // update.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // Raised on the calling thread; the window's bindings expect it to be the dispatcher's.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
