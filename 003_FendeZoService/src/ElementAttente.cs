using FendeZo.Commun;

namespace FendeZo.Service;

/// <summary>Élément gardé entre scan et verrou, pour le calcul du temps
/// restant et les transferts parallèles verrou par verrou.</summary>
internal sealed class ElementAttente
{
    /// <summary>
    /// Empty by default, so a new element never has a null name or title.
    /// </summary>
    public string Nom = string.Empty;
    public string Titre = string.Empty;
    public List<string> AutresExemplaires = new();

    /// <summary>Rang dans la file après l'ordre choisi.</summary>
    public int Rang;

    /// <summary>Exemplaire choisi par le scan.</summary>
    public FichierTrouve? Trouve;
    /// <summary>
    /// Null until the element's transfer has started.
    /// </summary>
    public DateTime? Depart;
}
