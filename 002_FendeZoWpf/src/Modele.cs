using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FendeZo.Wpf;

/// <summary>Base des modèles affichés : signale ses changements aux liaisons.</summary>
public abstract class Modele : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Signaler([CallerMemberName] string? nom = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));

    /// <summary>Un nom vide : toutes les liaisons se relisent.</summary>
    protected void SignalerTout()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent notices only on a real
    /// change; an equal value raises nothing.
    /// </summary>
    protected bool Changer<T>(ref T champ, T valeur, [CallerMemberName] string? nom = null)
    {
        if (EqualityComparer<T>.Default.Equals(champ, valeur))
            return false;

        champ = valeur;
        Signaler(nom);
        return true;
    }
}
