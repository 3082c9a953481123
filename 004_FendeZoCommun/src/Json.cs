/*
 * Shared JSON contracts and helpers. JsonMover fixes the serializer options: camelCase names,
 * case-insensitive reading, relaxed escaping, and an indented variant. Static classes of string
 * constants stand in for enums, so JSON carries plain lowercase words. EtatMover gathers the
 * per-process, signal, alert and log snapshots, and the Ordre and Reponse classes carry requests
 * and their answers. ReglagesProcess and AccesRepertoire describe a process and its locations,
 * with a JSON deep clone, throughput validation and formatting, and a protocol-specific
 * description text.
 */
namespace FendeZo.Commun;

using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

public static class JsonMover
{
    public static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// The copy constructor takes every setting from Options, so the only difference is indented
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions OptionsFichier = new(Options) { WriteIndented = true };

    /// <summary>
    /// Passing the runtime type writes all properties of the actual class. A null valeur throws at
    /// GetType before serialization starts.
    /// </summary>
    public static string Ecrire(object valeur) => JsonSerializer.Serialize(valeur, valeur.GetType(), Options);
}

/// <summary>
/// Couleur is a plain string, so these four constants are its expected values but nothing in the
/// type restricts it to them.
/// </summary>
public static class CouleursSignal
{
    public const string Inconnu = "inconnu";
    public const string Vert = "vert";
    public const string Orange = "orange";
    public const string Rouge = "rouge";
}

/// <summary>
/// These values fill EtatProcess.Etat, which starts at Attente.
/// </summary>
public static class EtatsProcess
{
    public const string Attente = "attente";
    public const string Copie = "copie";
    public const string Erreur = "erreur";
    public const string Pause = "pause";
}

/// <summary>
/// These values fill ElementParcouru.Genre, which defaults to Dossier.
/// </summary>
public static class GenresElement
{
    public const string Lecteur = "lecteur";
    public const string Serveur = "serveur";
    public const string Partage = "partage";
    public const string Dossier = "dossier";
    public const string Compartiment = "compartiment";
}

/// <summary>
/// These values fill AlerteFichier.Motif, which defaults to Introuvable.
/// </summary>
public static class MotifsAlerte
{
    public const string Introuvable = "introuvable";
    public const string NonVu = "non-vu";
}

/// <summary>Niveaux du journal.</summary>
public static class NiveauxJournal
{
    public const string Info = "info";
    public const string Alerte = "alerte";
    /// <summary>
    /// Erreur and Pause use the same strings as EtatsProcess.Erreur and EtatsProcess.Pause.
    /// </summary>
    public const string Erreur = "erreur";
    public const string Pause = "pause";
}

/// <summary>Verifications possibles d'un fichier deplace.</summary>
public static class Verifications
{
    public const string Taille = "taille";
    public const string Empreinte = "empreinte";
}

/// <summary>
/// Snapshot of the whole state: identity and timing, error count and last error line, log
/// retention, and lists of process states, live signals, file alerts and log lines.
/// </summary>
public sealed class EtatMover
{
    public string Version { get; set; } = "";
    public DateTime Heure { get; set; }
    public DateTime Demarrage { get; set; }
    public string Machine { get; set; } = "";
    public string DossierDonnees { get; set; } = "";

    public LigneJournal? DerniereErreur { get; set; }

    public int JoursJournaux { get; set; }
    public int NombreErreurs { get; set; }

    public List<EtatProcess> Process { get; set; } = new();
    public List<EtatSignalDeVie> Signaux { get; set; } = new();
    public List<AlerteFichier> Alertes { get; set; } = new();
    public List<LigneJournal> Journal { get; set; } = new();
}

public sealed class EtatProcess
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public string PlayOut { get; set; } = "";

    /// <summary>attente, copie, erreur ou pause.</summary>
    public string Etat { get; set; } = EtatsProcess.Attente;

    public string Message { get; set; } = "";

    /// <summary>Les copies sont-elles lancees pour ce process ?</summary>
    public bool CopiesActives { get; set; } = true;

    public string? FichierEnCours { get; set; }
    /// <summary>
    /// OctetsCopies against OctetsTotal gives progress. For example, 250 of 1000 bytes is 25 %.
    /// </summary>
    public long OctetsCopies { get; set; }
    public long OctetsTotal { get; set; }

    public double DebitMoParSeconde { get; set; }

    /// <summary>Le debit maximum configure, 0 = non plafonne.</summary>
    public double DebitMaxMoParSeconde { get; set; }

    public string? ProchainFichier { get; set; }
    public DateTime? ProchainDepart { get; set; }
    public int EnAttente { get; set; }
    public int Introuvables { get; set; }

    public int NonVus { get; set; }

    public bool PresenceParPlayOut { get; set; }

    public DateTime? DernierScan { get; set; }

    public DateTime? ProchainScan { get; set; }

    /// <summary>
    /// Occupancy fields pair used bytes with volume size and the high and low percentage thresholds
    /// copied from the settings.
    /// </summary>
    public long OccupationOctets { get; set; }
    public long VolumeOctets { get; set; }
    public double SeuilHautPourcent { get; set; }
    public double SeuilBasPourcent { get; set; }
    public bool PurgeActive { get; set; }
    public bool Depassement { get; set; }
    public string? MessagePurge { get; set; }
}

public sealed class EtatSignalDeVie
{
    public string PlayOut { get; set; } = "";
    public string Machine { get; set; } = "";

    /// <summary>inconnu, vert, orange ou rouge.</summary>
    public string Couleur { get; set; } = CouleursSignal.Inconnu;

    public string Texte { get; set; } = "";
    public DateTime? DernierContact { get; set; }
    public bool Critique { get; set; }
    public List<string> Process { get; set; } = new();
}

public sealed class AlerteFichier
{
    public string ProcessId { get; set; } = "";
    public string NomProcess { get; set; } = "";
    public int Ligne { get; set; }
    public DateTime? HeurePassage { get; set; }
    public string Titre { get; set; } = "";
    public string Fichier { get; set; } = "";
    public string Motif { get; set; } = MotifsAlerte.Introuvable;
    public string Detail { get; set; } = "";
}

public sealed class LigneJournal
{
    /// <summary>
    /// Numero is a long, the same type as OrdreEffacerErreurs.JusquA.
    /// </summary>
    public long Numero { get; set; }
    public DateTime Heure { get; set; }
    public string ProcessId { get; set; } = "";
    public string Process { get; set; } = "";

    /// <summary>info, alerte, erreur ou pause.</summary>
    public string Niveau { get; set; } = NiveauxJournal.Info;

    public string Texte { get; set; } = "";
}

public sealed class ConfigPourFenetre
{
    /// <summary>
    /// Unlike ConfigMover, there is no 90-day default here, so a new instance holds 0.
    /// </summary>
    public int JoursJournaux { get; set; }

    public List<ReglagesProcess> Process { get; set; } = new();
}

public sealed class OrdreId
{
    public string Id { get; set; } = "";
}

public sealed class OrdreOrdre
{
    public List<string> Ids { get; set; } = new();
}

public sealed class OrdreEffacerErreurs
{
    public long JusquA { get; set; }
}

public sealed class OrdreCopies
{
    public string Id { get; set; } = "";
    public bool Active { get; set; }
}

public sealed class OrdreDebit
{
    public string Id { get; set; } = "";
    public double MoParSeconde { get; set; }
}

public sealed class OrdrePurge
{
    public string Id { get; set; } = "";
    public bool Active { get; set; }
}

public sealed class OrdreReglages
{
    public int JoursJournaux { get; set; }
}

public sealed class OrdreTester
{
    public AccesRepertoire Acces { get; set; } = new();
    public bool Ecriture { get; set; }
    public string? ProcessId { get; set; }
}

public sealed class OrdreParcourir
{
    public string Chemin { get; set; } = "";
    public AccesRepertoire Acces { get; set; } = new();

    public string? ProcessId { get; set; }
}

public sealed class ElementParcouru
{
    public string Nom { get; set; } = "";

    public string Chemin { get; set; } = "";
    public string Genre { get; set; } = GenresElement.Dossier;
    public string Detail { get; set; } = "";
}

public sealed class ReponseParcourir
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";

    public string Chemin { get; set; } = "";

    public string Compartiment { get; set; } = "";

    public string? Parent { get; set; }

    public List<ElementParcouru> Elements { get; set; } = new();

    public int NombreFichiers { get; set; }
}

public sealed class OrdreRepertoiresPlayOut
{
    public string Adresse { get; set; } = "";
    /// <summary>
    /// 8090 matches the default of ReglagesProcess.PlayOutPort and OrdreTesterPlayOut.Port.
    /// </summary>
    public int Port { get; set; } = 8090;
    public string? ProcessId { get; set; }

    public string? NouvelleCleApi { get; set; }
}

public sealed class RepertoireVideoPlayOut
{
    public string Chemin { get; set; } = "";
    public string Nom { get; set; } = "";
}

public sealed class ReponseRepertoiresPlayOut
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string Machine { get; set; } = "";
    public List<RepertoireVideoPlayOut> Repertoires { get; set; } = new();
}

public sealed class OrdreTesterPlayOut
{
    public string Adresse { get; set; } = "";
    public int Port { get; set; } = 8090;
    public string? ProcessId { get; set; }
    public string? NouvelleCleApi { get; set; }
}

public sealed class ReponseSimple
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string? Id { get; set; }
}

public sealed class ReponsePing
{
    /// <summary>
    /// Ok starts as true, so a freshly built ping reply reports success.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string Software { get; set; } = "FendeZo";
    public string Version { get; set; } = "";
    public string Machine { get; set; } = "";
    public DateTime Heure { get; set; }
}

public sealed class ConfigMover
{
    public int JoursJournaux { get; set; } = 90;

    public List<ReglagesProcess> Process { get; set; } = new();
}

public sealed class ReglagesProcess
{
    /// <summary>
    /// Each new instance gets a GUID as 32 hex digits without hyphens. When deserialized JSON
    /// contains an id, that id replaces the generated one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nom { get; set; } = "Process 1";

    public string PlayOutAdresse { get; set; } = "";
    public int PlayOutPort { get; set; } = 8090;

    public string? CleApiChiffree { get; set; }
    public bool CleApiDefinie { get; set; }

    public string? NouvelleCleApi { get; set; }

    public int IntervalleScanSecondes { get; set; } = 30;
    /// <summary>
    /// 1440 minutes is 24 hours.
    /// </summary>
    public int HorizonMinutes { get; set; } = 1440;

    public List<AccesRepertoire> RepertoiresVideo { get; set; } = new();
    public List<AccesRepertoire> Sources { get; set; } = new();
    public int ProfondeurScan { get; set; } = 3;
    public AccesRepertoire Destination { get; set; } = new();

    /// <summary>taille ou empreinte.</summary>
    public string Verification { get; set; } = Verifications.Taille;

    /// <summary>
    /// Defaults of 90 and 75 keep the low threshold below the high one, but no code here enforces
    /// that order on later values.
    /// </summary>
    public double SeuilHautPourcent { get; set; } = 90;
    public double SeuilBasPourcent { get; set; } = 75;

    public double VolumeUtilisableGo { get; set; }
    public bool PurgeActive { get; set; }

    public bool CopiesActives { get; set; } = true;

    /// <summary>
    /// 0 means no throughput cap (see LimitesDebit.Verifier).
    /// </summary>
    public double DebitMaxMoParSeconde { get; set; }

    /// <summary>
    /// Deep copy by a JSON round trip: nested lists and AccesRepertoire objects become new
    /// instances, and Id is copied along with the rest rather than regenerated. Serializing a
    /// non-null instance never yields JSON null, so the null-forgiving operator holds.
    /// </summary>
    public ReglagesProcess Cloner() =>
        JsonSerializer.Deserialize<ReglagesProcess>(JsonSerializer.Serialize(this, JsonMover.Options), JsonMover.Options)!;
}

public static class LimitesDebit
{
    public const double Min = 1;
    public const double Max = 10000;
    /// <summary>
    /// These are suggested values, all between Min and Max.
    /// </summary>
    public static readonly double[] Proposees = { 10, 25, 50, 100, 200, 400 };

    /// <summary>
    /// Rounds to one decimal with midpoints away from zero: 12.25 becomes 12.3 and -12.25 becomes
    /// -12.3, where the default banker's rounding would give 12.2.
    /// </summary>
    public static double Arrondir(double moParSeconde) =>
        Math.Round(moParSeconde, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns null when the value is acceptable, otherwise an error message. NaN is tested first
    /// because every comparison with NaN is false, so it would pass the range check. Traced: 0
    /// passes as unlimited, 0.5 and -3 fail, 1 and 10000 pass, 10000.5 fails.
    /// </summary>
    public static string? Verifier(double moParSeconde)
    {
        if (double.IsNaN(moParSeconde) || double.IsInfinity(moParSeconde))
            return "Débit maximum : nombre attendu.";
        if (moParSeconde == 0) return null;
        if (moParSeconde < Min || moParSeconde > Max)
            return "Débit maximum : 0 (illimité) ou entre 1 et 10 000 Mo/s.";
        return null;
    }

    /// <summary>
    /// The format keeps at most one decimal and uses the French comma without digit grouping: 12.5
    /// gives "12,5 Mo/s" and 10000 gives "10000 Mo/s".
    /// </summary>
    public static string Texte(double moParSeconde) =>
        moParSeconde.ToString("0.#", CultureInfo.GetCultureInfo("fr-FR")) + " Mo/s";
}

public static class TypesAcces
{
    public const string Smb = "smb";
    public const string Ftp = "ftp";
    public const string Ftps = "ftps";
    public const string Sftp = "sftp";
    public const string S3 = "s3";

    public static readonly string[] Tous = { Smb, Ftp, Ftps, Sftp, S3 };

    /// <summary>
    /// The switch compares exact lowercase strings: ftp and ftps give 21, sftp gives 22, and smb,
    /// s3 or any other text, including "FTP", gives 0.
    /// </summary>
    public static int PortParDefaut(string type) => type switch
    {
        Ftp or Ftps => 21,
        Sftp => 22,
        _ => 0,
    };
}

/// <summary>Emplacement d'acces d'un process, source et destination de la copie.</summary>
public sealed class AccesRepertoire
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Protocole du lien : smb, ftp, ftps, sftp ou s3.</summary>
    public string Type { get; set; } = TypesAcces.Smb;

    public string Chemin { get; set; } = "";

    public string Serveur { get; set; } = "";
    /// <summary>
    /// 0 means no explicit port. Description then falls back to TypesAcces.PortParDefaut.
    /// </summary>
    public int Port { get; set; } = 0;

    public string Identifiant { get; set; } = "";

    public string? MotDePasseChiffre { get; set; }
    public bool MotDePasseDefini { get; set; }

    public string? NouveauMotDePasse { get; set; }

    public string Region { get; set; } = "";
    public string Compartiment { get; set; } = "";
    public string ClePrivee { get; set; } = "";

    public bool CertificatNonVerifie { get; set; }

    public override string ToString() => Description();

    public string Description()
    {
        string chemin = Chemin.Trim();
        switch (Type)
        {
            case TypesAcces.Ftp:
            case TypesAcces.Ftps:
            case TypesAcces.Sftp:
                // Any port of 0 or below, not just 0, falls back to the protocol default.
                int port = Port > 0 ? Port : TypesAcces.PortParDefaut(Type);
                return $"{Type}://{Serveur.Trim()}:{port}/{chemin.TrimStart('/')}";
            case TypesAcces.S3:
                // A blank Serveur is shown with a fixed label instead of an empty pair of
                // parentheses.
                string serveur = string.IsNullOrWhiteSpace(Serveur) ? "Amazon S3" : Serveur.Trim();
                return $"s3://{Compartiment.Trim()}/{chemin.TrimStart('/')} ({serveur})";
            default:
                return chemin;
        }
    }
}
