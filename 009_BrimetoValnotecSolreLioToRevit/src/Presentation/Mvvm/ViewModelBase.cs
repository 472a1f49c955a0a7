using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

/// <summary>
/// Base of the view models: raises <see cref="PropertyChanged"/> for the properties they set.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> and raises PropertyChanged when it differs from the field;
    /// returns whether it changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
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
