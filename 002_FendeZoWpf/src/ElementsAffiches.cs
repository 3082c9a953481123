using System.Linq;
using System.Windows;
using System.Windows.Media;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>Un voyant de signale-vie, tel qu'il est affiché.</summary>
public sealed class VoyantPlayOut
{
    public VoyantPlayOut(EtatSignalDeVie s)
    {
        PlayOut = s.PlayOut;
        // Kept non-null so MachineConnue can test the length.
        Machine = s.Machine ?? string.Empty;
        Texte = s.Texte;
        Couleur = s.Couleur switch {
            "vert" => Affichage.Pinceau("StateOk"),
            "orange" => Affichage.Pinceau("StateWarning"),
            "rouge" => Affichage.Pinceau("StateDanger"),
            _ => Affichage.Pinceau("TextMuted"),
        };
        Contact = "dernier contact " + Affichage.Heure(s.DernierContact);
        // Several processes can share one heartbeat; they are listed comma-separated.
        Process = string.Join(", ", s.Process);
    }

    public string PlayOut { get; }
    public string Machine { get; }
    /// <summary>Joint le signal sans dire la machine qui l'envoie — aucun repère où aller
    /// le couper.</summary>
    public bool MachineConnue => Machine.Length > 0;
    public string Texte { get; }
    public Brush Couleur { get; }
    public string Contact { get; }
    public string Process { get; }
}

/// <summary>Une ligne de l'historique des alertes, telle qu'elle s'affiche.</summary>
public sealed class LigneAlerte
{
    /// <summary>
    /// Only the "non-vu" reason gets a prefix; a blank title adds no quotes.
    /// </summary>
    public LigneAlerte(AlerteFichier a) => Texte = (a.Motif == "non-vu" ? "NON VU PAR LE PLAYOUT : " : string.Empty)
        + $"{a.Fichier}   —   {a.NomProcess}, ligne {a.Ligne}{(string.IsNullOrWhiteSpace(a.Titre) ? "" : " « " + a.Titre + " »")}, passage {Affichage.Heure(a.HeurePassage)}";
    public string Texte { get; }
}

/// <summary>
/// Une ligne du journal, telle qu'elle s'affiche — la date et l'heure sont déjà mises en
/// forme.
/// </summary>
public sealed class LigneJournalAffichee
{
    public LigneJournalAffichee(LigneJournal l)
    {
        ProcessId = l.ProcessId;
        Texte = $"{l.Heure.ToString("dd/MM HH:mm:ss", Affichage.Fr)}  [{l.Process}]  {l.Texte}";
        Couleur = l.Niveau switch {
            "erreur" => Affichage.Pinceau("StateDanger"),
            "alerte" => Affichage.Pinceau("StateWarning"),
            _ => Affichage.Pinceau("TextPrimary"),
        };
    }

    public string ProcessId { get; }
    public string Texte { get; }
    public Brush Couleur { get; }
}

/// <summary>Une ligne de la liste des erreurs — du process ou de tout le service.</summary>
public sealed class LigneErreur
{
    public LigneErreur(LigneJournal l)
    {
        Heure = l.Heure.ToString("dd/MM HH:mm:ss", Affichage.Fr);
        Process = l.Process;
        Texte = l.Texte;
    }
    public string Heure { get; }
    public string Process { get; }
    public string Texte { get; }
}

/// <summary>Un choix de liste : un process.</summary>
public sealed record ChoixProcess(string Id, string Nom)
{
    /// <summary>
    /// Lists show the name while the selection still carries the id.
    /// </summary>
    public override string ToString() => Nom;
}

/// <summary>Un choix du protocole, pour le menu.</summary>
public sealed record ChoixProtocole(string Code, string Libelle);
