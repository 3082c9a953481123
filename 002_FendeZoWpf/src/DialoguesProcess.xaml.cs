using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FendeZo.Commun;

namespace FendeZo.Wpf;

/// <summary>Un accès, dans le formulaire — celui des Réglages comme celui de l'édition.</summary>
public sealed class AccesModele : Modele
{
    private string _type;
    private string _chemin;
    private string _serveur;
    private string _port;
    private string _region;
    private string _compartiment;
    private string _clePrivee;
    private bool _certificatNonVerifie;
    private string _identifiant;
    private string _nouveauMotDePasse;
    private string _resultat = string.Empty;

    public AccesModele(AccesRepertoire a, bool ecriture, bool protocoleModifiable)
    {
        // An access with no id gets a fresh one, so a new entry can still be told apart from the
        // others.
        Id = string.IsNullOrWhiteSpace(a.Id) ? Guid.NewGuid().ToString("N") : a.Id;
        // When the protocol may not be changed, or is unknown, the form falls back to SMB whatever
        // the stored type.
        _type = protocoleModifiable && TypesAcces.Tous.Contains(a.Type) ? a.Type : "smb";
        _chemin = a.Chemin ?? string.Empty;
        _serveur = a.Serveur ?? string.Empty;
        // Zero or negative shows as empty, which the hint reads as the protocol's default port.
        _port = a.Port > 0 ? a.Port.ToString(CultureInfo.InvariantCulture) : string.Empty;
        _region = a.Region ?? string.Empty;
        _compartiment = a.Compartiment ?? string.Empty;
        _clePrivee = a.ClePrivee ?? string.Empty;
        _certificatNonVerifie = a.CertificatNonVerifie;
        _identifiant = a.Identifiant ?? string.Empty;
        // Only whether a password exists is known here; the password itself is never loaded into
        // the form.
        MotDePasseDefini = a.MotDePasseDefini;
        Ecriture = ecriture;
        ProtocoleModifiable = protocoleModifiable;
    }

    public string Id { get; }
    public bool Ecriture { get; }
    public bool DansUneListe => !Ecriture;
    public bool ProtocoleModifiable { get; }
    public bool MotDePasseDefini { get; }

    public string Type {
        get => _type;
        set {
            if (value is null || _type == value)
                return;
            _type = value;
            // Every visibility flag and label depends on the type, so all bindings are refreshed.
            SignalerTout();
        }
    }
    public bool EstSmb => _type == "smb";
    public bool EstFtpOuSftp => _type is "ftp" or "ftps" or "sftp";
    public bool EstSftp => _type == "sftp";
    public bool EstFtps => _type == "ftps";
    public bool EstS3 => _type == "s3";

    public string LibelleIdentifiant => EstS3 ? "Clé d'accès" : "Identifiant";
    public string LibelleMotDePasse => EstS3 ? "Clé secrète" : EstSftp ? "Mot de passe (ou phrase de la clé)" : "Mot de passe";
    public string IndicationPort => $"port (vide = {TypesAcces.PortParDefaut(_type)})";

    // Les liaisons cherchent un accesseur public — sans lui, les champs restaient figés à
    // leur valeur de départ et le Sauvegarder rangeait tout vide.
    public string Chemin { get => _chemin; set => Changer(ref _chemin, value); }
    public string Serveur { get => _serveur; set => Changer(ref _serveur, value); }
    public string Port { get => _port; set => Changer(ref _port, value); }
    public string Region { get => _region; set => Changer(ref _region, value); }
    public string Compartiment { get => _compartiment; set => Changer(ref _compartiment, value); }
    public string ClePrivee { get => _clePrivee; set => Changer(ref _clePrivee, value); }
    public bool CertificatNonVerifie { get => _certificatNonVerifie; set => Changer(ref _certificatNonVerifie, value); }
    public string Identifiant { get => _identifiant; set => Changer(ref _identifiant, value); }

    public string NouveauMotDePasse {
        get => _nouveauMotDePasse;
        // The password hint depends on this field, so it is told separately from the field's own
        // notice.
        set { if (Changer(ref _nouveauMotDePasse, value)) Signaler(nameof(IndicationMotDePasse)); }
    }
    /// <summary>
    /// Null keeps the stored password, empty erases it, any text replaces it; these three cases
    /// must stay distinct.
    /// </summary>
    public string IndicationMotDePasse => NouveauMotDePasse switch {
        null => MotDePasseDefini ? "enregistré — vide = conservé" : "aucun",
        "" => "sera effacé",
        _ => "nouveau",
    };

    public string Resultat { get => _resultat; set => Changer(ref _resultat, value); }

    private System.Windows.Media.Brush _couleurResultat = System.Windows.Media.Brushes.Gray;

    public System.Windows.Media.Brush CouleurResultat { get => _couleurResultat; set => Changer(ref _couleurResultat, value); }
    /// <summary>Le test, c'est le même tri sur champ qu'à l'enregistrement — un port vide
    /// teste le port par défaut, pas zéro.</summary>
    public AccesRepertoire VersAcces() => new() {
        Id = Id,
        Type = _type,
        Chemin = Chemin.Trim(),
        Serveur = Serveur.Trim(),
        Port = int.TryParse(Port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0,
        Region = Region.Trim(),
        Compartiment = Compartiment.Trim(),
        ClePrivee = ClePrivee.Trim(),
        CertificatNonVerifie = CertificatNonVerifie,
        Identifiant = Identifiant.Trim(),
        NouveauMotDePasse = NouveauMotDePasse,
    };

    /// <summary>
    /// <c>Serveur</c>, pas l'ensemble des champs : <c>Port</c> a sa valeur par défaut
    /// d'emblée et <c>Region</c> peut rester vide, comme pour AWS — mais sur un compartiment
    /// virtuel-hébergé le champ légitimement vide n'est pas <c>Chemin</c>, c'est
    /// <c>Compartiment</c>.
    /// </summary>
    public bool EstRenseigne => _type switch {
        "smb" => !string.IsNullOrWhiteSpace(Chemin),
        "s3" => string.IsNullOrWhiteSpace(Compartiment) ? !string.IsNullOrWhiteSpace(Chemin) : true,
        _ => !string.IsNullOrWhiteSpace(Serveur),
    };

    // Mêmes étiquettes que le balayage — un accès choisi dans l'un et testé dans l'autre
    // ne se retrouve pas nommé deux fois.
    public static IReadOnlyList<ChoixProtocole> Protocoles { get; } = [
        new("smb", "Windows (SMB / local)"),
        new("ftp", "FTP"),
        new("ftps", "FTPS (FTP + TLS)"),
        new("sftp", "SFTP (SSH)"),
        new("s3", "S3 et compatibles"),
    ];
}
