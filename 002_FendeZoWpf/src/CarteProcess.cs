/*
 * Turns one process state snapshot from the service into display-ready texts, brushes, percentages
 * and grid proportions for bindings. Mettre replaces the whole snapshot, and nothing is cached:
 * every getter derives its value from the current snapshot each time it is read. The state
 * keywords "copie", "erreur" and "pause" pick a label and a theme brush, and any other value shows
 * as waiting. Sizes, rates and times are formatted through Affichage with the fr-FR culture.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>
/// Un process, tel qu'il est affiché — état, barre de remplissage, commandes. Le texte
/// d'attente et le prochain fichier viennent de la machine qui travaille : la console ne
/// refait pas ses calculs.
/// </summary>
public sealed class CarteProcess : Modele
{
    private EtatProcess _e = new();

    public CarteProcess(EtatProcess etat) => _e = etat;

    /// <summary>
    /// Relu à chaque image du service, pour ses réglages comme pour son état.
    /// </summary>
    public void Mettre(EtatProcess etat)
    {
        _e = etat;
        // No property raises its own change, so this empty-name signal is what makes bindings
        // re-read every computed value from the new snapshot; without it the card would keep
        // showing the old state.
        SignalerTout();
    }

    public string Id => _e.Id;
    public string Nom => _e.Nom;
    public string PlayOut => "Quarato PlayOut " + _e.PlayOut;

    /// <summary>
    /// Any state string other than the three keywords, including empty, falls through to the
    /// waiting label, and to the OK brush in CouleurEtat.
    /// </summary>
    public string TexteEtat => _e.Etat switch {
        "copie" => "COPIE EN COURS",
        "erreur" => "EN ERREUR",
        "pause" => "COPIES EN PAUSE",
        _ => "EN ATTENTE",
    };

    public Brush CouleurEtat => _e.Etat switch {
        "copie" => Affichage.Pinceau("StateInfo"),
        "erreur" => Affichage.Pinceau("StateDanger"),
        "pause" => Affichage.Pinceau("StateWarning"),
        _ => Affichage.Pinceau("StateOk"),
    };

    public string Message => _e.Message;
    public bool EnErreur => _e.Etat == "erreur";
    /// <summary>
    /// A copy in progress is detected from the presence of a current file, not from the state
    /// "copie", so progress can show while the state says "erreur" or "pause".
    /// </summary>
    public bool EnCopie => _e.FichierEnCours is not null;

    /// <summary>
    /// A zero or negative total gives 0 and the result is capped at 100: 750 of 1000 bytes gives
    /// 75, 1200 of 1000 gives 100.
    /// </summary>
    public double Progression => _e.OctetsTotal <= 0 ? 0 : Math.Min(100, _e.OctetsCopies * 100.0 / _e.OctetsTotal);

    public string TexteCopie => _e.FichierEnCours is null
        ? string.Empty
        : $"{_e.FichierEnCours} — {Progression.ToString("0", Affichage.Fr)} % ({Affichage.Taille(_e.OctetsCopies)} / {Affichage.Taille(_e.OctetsTotal)}) — {_e.DebitMoParSeconde.ToString("0.0", Affichage.Fr)} Mo/s{TexteMaxCourt} — {_e.Message}";

    /// <summary>Émis par la copie : le plafond qu'elle respecte, <c>0</c> s'il n'y en a pas.</summary>
    public double DebitMax => _e.DebitMaxMoParSeconde > 0 ? _e.DebitMaxMoParSeconde : 0;

    /// <summary>
    /// A zero or negative cap counts as unlimited.
    /// </summary>
    public bool DebitLimite => DebitMax > 0;

    public string TexteDebitMax => DebitLimite ? Affichage.Debit(DebitMax) : "illimité";

    /// <summary>
    /// "0.#" in fr-FR gives "12,5" for 12.5 and "20" for 20.
    /// </summary>
    public string PastilleDebit => DebitLimite ? "⇣ " + DebitMax.ToString("0.#", Affichage.Fr) : "⇣ ∞";

    public string BoutonDebit => "Débit : " + TexteDebitMax + " ▾";

    public string InfoDebit => "Débit maximum des copies : " + TexteDebitMax + " — clic pour changer (appliqué tout de suite, même à la copie en cours)";

    /// <summary>
    /// The leading space and parentheses let this text follow "Mo/s" directly in TexteCopie and
    /// LigneTuile.
    /// </summary>
    private string TexteMaxCourt => DebitLimite ? " (max " + DebitMax.ToString("0.#", Affichage.Fr) + ")" : string.Empty;

    public string TexteProchain => _e.ProchainFichier is { } nom
        ? "Prochain : " + nom + " — départ " + Affichage.Heure(_e.ProchainDepart)
        : "Rien à copier";

    public string TexteAttente => $"{_e.EnAttente} en attente · {_e.Introuvables} introuvable(s)"
        + (_e.NonVus > 0 ? $" · {_e.NonVus} NON VU(S) PAR LE PLAYOUT" : "")
        + " · présence selon " + (_e.PresenceParPlayOut ? "le PlayOut" : "le Mover")
        + " · dernier scan " + Affichage.Heure(_e.DernierScan) + " · prochain " + Affichage.Heure(_e.ProchainScan);

    /// <summary>
    /// Same guard as Progression: an unset volume gives 0 rather than a division by zero.
    /// </summary>
    public double Remplissage => _e.VolumeOctets <= 0 ? 0 : Math.Min(100, _e.OccupationOctets * 100.0 / _e.VolumeOctets);

    public string TexteRemplissage => _e.VolumeOctets > 0
        ? $"Remplissage {Remplissage.ToString("0.#", Affichage.Fr)} % — {Affichage.Taille(_e.OccupationOctets)} sur {Affichage.Taille(_e.VolumeOctets)} · seuils {_e.SeuilBasPourcent.ToString("0.#", Affichage.Fr)} / {_e.SeuilHautPourcent.ToString("0.#", Affichage.Fr)} %"
        : "Copies du process : " + Affichage.Taille(_e.OccupationOctets) + " — volume utilisable non réglé, pas de purge";

    /// <summary>
    /// Comparisons are strict. With low 80 and high 90, a fill of 95 is danger, 85 is warning, 90
    /// exactly is still warning, and 70 is accent.
    /// </summary>
    public Brush CouleurRemplissage => Remplissage > _e.SeuilHautPourcent
        ? Affichage.Pinceau("StateDanger")
        : Remplissage > _e.SeuilBasPourcent
            ? Affichage.Pinceau("StateWarning")
            : Affichage.Pinceau("Accent");

    /// <summary>
    /// The four star widths split a 100-unit row so that a marker sits at each threshold. Clamping
    /// keeps both parts non-negative: a low threshold of 120 gives 100 and 0.
    /// </summary>
    public GridLength PartSeuilBas => new(Math.Clamp(_e.SeuilBasPourcent, 0, 100), GridUnitType.Star);
    public GridLength PartApresSeuilBas => new(100 - Math.Clamp(_e.SeuilBasPourcent, 0, 100), GridUnitType.Star);
    public GridLength PartSeuilHaut => new(Math.Clamp(_e.SeuilHautPourcent, 0, 100), GridUnitType.Star);
    public GridLength PartApresSeuilHaut => new(100 - Math.Clamp(_e.SeuilHautPourcent, 0, 100), GridUnitType.Star);

    public bool PurgeActive => _e.PurgeActive;
    public bool CopiesActives => _e.CopiesActives;

    public string LigneTuile {
        get {
            // The alerts prefix is built first so that every branch of the switch starts with it.
            string alertes = (_e.Introuvables > 0 ? $"⚠ {_e.Introuvables} introuvable(s) · " : "")
                           + (_e.NonVus > 0 ? $"⚠ {_e.NonVus} non vu(s) par le PlayOut · " : "");
            // The guarded discard arm is tested first, so a copy in progress takes precedence over
            // "erreur" and "pause".
            return _e.Etat switch {
                _ when _e.FichierEnCours is not null => $"{alertes}{_e.FichierEnCours} · {Progression.ToString("0", Affichage.Fr)} % · {_e.DebitMoParSeconde.ToString("0", Affichage.Fr)} Mo/s{TexteMaxCourt}",
                "erreur" => alertes + _e.Message,
                "pause" => alertes + "copies en pause",
                _ => alertes + (_e.ProchainFichier is null ? "à jour" : "prochain : " + _e.ProchainFichier),
            };
        }
    }

    public Brush CouleurLigneTuile => _e.Introuvables > 0 || _e.NonVus > 0 || _e.Etat == "erreur"
        ? Affichage.Pinceau("StateDanger")
        : Affichage.Pinceau("TextSecondary");

    public string TexteRemplissageCourt => _e.VolumeOctets <= 0 ? "—" : Remplissage.ToString("0", Affichage.Fr) + " %";

    /// <summary>
    /// Lines that are null (no error, no copy, no purge message) or empty are dropped before
    /// joining, so the tooltip has no blank lines.
    /// </summary>
    public string InfoTuile => string.Join(Environment.NewLine,
        new[] {
            Nom + " — " + TexteEtat,
            PlayOut,
            EnErreur ? Message : null,
            EnCopie ? TexteCopie : null,
            TexteProchain,
            TexteAttente,
            TexteRemplissage,
            AMessagePurge ? MessagePurge : null,
            $"Copies {(CopiesActives ? "ON" : "OFF")} · Purge {(PurgeActive ? "ON" : "OFF")} · Débit max {TexteDebitMax}",
        }.Where(l => !string.IsNullOrEmpty(l)));

    public bool Depassement => _e.Depassement;
    public string MessagePurge => _e.MessagePurge ?? string.Empty;
    public bool AMessagePurge => !string.IsNullOrEmpty(_e.MessagePurge);
}
