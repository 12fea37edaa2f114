using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanroZa.Desktop;

/// <summary>
/// Base of the view models: raises <see cref="PropertyChanged"/> for a property that changed.
/// A null property name means everything changed.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises for <paramref name="name"/>; false when it was already equal.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
