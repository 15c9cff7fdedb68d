using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zenmetix.App.Core;

/// <summary>Özellik değişikliklerini bildiren görünüm modellerinin tabanı.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Değer gerçekten değiştiyse alanı yazar, bildirir ve true döner.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
