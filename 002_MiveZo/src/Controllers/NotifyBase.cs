/*
 * Provides property-change notification for the view-model classes. Set assigns a field and raises
 * PropertyChanged only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.Controllers;

public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The return value lets setters skip raising dependent properties when nothing changed.
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
