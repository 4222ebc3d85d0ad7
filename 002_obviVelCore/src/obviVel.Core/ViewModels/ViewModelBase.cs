/*
 * Gives the view models one property-change notifier, plus a Dispose that does nothing here and
 * that subclasses override to release their resources.
 */
namespace obviVel.Core.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>Minimal <see cref="INotifyPropertyChanged"/> implementation shared across ViewModels.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default equality comparer, so an assignment of an equal value raises no event
        // and returns false, and callers such as the selection setters rely on that result.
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

    public virtual void Dispose()
    {
    }
}
